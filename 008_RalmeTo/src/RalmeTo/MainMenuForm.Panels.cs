using System.Diagnostics;
using RalmeTo.Services;
using RalmeTo.UI;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    private ExternalPanelService? externalPanels;
    private Mapy.mapa? inBusMap;
    /// <summary>
    /// The driver walk (leaving the cab on foot) has only these pieces in the launcher: its
    /// crosshair and the timer that would keep it on screen. Nothing shows them; shutdown stops
    /// the timer and hides the crosshair.
    /// </summary>
    private readonly System.Windows.Forms.Timer driverWalkCrosshairTimer = new();
    private readonly Form driverWalkCrosshair = new() { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true };

    private void StartExternalPanels() => externalPanels = new ExternalPanelService(omsiHandler);

    private void RequestHideDriverWalkCrosshair()
    {
        if (!driverWalkCrosshair.IsDisposed && driverWalkCrosshair.Visible)
        {
            driverWalkCrosshair.Hide();
        }
    }

    /// <summary>
    /// Brings the driver walk in line with the launcher's lifecycle; with no walk in progress all
    /// there is to do is keep the crosshair hidden.
    /// </summary>
    private Task RefreshDriverWalkForLifecycleAsync(bool suppressVoice, bool stopRequestedReplay, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RequestHideDriverWalkCrosshair();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The dashboard's Mapa pill. With the in-bus map on in the settings the map window opens (off
    /// screen) once OMSI has a player bus; switching the setting off closes it.
    /// </summary>
    private void UpdateMapStatusPill()
    {
        bool enabled = LauncherSettingsStore.Current.InBusMapEnabled;
        if (enabled && inBusMap is null && IsOmsiAttached && omsiHandler.GetPlayerVehicleInstance() is not null)
        {
            inBusMap = new Mapy.mapa(new Mapy.Form1());
            inBusMap.Show();
        }
        else if (!enabled && inBusMap is not null)
        {
            if (!inBusMap.IsDisposed)
            {
                inBusMap.Close();
            }

            inBusMap = null;
        }

        bool open = inBusMap is { IsDisposed: false };
        lblMapStatus.Text = open ? "Mapa: v autobusu" : enabled ? "Mapa: čeká na autobus" : "Mapa: vypnuto";
        lblMapStatus.DotColor = open ? ModernTheme.Cyan : enabled ? ModernTheme.Warning : ModernTheme.TextMuted;
    }

    /// <summary>
    /// "Mapa provozu": the traffic map, the local map server (mapaPidExecutable\mapa.exe from the
    /// installer) that shows this bus and the others at the positions the launcher sends it.
    /// </summary>
    private void button1_Click(object? sender, EventArgs e)
    {
        string program = Path.Combine(AppContext.BaseDirectory, "mapaPidExecutable", "mapa.exe");
        try
        {
            Process.Start(new ProcessStartInfo(program) { WorkingDirectory = Path.GetDirectoryName(program), UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show("Mapu provozu se nepodařilo spustit:\n" + program, "Mapa provozu",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// "Profil řidiče": a card with the driver's photo, name and personal number for the buses
    /// that show one (DriverCardService), saved into their folders in OMSI.
    /// </summary>
    private void btnDriverProfile_Click(object? sender, EventArgs e)
    {
        using var dialog = new DriverCardDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            string target = DriverCardService.InstallCard(
                AppPaths.LoadOmsiPath(), dialog.PhotoPath, dialog.FirstName, dialog.LastName, dialog.PersonalNumber);
            MessageBox.Show("Karta řidiče je uložená:\n" + target, "Profil řidiče",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show("Kartu řidiče se nepodařilo uložit: " + exception.Message, "Profil řidiče",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

/// <summary>What the driver card takes: a photo, the first and last name and the personal number.</summary>
internal sealed class DriverCardDialog : BaseForm
{
    private readonly TextBox firstName = new() { Dock = DockStyle.Fill };
    private readonly TextBox lastName = new() { Dock = DockStyle.Fill };
    private readonly TextBox personalNumber = new() { Dock = DockStyle.Fill };
    private readonly TextBox photo = new() { Dock = DockStyle.Fill, ReadOnly = true };

    public DriverCardDialog()
    {
        Text = "Profil řidiče";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(420, 170);
        var choose = new Button { Text = "Vybrat…", AutoSize = true };
        choose.Click += (_, _) => ChoosePhoto();
        var save = new Button { Text = "Uložit kartu", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Zrušit", AutoSize = true, DialogResult = DialogResult.Cancel };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        AddRow(layout, "Jméno", firstName);
        AddRow(layout, "Příjmení", lastName);
        AddRow(layout, "Osobní číslo", personalNumber);
        AddRow(layout, "Fotka", photo, choose);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 3);
        Controls.Add(layout);
        AcceptButton = save;
        CancelButton = cancel;
    }

    internal string FirstName { get => firstName.Text; set => firstName.Text = value; }

    internal string LastName { get => lastName.Text; set => lastName.Text = value; }

    internal string PersonalNumber { get => personalNumber.Text; set => personalNumber.Text = value; }

    internal string PhotoPath { get => photo.Text; set => photo.Text = value; }

    private static void AddRow(TableLayoutPanel layout, string label, Control input, Control? extra = null)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(input);
        layout.Controls.Add(extra ?? new Label());
    }

    private void ChoosePhoto()
    {
        using var dialog = new OpenFileDialog { Title = "Fotka řidiče", Filter = "Obrázky|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            PhotoPath = dialog.FileName;
        }
    }
}
