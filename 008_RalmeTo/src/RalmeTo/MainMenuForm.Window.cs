/*
 * The launcher's main window: the constructor makes the OMSI hook handler, shows the signed-in
 * name and wires the closing handler and the dashboard timer. Load starts telemetry, the companion
 * modules, the external panels and the wheelchair automation, then refreshes the dashboard and
 * starts the timer, so the status pills are redrawn every second from the launcher's current
 * state. The buttons show help, open the announcements folder in OMSI, or sign the user out, which
 * deletes the saved login and closes the window.
 */
using System.Diagnostics;
using RalmeTo.UI;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    /// <summary>
    /// Its Tick handler is attached in the constructor, but it only starts ticking at the end of
    /// Load.
    /// </summary>
    private readonly System.Windows.Forms.Timer dashboardTimer = new() { Interval = 1000 };
    private bool allowFinalClose;
    private bool shutdownStarted;

    public MainMenuForm()
    {
        InitializeComponent();
        omsiHandler = new OmsiHookHandler();
        // Without a signed-in name the label falls back to a generic word.
        txtLoggedInUser.Text = UserSession.LoggedInUsername ?? "Uživatel";
        FormClosing += MainMenuForm_FormClosing;
        dashboardTimer.Tick += (_, _) => UpdateDashboard();
    }

    private void MainMenuForm_Load(object? sender, EventArgs e)
    {
        StartOmsiTelemetry();
        StartCompanionModules();
        StartExternalPanels();
        StartWheelchairAutomation();
        // One refresh right away, so the pills don't show stale text for the first second before
        // the timer's first tick.
        UpdateDashboard();
        dashboardTimer.Start();
    }

    /// <summary>
    /// Brings the status pills and the hero in line with what the launcher currently holds.
    /// </summary>
    private void UpdateDashboard()
    {
        bool omsiAttached = IsOmsiAttached;
        SetPill(lblOmsiStatus, omsiAttached ? "OMSI: připojeno" : "OMSI: čeká", omsiAttached);
        SetPill(heroReadyPill, omsiAttached ? "Připraveno" : "Čekám na OMSI", omsiAttached);
        SetPill(lblServerStatus, UserSession.IsUserLoggedIn ? "Server: přihlášen" : "Server: odhlášen", UserSession.IsUserLoggedIn);
        UpdateCompanionStatusPills();
        UpdateRadioStatusPill();
        UpdateMapStatusPill();
    }

    /// <summary>
    /// The dot is cyan when ready and the warning colour otherwise; the text carries the detail.
    /// </summary>
    private static void SetPill(StatusPill pill, string text, bool ready)
    {
        pill.Text = text;
        pill.DotColor = ready ? ModernTheme.Cyan : ModernTheme.Warning;
    }

    private Task ShutdownAsync() => ReleaseResourcesAsync();

    private void MainMenuForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // The signed-in session ends with the window; a session saved with "Zůstat přihlášen"
        // stays for the next start.
        UserSession.Clear(false);
    }

    private void btnReadme_Click(object? sender, EventArgs e)
    {
        MessageBox.Show(
            "Mapa provozu – mapa s polohou vašeho a ostatních autobusů.\n" +
            "Aktualizace – stažení a aktualizace produktů.\n" +
            "Profil řidiče – karta řidiče s fotkou a jménem ve voze.\n" +
            "Hlášení a HOF soubory – složka s hlášením zastávek v OMSI.\n\n" +
            "Launcher se k OMSI připojí sám, jakmile hra běží; stav vidíte v části Stav. " +
            "Kliknutím na jméno vpravo nahoře se odhlásíte.",
            "Nápověda",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void btnHlaseniHof_Click(object? sender, EventArgs e)
    {
        string omsiPath = AppPaths.LoadOmsiPath();
        // An empty path means no OMSI folder is set, so there is nothing to open.
        if (omsiPath.Length == 0)
        {
            MessageBox.Show("Složka OMSI není nastavená. Spusťte prosím instalátor RalmeTo.", "Hlášení a HOF soubory",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string folder = Path.Combine(omsiPath, "Vehicles", "Announcements");
        try
        {
            // Shell execute opens the folder in the file manager; a missing folder throws and
            // lands in the message below.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true, Verb = "open" });
        }
        catch (Exception)
        {
            MessageBox.Show("Složku se nepodařilo otevřít:\n" + folder, "Hlášení a HOF soubory",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void label1_Click(object? sender, EventArgs e)
    {
        if (MessageBox.Show($"Odhlásit uživatele {txtLoggedInUser.Text}? Uložené přihlášení se smaže a launcher se zavře.",
                "Odhlášení", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Passing true removes the saved login as well, unlike the false passed when the window
        // closes.
        UserSession.Clear(true);
        Close();
    }
}
