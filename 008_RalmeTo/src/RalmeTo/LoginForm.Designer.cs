namespace RalmeTo
{
    using System.Drawing;
    using System.Windows.Forms;

    partial class LoginForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            rootLayout = new TableLayoutPanel();
            topBar = new Panel();
            topBarLayout = new TableLayoutPanel();
            lblBrand = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            bodyLayout = new TableLayoutPanel();
            loginCard = new Panel();
            formLayout = new TableLayoutPanel();
            lblWelcome = new System.Windows.Forms.Label();
            lblFormSubtitle = new System.Windows.Forms.Label();
            lblUsername = new System.Windows.Forms.Label();
            txtUsername = new TextBox();
            lblPassword = new System.Windows.Forms.Label();
            txtPassword = new TextBox();
            stay_logged = new CheckBox();
            btnLogin = new UI.ModernButton();
            rootLayout.SuspendLayout();
            topBar.SuspendLayout();
            topBarLayout.SuspendLayout();
            bodyLayout.SuspendLayout();
            loginCard.SuspendLayout();
            formLayout.SuspendLayout();
            SuspendLayout();
            // 
            // rootLayout
            // 
            rootLayout.BackColor = RalmeTo.UI.ModernTheme.Background;
            rootLayout.ColumnCount = 1;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rootLayout.Controls.Add(topBar, 0, 0);
            rootLayout.Controls.Add(bodyLayout, 0, 1);
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Location = new Point(0, 0);
            rootLayout.Margin = new Padding(0);
            rootLayout.Name = "rootLayout";
            rootLayout.RowCount = 2;
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayout.Size = new Size(840, 560);
            rootLayout.TabIndex = 0;
            // 
            // topBar
            // 
            topBar.BackColor = RalmeTo.UI.ModernTheme.Surface;
            topBar.Controls.Add(topBarLayout);
            topBar.Dock = DockStyle.Fill;
            topBar.Location = new Point(0, 0);
            topBar.Margin = new Padding(0);
            topBar.Name = "topBar";
            topBar.Padding = new Padding(22, 0, 22, 0);
            topBar.Size = new Size(840, 58);
            topBar.TabIndex = 0;
            // 
            // topBarLayout
            // 
            topBarLayout.ColumnCount = 2;
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            topBarLayout.Controls.Add(lblBrand, 0, 0);
            topBarLayout.Controls.Add(label1, 1, 0);
            topBarLayout.Dock = DockStyle.Fill;
            topBarLayout.Location = new Point(22, 0);
            topBarLayout.Margin = new Padding(0);
            topBarLayout.Name = "topBarLayout";
            topBarLayout.RowCount = 1;
            topBarLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topBarLayout.Size = new Size(796, 58);
            topBarLayout.TabIndex = 0;
            // 
            // lblBrand
            // 
            lblBrand.Dock = DockStyle.Fill;
            lblBrand.Font = RalmeTo.UI.ModernTheme.Font(13F, FontStyle.Bold);
            lblBrand.ForeColor = RalmeTo.UI.ModernTheme.Text;
            lblBrand.Location = new Point(0, 0);
            lblBrand.Margin = new Padding(0);
            lblBrand.Name = "lblBrand";
            lblBrand.Size = new Size(616, 58);
            lblBrand.TabIndex = 0;
            lblBrand.Text = "RalmeTo";
            lblBrand.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            label1.Dock = DockStyle.Fill;
            label1.Font = RalmeTo.UI.ModernTheme.Font(8.5F);
            label1.ForeColor = RalmeTo.UI.ModernTheme.TextMuted;
            label1.Location = new Point(616, 0);
            label1.Margin = new Padding(0);
            label1.Name = "label1";
            label1.Size = new Size(180, 58);
            label1.TabIndex = 1;
            label1.Text = "verze";
            label1.TextAlign = ContentAlignment.MiddleRight;
            label1.Click += label1_Click;
            // 
            // bodyLayout
            // 
            bodyLayout.ColumnCount = 3;
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 460F));
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            bodyLayout.Controls.Add(loginCard, 1, 1);
            bodyLayout.Dock = DockStyle.Fill;
            bodyLayout.Location = new Point(0, 58);
            bodyLayout.Margin = new Padding(0);
            bodyLayout.Name = "bodyLayout";
            bodyLayout.RowCount = 3;
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 378F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            bodyLayout.Size = new Size(840, 502);
            bodyLayout.TabIndex = 1;
            // 
            // loginCard
            // 
            loginCard.BackColor = RalmeTo.UI.ModernTheme.Surface;
            loginCard.BorderStyle = BorderStyle.FixedSingle;
            loginCard.Controls.Add(formLayout);
            loginCard.Dock = DockStyle.Fill;
            loginCard.Location = new Point(190, 51);
            loginCard.Margin = new Padding(0);
            loginCard.Name = "loginCard";
            loginCard.Padding = new Padding(30, 24, 30, 22);
            loginCard.Size = new Size(460, 400);
            loginCard.TabIndex = 0;
            // 
            // formLayout
            // 
            formLayout.ColumnCount = 1;
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            formLayout.Controls.Add(lblWelcome, 0, 0);
            formLayout.Controls.Add(lblFormSubtitle, 0, 1);
            formLayout.Controls.Add(lblUsername, 0, 3);
            formLayout.Controls.Add(txtUsername, 0, 4);
            formLayout.Controls.Add(lblPassword, 0, 6);
            formLayout.Controls.Add(txtPassword, 0, 7);
            formLayout.Controls.Add(stay_logged, 0, 9);
            formLayout.Controls.Add(btnLogin, 0, 11);
            formLayout.Dock = DockStyle.Fill;
            formLayout.Location = new Point(30, 24);
            formLayout.Margin = new Padding(0);
            formLayout.Name = "formLayout";
            formLayout.RowCount = 13;
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
            formLayout.Size = new Size(398, 352);
            formLayout.TabIndex = 0;
            // 
            // lblWelcome
            // 
            lblWelcome.Dock = DockStyle.Fill;
            lblWelcome.Font = RalmeTo.UI.ModernTheme.Font(19F, FontStyle.Bold);
            lblWelcome.ForeColor = RalmeTo.UI.ModernTheme.Text;
            lblWelcome.Location = new Point(0, 0);
            lblWelcome.Margin = new Padding(0);
            lblWelcome.Name = "lblWelcome";
            lblWelcome.Size = new Size(398, 42);
            lblWelcome.TabIndex = 0;
            lblWelcome.Text = "Přihlášení";
            lblWelcome.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblFormSubtitle
            // 
            lblFormSubtitle.Dock = DockStyle.Fill;
            lblFormSubtitle.Font = RalmeTo.UI.ModernTheme.Font(9F);
            lblFormSubtitle.ForeColor = RalmeTo.UI.ModernTheme.TextMuted;
            lblFormSubtitle.Location = new Point(0, 42);
            lblFormSubtitle.Margin = new Padding(0);
            lblFormSubtitle.Name = "lblFormSubtitle";
            lblFormSubtitle.Size = new Size(398, 30);
            lblFormSubtitle.TabIndex = 1;
            lblFormSubtitle.Text = "Přihlaste se účtem Valnerel.";
            lblFormSubtitle.TextAlign = ContentAlignment.TopLeft;
            // 
            // lblUsername
            // 
            lblUsername.Dock = DockStyle.Fill;
            lblUsername.Font = RalmeTo.UI.ModernTheme.Font(9F, FontStyle.Bold);
            lblUsername.ForeColor = RalmeTo.UI.ModernTheme.Text;
            lblUsername.Location = new Point(0, 88);
            lblUsername.Margin = new Padding(0);
            lblUsername.Name = "lblUsername";
            lblUsername.Size = new Size(398, 24);
            lblUsername.TabIndex = 2;
            lblUsername.Text = "Uživatelské jméno";
            lblUsername.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtUsername
            // 
            txtUsername.BackColor = RalmeTo.UI.ModernTheme.SurfaceRaised;
            txtUsername.BorderStyle = BorderStyle.FixedSingle;
            txtUsername.Dock = DockStyle.Fill;
            txtUsername.Font = RalmeTo.UI.ModernTheme.Font(10.5F);
            txtUsername.ForeColor = RalmeTo.UI.ModernTheme.Text;
            txtUsername.Location = new Point(0, 112);
            txtUsername.Margin = new Padding(0, 3, 0, 3);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new Size(398, 31);
            txtUsername.TabIndex = 0;
            // 
            // lblPassword
            // 
            lblPassword.Dock = DockStyle.Fill;
            lblPassword.Font = RalmeTo.UI.ModernTheme.Font(9F, FontStyle.Bold);
            lblPassword.ForeColor = RalmeTo.UI.ModernTheme.Text;
            lblPassword.Location = new Point(0, 162);
            lblPassword.Margin = new Padding(0);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(398, 24);
            lblPassword.TabIndex = 4;
            lblPassword.Text = "Heslo";
            lblPassword.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtPassword
            // 
            txtPassword.BackColor = RalmeTo.UI.ModernTheme.SurfaceRaised;
            txtPassword.BorderStyle = BorderStyle.FixedSingle;
            txtPassword.Dock = DockStyle.Fill;
            txtPassword.Font = RalmeTo.UI.ModernTheme.Font(10.5F);
            txtPassword.ForeColor = RalmeTo.UI.ModernTheme.Text;
            txtPassword.Location = new Point(0, 186);
            txtPassword.Margin = new Padding(0, 3, 0, 3);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(398, 31);
            txtPassword.TabIndex = 1;
            txtPassword.UseSystemPasswordChar = true;
            // 
            // stay_logged
            // 
            stay_logged.Dock = DockStyle.Fill;
            stay_logged.FlatStyle = FlatStyle.Flat;
            stay_logged.Font = RalmeTo.UI.ModernTheme.Font(8.8F);
            stay_logged.ForeColor = RalmeTo.UI.ModernTheme.TextMuted;
            stay_logged.Location = new Point(0, 234);
            stay_logged.Margin = new Padding(0);
            stay_logged.Name = "stay_logged";
            stay_logged.Size = new Size(398, 34);
            stay_logged.TabIndex = 2;
            stay_logged.Text = "Zůstat přihlášen";
            stay_logged.UseVisualStyleBackColor = false;
            stay_logged.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // btnLogin
            // 
            btnLogin.BorderColor = RalmeTo.UI.ModernTheme.Accent;
            btnLogin.CornerRadius = 4;
            btnLogin.Dock = DockStyle.Fill;
            btnLogin.DrawBorder = true;
            btnLogin.FillColor = RalmeTo.UI.ModernTheme.Accent;
            btnLogin.Font = RalmeTo.UI.ModernTheme.Font(10F, FontStyle.Bold);
            btnLogin.ForeColor = Color.White;
            btnLogin.HoverColor = RalmeTo.UI.ModernTheme.AccentLight;
            btnLogin.Location = new Point(0, 276);
            btnLogin.Margin = new Padding(0);
            btnLogin.Name = "btnLogin";
            btnLogin.PressedColor = Color.FromArgb(70, 84, 220);
            btnLogin.Size = new Size(398, 44);
            btnLogin.TabIndex = 3;
            btnLogin.Text = "Přihlásit se";
            btnLogin.UseVisualStyleBackColor = false;
            btnLogin.Click += btnLogin_Click;
            // 
            // LoginForm
            // 
            AcceptButton = btnLogin;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = RalmeTo.UI.ModernTheme.Background;
            ClientSize = new Size(840, 560);
            Controls.Add(rootLayout);
            Font = RalmeTo.UI.ModernTheme.Font(9.5F);
            ForeColor = RalmeTo.UI.ModernTheme.Text;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(720, 520);
            Name = "LoginForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "RalmeTo — Přihlášení";
            Load += LoginForm_Load;
            rootLayout.ResumeLayout(false);
            topBar.ResumeLayout(false);
            topBarLayout.ResumeLayout(false);
            bodyLayout.ResumeLayout(false);
            loginCard.ResumeLayout(false);
            formLayout.ResumeLayout(false);
            formLayout.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel rootLayout;
        private System.Windows.Forms.Panel topBar;
        private System.Windows.Forms.TableLayoutPanel topBarLayout;
        private System.Windows.Forms.Label lblBrand;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TableLayoutPanel bodyLayout;
        private System.Windows.Forms.Panel loginCard;
        private System.Windows.Forms.TableLayoutPanel formLayout;
        private System.Windows.Forms.Label lblWelcome;
        private System.Windows.Forms.Label lblFormSubtitle;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.CheckBox stay_logged;
        private UI.ModernButton btnLogin;
    }
}
