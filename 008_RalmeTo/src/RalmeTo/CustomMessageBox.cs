/*
 * Shows a message in a small, dark, borderless modal dialog with a single OK button that closes
 * it. The title is stored as the form's Text, but with no border it is never drawn. The static
 * Show method builds the dialog, shows it modally and disposes it after it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalmeTo
{
    public class CustomMessageBox : Form
    {
        private Label lblMessage;
        private Button btnClose;

        public CustomMessageBox(string title, string message)
        {
            // Nastavení formuláře
            this.Text = title;
            // Fixed size. The 60-pixel label docked at the top and the 30-pixel button docked at
            // the bottom share the area left inside the 10-pixel padding.
            this.Size = new Size(300, 150);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(45, 45, 48); // Tmavé pozadí
            this.Padding = new Padding(10);
            this.ShowInTaskbar = false;

            // Šedý obrys
            this.Paint += (s, e) =>
            {
                // Runs on every repaint and replaces the missing window frame with a 2-pixel gray
                // outline.
                e.Graphics.DrawRectangle(new Pen(Color.Gray, 2), this.ClientRectangle);
            };

            // Popisek pro zprávu
            lblMessage = new Label()
            {
                Text = message,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Dock = DockStyle.Top,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Tlačítko pro uzavření
            btnClose = new Button()
            {
                Text = "OK",
                BackColor = Color.FromArgb(70, 130, 180), // Modré tlačítko
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Bottom,
                Height = 30
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Closing a dialog shown with ShowDialog ends that call.
            btnClose.Click += (s, e) => this.Close();

            // Přidání ovládacích prvků
            this.Controls.Add(lblMessage);
            this.Controls.Add(btnClose);
        }

        // Statická metoda pro zobrazení zprávy
        public static void Show(string title, string message)
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // releases it after ShowDialog returns.
            using (var customBox = new CustomMessageBox(title, message))
            {
                customBox.ShowDialog();
            }
        }
    }
}
