// Stand-in for the launcher's sign-in service, which cannot be had here. Every account counts as
// one without a subscription (403), except one that the caller's own code registered as subscribed
// with RegisterSubscribedAccount: then the right password gets a token, a wrong one 400.
// getLastValidRole/ accepts only tokens this server issued.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RalmeToServer;

public sealed partial class LauncherServer
{
    private readonly ConcurrentDictionary<string, (string Password, string[] Roles)> subscribedAccounts =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> issuedTokens = new();

    public void RegisterSubscribedAccount(string username, string password, params string[] roles) =>
        subscribedAccounts[username] = (password, roles);

    /// <summary>The user a token was issued to, or null for a token this server never issued.</summary>
    public string? UserOfToken(string? token) =>
        token is not null && issuedTokens.TryGetValue(token, out var username) ? username : null;

    /// <summary>The token of an "Authorization: Token &lt;t&gt;" header.</summary>
    public static string? TokenOf(ServerExchange exchange)
    {
        var authorization = exchange.Header("Authorization");
        return authorization is not null && authorization.StartsWith("Token ", StringComparison.Ordinal)
            ? authorization.Substring("Token ".Length).Trim()
            : null;
    }

    private void MapSignIn()
    {
        Map("/api/login/", LoginAsync);
        Map("/api/getLastValidRole/", LastValidRoleAsync);
    }

    private Task LoginAsync(ServerExchange exchange)
    {
        var form = exchange.Form;
        form.TryGetValue("username", out var username);
        form.TryGetValue("password", out var password);
        if (exchange.Method != "POST" || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return exchange.RespondAsync(400, new { detail = "Chybí uživatelské jméno nebo heslo." });
        if (!subscribedAccounts.TryGetValue(username!, out var account))
            return exchange.RespondAsync(403, new { detail = "Účet nemá platné předplatné." });
        if (account.Password != password)
            return exchange.RespondAsync(400, new { detail = "Špatné přihlašovací údaje." });

        var bytes = new byte[20];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
        var token = string.Concat(bytes.Select(value => value.ToString("x2")));
        issuedTokens[token] = username!;
        return exchange.RespondAsync(200, new { token, username, roles = account.Roles });
    }

    private Task LastValidRoleAsync(ServerExchange exchange)
    {
        if (UserOfToken(TokenOf(exchange)) is null)
            return exchange.RespondAsync(401, new { detail = "Neplatný token." });
        return exchange.RespondAsync(200, new { last_valid_role_date = DateTime.UtcNow, has_subscription = true });
    }
}
