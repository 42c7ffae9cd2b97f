namespace Ralmeto
{
    /// <summary>
    /// The wait notice Updater shows on its own thread while the new launcher downloads.
    /// </summary>
    internal class waiter : Form
    {
        public waiter()
        {
            Text = "Aktualizace";
            ClientSize = new Size(360, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Stahuji novou verzi launcheru, čekejte prosím…"
            });
        }
    }
}
