namespace OmsiPerfLab;

internal sealed partial class PerfLabControlPanel
{
    /// <summary>
    /// Start of the exe. The panel runs on this STA thread as StartUiThread sets it up, so the
    /// process lives until the window closes (StartUiThread's background thread would not keep it).
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PerfLabControlPanel());
    }
}
