namespace RalmeTo
{
    partial class UpdateForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            cmbProducts = new ComboBox();
            lblInstalled = new Label();
            lstVersions = new ListBox();
            btnDownload = new UI.ModernButton();
            progressBar = new ProgressBar();
            lblStatus = new Label();
            SuspendLayout();
            // 
            // cmbProducts
            // 
            cmbProducts.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbProducts.Location = new Point(16, 16);
            cmbProducts.Name = "cmbProducts";
            cmbProducts.Size = new Size(368, 24);
            cmbProducts.TabIndex = 0;
            cmbProducts.SelectedIndexChanged += cmbProducts_SelectedIndexChanged;
            // 
            // lblInstalled
            // 
            lblInstalled.ForeColor = UI.ModernTheme.TextMuted;
            lblInstalled.Location = new Point(16, 48);
            lblInstalled.Name = "lblInstalled";
            lblInstalled.Size = new Size(368, 20);
            lblInstalled.Text = "Nainstalovaná verze: –";
            // 
            // lstVersions
            // 
            lstVersions.DisplayMember = "version_string";
            lstVersions.Location = new Point(16, 76);
            lstVersions.Name = "lstVersions";
            lstVersions.Size = new Size(368, 140);
            lstVersions.TabIndex = 1;
            // 
            // btnDownload
            // 
            btnDownload.ForeColor = UI.ModernTheme.Text;
            btnDownload.Location = new Point(16, 226);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new Size(368, 36);
            btnDownload.TabIndex = 2;
            btnDownload.Text = "Stáhnout vybranou verzi";
            btnDownload.Click += btnDownload_Click;
            // 
            // progressBar
            // 
            progressBar.Location = new Point(16, 272);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(368, 16);
            // 
            // lblStatus
            // 
            lblStatus.ForeColor = UI.ModernTheme.Text;
            lblStatus.Location = new Point(16, 296);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(368, 40);
            // 
            // UpdateForm
            // 
            BackColor = UI.ModernTheme.Background;
            ClientSize = new Size(400, 348);
            Controls.Add(cmbProducts);
            Controls.Add(lblInstalled);
            Controls.Add(lstVersions);
            Controls.Add(btnDownload);
            Controls.Add(progressBar);
            Controls.Add(lblStatus);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UpdateForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Aktualizace";
            Load += UpdateForm_Load;
            ResumeLayout(false);
        }

        #endregion

        private ComboBox cmbProducts;
        private Label lblInstalled;
        private ListBox lstVersions;
        private UI.ModernButton btnDownload;
        private ProgressBar progressBar;
        private Label lblStatus;
    }
}
