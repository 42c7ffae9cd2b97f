/*
 * Keeps the signed-in user as process-wide static state in UserSession and mirrors it to a JSON
 * file next to the executable. A fresh sign-in goes through EstablishAuthenticatedSession. On a
 * later start, LoadSession reads the file, validateLogin asks the server whether the stored token
 * still works, and ActivateValidatedRestoredSession then marks the session as logged in. Clear
 * resets everything, and AreRoleClaimsFresh separates roles just received from the server from
 * roles only restored from disk.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralmeto;

public static class UserSession
{
    public static bool IsUserLoggedIn { get; set; } = false;
    public static string LoggedInUsername { get; set; }
    public static List<string> UserRole { get; set; } = new List<string>();
    public static string Token { get; set; }
    public static bool stay_logged_in { get; set; } = false;
    /// <summary>
    /// Resolved once, when the type is initialized, from the application's base directory, so every
    /// save, load and delete uses the same file.
    /// </summary>
    public static string session_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.json");

    public static void SaveSession()
    {
        // The anonymous object's member names match SessionData's properties, which is what lets
        // LoadSession read the JSON back; roleClaimsReceivedUtc is not written.
        var sessionData = new
        {
            IsUserLoggedIn,
            LoggedInUsername,
            UserRole,
            Token,
            stay_logged_in
        };
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(sessionData);
        File.WriteAllText(session_path, json);
    }

    public static bool LoadSession()
    {
        // Returns true whenever the file exists and copies every field from it, including
        // IsUserLoggedIn as it was saved; roleClaimsReceivedUtc is left as it was.
        if (File.Exists(session_path))
        {
            var json = File.ReadAllText(session_path);
            var sessionData = Newtonsoft.Json.JsonConvert.DeserializeObject<SessionData>(json);
            IsUserLoggedIn = sessionData.IsUserLoggedIn;
            LoggedInUsername = sessionData.LoggedInUsername;
            UserRole = sessionData.UserRole;
            Token = sessionData.Token;
            stay_logged_in = sessionData.stay_logged_in;
            return true;
        }
        else
        {
            return false;
        }
    }
    public static async Task<bool> validateLogin(CancellationToken cancellationToken = default)
    {
        var requestHandler = new RequestsHandler("https://api.example:84/api/");
        // The token is sent in an Authorization header with the prefix Token and a space; only a
        // non-null response with a success status counts as valid, and anything else gives false.
        var response = await requestHandler.getRestData("getLastValidRole/", RestSharp.Method.Get, null, new Dictionary<string, string> { { "Authorization", "Token " + Token } }, cancellationToken);

        if (response != null)
        {
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

        }
        return false;
    }

    /// <summary>
    /// When the roles came from the server; null for a session restored from the file, whose roles
    /// are only what was saved.
    /// </summary>
    private static DateTime? roleClaimsReceivedUtc;

    /// <summary>
    /// Takes over a fresh sign-in. With persist the session is written to session.json for the
    /// next start; otherwise a saved file is removed.
    /// </summary>
    public static void EstablishAuthenticatedSession(string token, string username, IEnumerable<string>? roles, bool persist)
    {
        Token = token;
        LoggedInUsername = username;
        // A null roles sequence becomes an empty list, and ToList builds a new list, so later
        // changes to the caller's sequence do not reach UserRole.
        UserRole = roles?.ToList() ?? new List<string>();
        IsUserLoggedIn = true;
        stay_logged_in = persist;
        roleClaimsReceivedUtc = DateTime.UtcNow;
        if (persist)
            SaveSession();
        else if (File.Exists(session_path))
            File.Delete(session_path);
    }

    /// <summary>
    /// Marks the session LoadSession read as logged in once validateLogin accepted its token.
    /// </summary>
    public static void ActivateValidatedRestoredSession()
    {
        IsUserLoggedIn = true;
        roleClaimsReceivedUtc = null;
    }

    public static void Clear(bool deleteSavedSession)
    {
        IsUserLoggedIn = false;
        LoggedInUsername = null;
        UserRole = new List<string>();
        Token = null;
        stay_logged_in = false;
        roleClaimsReceivedUtc = null;
        if (deleteSavedSession && File.Exists(session_path))
            File.Delete(session_path);
    }

    /// <summary>
    /// Restored or cleared sessions have no timestamp and are never fresh. Example: roles received
    /// 10 minutes ago give true with maximumAge 15 minutes and false with 5 minutes; an age exactly
    /// equal to maximumAge still counts as fresh.
    /// </summary>
    public static bool AreRoleClaimsFresh(TimeSpan maximumAge) =>
        roleClaimsReceivedUtc is { } received && DateTime.UtcNow - received <= maximumAge;

}

/// <summary>
/// The shape LoadSession deserializes session.json into; its property names must stay in step with
/// the anonymous object SaveSession writes.
/// </summary>
public class SessionData
{
    public bool IsUserLoggedIn { get; set; }
    public string LoggedInUsername { get; set; }
    public List<string> UserRole { get; set; }
    public string Token { get; set; }
    public bool stay_logged_in { get; set; }
}

public class Rootobject
{
    public DateTime? last_valid_role_date { get; set; }
    public bool has_subscription { get; set; }
}
