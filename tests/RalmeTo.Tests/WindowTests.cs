/*
 * Drives the launcher's sign-in form, application context and main menu through their private
 * controls against a local server from StartServer. RunOnUi runs each async body on the UI thread,
 * and AnswerMessageBox returns the text of the next message box. UserSession is static and its
 * session file is moved into a temp folder once for the class, so every test shares that session
 * and the environment variables it sets. Other tests hold the single-instance mutex and run the
 * built program as a child mono process with the smoke-test switch.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using RalmeTo.Services;
using RalmeTo.UI;

namespace RalmeTo.Tests;

/// <summary>
/// The launcher's start, sign-in and main window, run through the program's own classes against the
/// sign-in stand-in. Only an account a test registers as subscribed gets past the sign-in.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// The folder is static, so all tests in the class share it and the session file inside it.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "ralmeto-window-" + Guid.NewGuid().ToString("N"));

    static WindowTests()
    {
        Directory.CreateDirectory(Temp);
        // The redirect happens before any test runs, so kept sign-ins only ever touch the temp
        // file.
        UserSession.session_path = Path.Combine(Temp, "session.json");
    }

    private static async Task<string> SignIn(LoginForm form, string username, string password)
    {
        Field<TextBox>(form, "txtUsername").Text = username;
        Field<TextBox>(form, "txtPassword").Text = password;
        // Waiting for the box starts before the click, so the message the click raises is caught
        // and its text returned.
        var message = AnswerMessageBox();
        Field<ModernButton>(form, "btnLogin").PerformClick();
        return await message;
    }

    [Theory]
    [InlineData("", "heslo1", true, "Vyplňte uživatelské jméno i heslo.")]
    [InlineData("x", "heslo1", true, "Přihlašovací údaje mají neplatný formát.")]
    [InlineData("alice", "heslo1", true, "Účet momentálně nemá platné předplatné.")]
    [InlineData("bob", "spatne", true, "Uživatelské jméno nebo heslo není správné.")]
    [InlineData("alice", "heslo1", false, "K serveru se nyní nelze připojit. Zkontrolujte internetové připojení.")]
    public void Sign_in_is_refused_with_its_message_and_the_password_cleared(string username, string password, bool serverRuns, string expected)
    {
        using var server = StartServer();
        server.RegisterSubscribedAccount("bob", "heslo2");
        if (!serverRuns)
            Environment.SetEnvironmentVariable("RALMETO_SERVER", $"http://127.0.0.1:{ClosedPort()}/");
        if (username == "x")
            username = new string('x', 129);
        var succeeded = false;

        RunOnUi(async () =>
        {
            using var form = new LoginForm(true, null);
            form.LoginSucceeded += (_, _) => succeeded = true;
            form.Show();
            Assert.Equal(expected, await SignIn(form, username, password));
            // Only a request that went out clears the password.
            var sent = username.Length is > 0 and <= 128;
            Assert.Equal(sent, await WaitForAsync(() => Field<TextBox>(form, "txtPassword").Text.Length == 0, sent ? 10 : 1));
            // The label shows "verze " followed by the assembly version.
            Assert.Equal("verze " + typeof(LoginForm).Assembly.GetName().Version, Field<Label>(form, "label1").Text);
        });

        Assert.False(succeeded);
        Assert.False(UserSession.IsUserLoggedIn);
    }

    [Fact]
    public void Kept_sign_in_comes_back_on_the_next_start_and_is_deleted_once_the_server_refuses_it()
    {
        File.Delete(UserSession.session_path);
        var server = StartServer();
        server.RegisterSubscribedAccount("alice", "heslo1", "ridic");
        var restored = 0;

        RunOnUi(async () =>
        {
            using (var first = new LoginForm(true, null))
            {
                first.LoginSucceeded += (_, _) => restored--;
                first.Show();
                Field<TextBox>(first, "txtUsername").Text = "alice";
                Field<TextBox>(first, "txtPassword").Text = "heslo1";
                Field<ModernButton>(first, "btnLogin").PerformClick();
                // The first form signs in with the kept-sign-in default and writes the session
                // file. Clear(false) then drops the in-memory session but keeps the file for the
                // next form.
                Assert.True(await WaitForAsync(() => restored == -1));
            }

            Assert.True(File.Exists(UserSession.session_path));
            UserSession.Clear(false);
            using (var second = new LoginForm(true, null))
            {
                second.LoginSucceeded += (_, _) => restored = 1;
                second.Show();
                // The second form signs in from the kept file with no input, bringing back the
                // user and role.
                Assert.True(await WaitForAsync(() => restored == 1));
                Assert.Equal("alice", UserSession.LoggedInUsername);
                Assert.Equal(["ridic"], UserSession.UserRole);
            }

            server.Dispose();
            // A new server has no registered accounts, so it refuses the kept sign-in. The third
            // form then deletes the file and re-enables the button.
            server = StartServer();
            UserSession.Clear(false);
            using (var third = new LoginForm(true, null))
            {
                third.LoginSucceeded += (_, _) => restored = 2;
                third.Show();
                Assert.True(await WaitForAsync(() => !File.Exists(UserSession.session_path)));
                Assert.True(await WaitForAsync(() => Field<ModernButton>(third, "btnLogin").Enabled));
            }

        });

        server.Dispose();
        // restored stays at 1, which shows the third form never succeeded.
        Assert.Equal(1, restored);
        Assert.False(UserSession.IsUserLoggedIn);
    }

    [Fact]
    public void Main_menu_opens_after_a_paid_sign_in_follows_OMSI_and_closing_it_ends_the_program()
    {
        File.Delete(UserSession.session_path);
        using var server = StartServer();
        server.RegisterSubscribedAccount("alice", "heslo1", "ridic");
        var state = Path.Combine(Temp, "state.json");
        // OMSIHOOK_STATE points at a file that does not exist yet, so the menu starts out waiting.
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", state);
        var closing = new Stopwatch();

        RunOnUi(async () =>
        {
            var ended = false;
            using var context = new LauncherApplicationContext();
            context.ThreadExit += (_, _) => ended = true;
            var login = (LoginForm)context.MainForm!;
            Field<TextBox>(login, "txtUsername").Text = "alice";
            Field<TextBox>(login, "txtPassword").Text = "heslo1";
            // With kept sign-in unchecked, no session file is written, which the final check
            // confirms.
            Field<CheckBox>(login, "stay_logged").Checked = false;
            Field<ModernButton>(login, "btnLogin").PerformClick();
            Assert.True(await WaitForAsync(() => context.MainForm is MainMenuForm { Visible: true }), "the menu did not open");
            var menu = (MainMenuForm)context.MainForm!;
            Assert.True(login.IsDisposed);
            Assert.Equal("alice", Field<Label>(menu, "txtLoggedInUser").Text);
            var omsi = Field<StatusPill>(menu, "lblOmsiStatus");
            var hero = Field<StatusPill>(menu, "heroReadyPill");
            Assert.Equal(("OMSI: čeká", "Čekám na OMSI"), (omsi.Text, hero.Text));

            // Writing a state with a player vehicle makes the status switch to connected. Deleting
            // the file switches it back to waiting.
            File.WriteAllText(state, """{ "playerVehicle": 0, "roadVehicles": [ { "idCode": 1001 } ] }""");
            Assert.True(await WaitForAsync(() => omsi.Text == "OMSI: připojeno", 15), "OMSI did not attach: " + omsi.Text);
            Assert.Equal("Připraveno", hero.Text);
            File.Delete(state);
            Assert.True(await WaitForAsync(() => omsi.Text == "OMSI: čeká", 15), "OMSI did not go: " + omsi.Text);

            // The stopwatch times how long it takes from closing the menu until the context's
            // thread ends, which must be under 5 seconds.
            closing.Start();
            menu.Close();
            Assert.True(await WaitForAsync(() => ended), "the launcher did not end");
            closing.Stop();
            Assert.True(menu.IsDisposed);
        });

        Assert.InRange(closing.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        Assert.False(UserSession.IsUserLoggedIn);
        Assert.False(File.Exists(UserSession.session_path));
    }

    [Fact]
    public void Logging_out_from_the_user_name_deletes_the_kept_sign_in_and_closes_the_menu()
    {
        // A persisted session lets the menu open without a sign-in, and a state path with no file
        // keeps the menu from connecting.
        UserSession.EstablishAuthenticatedSession("t", "alice", ["ridic"], persist: true);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", Path.Combine(Temp, "absent.json"));
        var question = "";

        RunOnUi(async () =>
        {
            using var menu = new MainMenuForm();
            var closed = false;
            menu.FormClosed += (_, _) => closed = true;
            menu.Show();
            var answer = AnswerMessageBox(DialogResult.Yes);
            // A Label offers no PerformClick, so the protected Control.OnClick is invoked by
            // reflection. The Yes answer confirms the logout.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(Field<Label>(menu, "txtLoggedInUser"), [EventArgs.Empty]);
            question = await answer;
            Assert.True(await WaitForAsync(() => closed));
        });

        Assert.StartsWith("Odhlásit uživatele alice?", question);
        Assert.False(File.Exists(UserSession.session_path));
    }

    [Fact]
    public void A_second_start_says_the_launcher_runs_and_ends_0()
    {
        // Holding the named mutex acts like a launcher already running. `created` shows that no
        // other holder existed.
        using var running = new Mutex(true, @"Local\RalmeTo.SingleInstance", out var created);
        Assert.True(created);
        var exitCode = -1;
        var message = "";

        RunOnUi(async () =>
        {
            var answer = AnswerMessageBox();
            var main = typeof(MainMenuForm).Assembly.GetType("RalmeTo.Program")!
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
            // Main is private and static, and it returns 0 after showing the message.
            exitCode = (int)main.Invoke(null, [Array.Empty<string>()])!;
            message = await answer;
        });

        Assert.Equal((0, "RalmeTo už běží. Použijte prosím jeho otevřené okno."), (exitCode, message));
    }

    [Fact]
    public void Smoke_test_reports_the_runtime_and_ends_7_without_a_local_runtime()
    {
        var report = Path.Combine(Temp, "smoke.txt");
        var exe = typeof(MainMenuForm).Assembly.Location;
        // The built assembly runs under mono with the smoke-test switch and a report path, and
        // gets 20 seconds to end.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --self-contained-smoke-test \"{report}\"")
        {
            UseShellExecute = false
        })!;
        Assert.True(process.WaitForExit(20000));
        Assert.Equal(7, process.ExitCode);
        Assert.EndsWith("\nlocalRuntime=False", File.ReadAllText(report));
    }

    [Fact]
    public void Stop_editing_needs_a_fresh_dispatcher_sign_in_not_a_restored_session()
    {
        UserSession.EstablishAuthenticatedSession("token1", "alice", ["dispecer"], persist: true);
        // A fresh sign-in with the dispatcher role allows stop editing, and Clear(false) takes
        // that away.
        Assert.True(GpsServiceAccess.CanCurrentUserEditGpsStops());
        UserSession.Clear(false);
        Assert.False(GpsServiceAccess.CanCurrentUserEditGpsStops());

        // The kept file brings back the token, user and stay-signed-in flag. Even after activation
        // the restored session does not allow editing.
        Assert.True(UserSession.LoadSession());
        Assert.Equal(("token1", "alice", true), (UserSession.Token, UserSession.LoggedInUsername, UserSession.stay_logged_in));
        UserSession.ActivateValidatedRestoredSession();
        Assert.True(UserSession.IsUserLoggedIn);
        Assert.False(GpsServiceAccess.CanCurrentUserEditGpsStops());

        // With persist false, no file is written, a null role list becomes empty, and nothing can
        // be loaded.
        UserSession.EstablishAuthenticatedSession("token2", "alice", null, persist: false);
        Assert.False(File.Exists(UserSession.session_path));
        Assert.Empty(UserSession.UserRole);
        Assert.False(UserSession.LoadSession());
        UserSession.Clear(true);
    }
}
