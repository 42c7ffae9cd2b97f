/*
 * Runs the login window in one of two modes: a normal sign-in that may first try to restore a
 * saved session, and a verification mode that hides the "stay logged in" option and can lock the
 * username to an expected account. Both paths call SetBusy around their asynchronous server work
 * and end by raising LoginSucceeded after UserSession has been set up. A single
 * CancellationTokenSource tied to the form's closing aborts any pending request once the window
 * goes away.
 */
namespace RalmeTo
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Versioning;
    using System.Security.Authentication;
    using System.Threading;
    using System.Windows.Forms;
    using Newtonsoft.Json;
    using RestSharp;
    using Ralmeto;
    using RalmeTo.UI;

    public partial class LoginForm : BaseForm
    {
        private readonly RequestsHandler requestHandler = new();
        /// <summary>
        /// False puts the form into verification mode: no session restore, no persisting, and the
        /// checkbox is hidden.
        /// </summary>
        private readonly bool allowSavedSessionRestore;
        /// <summary>
        /// When set, a successful login must belong to this account (case-insensitive), or it is
        /// rejected.
        /// </summary>
        private readonly string? expectedUsername;
        /// <summary>
        /// Cancelled on FormClosed; both the login request and the session restore use its token.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();

        public event EventHandler LoginSucceeded;

        public LoginForm(bool allowSavedSessionRestore = true, string? expectedUsername = null)
        {
            this.allowSavedSessionRestore = allowSavedSessionRestore;
            this.expectedUsername = expectedUsername;
            InitializeComponent();
            // If getAppVersion returns null, the label reads just "verze ".
            label1.Text = "verze " + new Updater().getAppVersion()?.ToString();
            stay_logged.Checked = allowSavedSessionRestore;
            if (!allowSavedSessionRestore)
            {
                Text = "Ověření oprávnění";
                stay_logged.Visible = false;
                // Only a non-blank expected name is prefilled and made read-only; otherwise the
                // user types any name.
                if (!string.IsNullOrWhiteSpace(expectedUsername))
                {
                    txtUsername.Text = expectedUsername;
                    txtUsername.ReadOnly = true;
                }
            }
            FormClosed += (_, _) => lifetime.Cancel();
        }

        private async void btnLogin_Click(object sender, EventArgs e)
        {
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show(
                    "Vyplňte uživatelské jméno i heslo.",
                    "Přihlášení",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Caps the username at 128 and the password at 1024 characters, and rejects control
            // characters in the name, before anything is sent.
            if (username.Length > 128 || password.Length > 1024 || username.Any(char.IsControl))
            {
                MessageBox.Show(
                    "Přihlašovací údaje mají neplatný formát.",
                    "Přihlášení",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true, "Přihlašuji…");
            try
            {
                RestResponse response = await requestHandler.SendLoginAsync(
                    new Dictionary<string, string>
                    {
                        ["username"] = username,
                        ["password"] = password,
                    },
                    lifetime.Token);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var result = JsonConvert.DeserializeObject<LoginResponse>(
                        response.Content ?? string.Empty);
                    // A 200 reply without a usable token is treated as a failure and ends up in
                    // the general catch below.
                    if (result == null || string.IsNullOrWhiteSpace(result.token))
                        throw new InvalidDataException("Server vrátil neúplná přihlašovací data.");
                    // The server's username is preferred over the typed one; for example, typing
                    // "anna" when "ANNA" is expected passes, but a server reply naming another
                    // account throws and shows its message.
                    if (!string.IsNullOrWhiteSpace(expectedUsername)
                        && !string.Equals(result.username ?? username, expectedUsername, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("Ověření musí proběhnout pod aktuálním účtem.");

                    // The session is marked persistable only when restore is allowed, the box is
                    // ticked, and the roles do not grant GPS stop editing.
                    bool canPersist = allowSavedSessionRestore
                        && stay_logged.Checked
                        && !Services.GpsServiceAccess.CanEditGpsStops(result.roles);
                    UserSession.EstablishAuthenticatedSession(
                        result.token,
                        result.username ?? username,
                        result.roles,
                        canPersist);
                    LoginSucceeded?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // 400, 403 and 408 get specific messages; any other status falls back to a
                // transport-error message when RestSharp reports ResponseStatus.Error, else shows
                // the raw status.
                string message = response.StatusCode switch
                {
                    HttpStatusCode.BadRequest => "Uživatelské jméno nebo heslo není správné.",
                    HttpStatusCode.Forbidden => "Účet momentálně nemá platné předplatné.",
                    HttpStatusCode.RequestTimeout => "Server neodpověděl včas. Zkuste to prosím znovu.",
                    _ => response.ResponseStatus == ResponseStatus.Error
                        ? "K serveru se nyní nelze připojit. Zkontrolujte internetové připojení."
                        : $"Server vrátil neočekávaný stav ({response.StatusCode}).",
                };
                MessageBox.Show(message, "Přihlášení", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Form closed.
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Přihlášení se nepodařilo: " + ex.GetBaseException().Message,
                    "Přihlášení",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on every outcome, including success, so the password never stays in the
                // box; the IsDisposed check guards against the form having been closed during the
                // await.
                txtPassword.Clear();
                if (!IsDisposed)
                    SetBusy(false, "Přihlásit se");
            }
        }

        private async void LoginForm_Load(object sender, EventArgs e)
        {
            txtUsername.Focus();
            if (!allowSavedSessionRestore)
            {
                // In verification mode the username is usually prefilled, so focus goes straight
                // to the password.
                txtPassword.Focus();
                return;
            }
            if (!UserSession.LoadSession())
                return;

            SetBusy(true, "Obnovuji relaci…");
            try
            {
                // Linking to the form's token means validation stops after 10 seconds or when the
                // window closes, whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                if (await UserSession.validateLogin(timeout.Token))
                {
                    UserSession.ActivateValidatedRestoredSession();
                    LoginSucceeded?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
            {
            }
            catch
            {
            }
            // Reached when validation returns false, times out or throws; the stored session is
            // discarded and the form returns to manual login.
            UserSession.Clear(true);
            SetBusy(false, "Přihlásit se");
        }

        /// <summary>
        /// Disabling the inputs and the button keeps a second login from starting while one is
        /// awaited.
        /// </summary>
        private void SetBusy(bool busy, string buttonText)
        {
            txtUsername.Enabled = !busy;
            txtPassword.Enabled = !busy;
            stay_logged.Enabled = !busy;
            btnLogin.Enabled = !busy;
            btnLogin.Text = buttonText;
            UseWaitCursor = busy;
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void label1_Click(object sender, EventArgs e)
        {
        }
    }
}
