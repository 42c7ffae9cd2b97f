namespace RalmeTo
{
    partial class MainMenuForm
    {
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainMenuForm));
            rootLayout = new System.Windows.Forms.TableLayoutPanel();
            headerPanel = new System.Windows.Forms.Panel();
            headerLayout = new System.Windows.Forms.TableLayoutPanel();
            brandLayout = new System.Windows.Forms.TableLayoutPanel();
            lblTitle = new System.Windows.Forms.Label();
            lblHeaderSubtitle = new System.Windows.Forms.Label();
            headerBadge = new RalmeTo.UI.StatusPill();
            txtLoggedInUser = new System.Windows.Forms.Label();
            bodyLayout = new System.Windows.Forms.TableLayoutPanel();
            sidebarPanel = new System.Windows.Forms.Panel();
            sidebarLayout = new System.Windows.Forms.TableLayoutPanel();
            lblNavigation = new System.Windows.Forms.Label();
            btnMultiplayer = new RalmeTo.UI.ModernButton();
            button1 = new RalmeTo.UI.ModernButton();
            btnAssistantCenter = new RalmeTo.UI.ModernButton();
            btnGpsService = new RalmeTo.UI.ModernButton();
            sidebarNote = new System.Windows.Forms.Label();
            contentLayout = new System.Windows.Forms.TableLayoutPanel();
            overviewLayout = new System.Windows.Forms.TableLayoutPanel();
            lblHeroTitle = new System.Windows.Forms.Label();
            heroReadyPill = new RalmeTo.UI.StatusPill();
            lblActions = new System.Windows.Forms.Label();
            actionGrid = new System.Windows.Forms.TableLayoutPanel();
            btnUpdate = new RalmeTo.UI.ModernButton();
            btnDriverProfile = new RalmeTo.UI.ModernButton();
            btnReadme = new RalmeTo.UI.ModernButton();
            btnHlaseniHof = new RalmeTo.UI.ModernButton();
            lblSystems = new System.Windows.Forms.Label();
            statusPanel = new System.Windows.Forms.Panel();
            statusGrid = new System.Windows.Forms.TableLayoutPanel();
            lblOmsiStatus = new RalmeTo.UI.StatusPill();
            lblServerStatus = new RalmeTo.UI.StatusPill();
            lblRadioStatus = new RalmeTo.UI.StatusPill();
            lblPerfLabStatus = new RalmeTo.UI.StatusPill();
            lblPreferenceStatus = new RalmeTo.UI.StatusPill();
            lblBalancerStatus = new RalmeTo.UI.StatusPill();
            lblCitelnaPrahaStatus = new RalmeTo.UI.StatusPill();
            lblReflectionStatus = new RalmeTo.UI.StatusPill();
            lblMapStatus = new RalmeTo.UI.StatusPill();
            rootLayout.SuspendLayout();
            headerPanel.SuspendLayout();
            headerLayout.SuspendLayout();
            brandLayout.SuspendLayout();
            bodyLayout.SuspendLayout();
            sidebarPanel.SuspendLayout();
            sidebarLayout.SuspendLayout();
            contentLayout.SuspendLayout();
            overviewLayout.SuspendLayout();
            actionGrid.SuspendLayout();
            statusPanel.SuspendLayout();
            statusGrid.SuspendLayout();
            SuspendLayout();
            // 
            // rootLayout
            // 
            rootLayout.BackColor = UI.ModernTheme.Background;
            rootLayout.ColumnCount = 1;
            rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            rootLayout.Controls.Add(headerPanel, 0, 0);
            rootLayout.Controls.Add(bodyLayout, 0, 1);
            rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            rootLayout.Location = new System.Drawing.Point(0, 0);
            rootLayout.Margin = new System.Windows.Forms.Padding(0);
            rootLayout.Name = "rootLayout";
            rootLayout.RowCount = 2;
            rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            rootLayout.Size = new System.Drawing.Size(940, 600);
            rootLayout.TabIndex = 0;
            // 
            // headerPanel
            // 
            headerPanel.BackColor = UI.ModernTheme.Surface;
            headerPanel.Controls.Add(headerLayout);
            headerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            headerPanel.Location = new System.Drawing.Point(0, 0);
            headerPanel.Margin = new System.Windows.Forms.Padding(0);
            headerPanel.Name = "headerPanel";
            headerPanel.Padding = new System.Windows.Forms.Padding(20, 0, 20, 0);
            headerPanel.Size = new System.Drawing.Size(940, 64);
            headerPanel.TabIndex = 0;
            // 
            // headerLayout
            // 
            headerLayout.ColumnCount = 3;
            headerLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            headerLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 144F));
            headerLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 190F));
            headerLayout.Controls.Add(brandLayout, 0, 0);
            headerLayout.Controls.Add(headerBadge, 1, 0);
            headerLayout.Controls.Add(txtLoggedInUser, 2, 0);
            headerLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            headerLayout.Location = new System.Drawing.Point(20, 0);
            headerLayout.Margin = new System.Windows.Forms.Padding(0);
            headerLayout.Name = "headerLayout";
            headerLayout.RowCount = 1;
            headerLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            headerLayout.Size = new System.Drawing.Size(900, 64);
            headerLayout.TabIndex = 0;
            // 
            // brandLayout
            // 
            brandLayout.ColumnCount = 1;
            brandLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            brandLayout.Controls.Add(lblTitle, 0, 0);
            brandLayout.Controls.Add(lblHeaderSubtitle, 0, 1);
            brandLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            brandLayout.Location = new System.Drawing.Point(0, 0);
            brandLayout.Margin = new System.Windows.Forms.Padding(0);
            brandLayout.Name = "brandLayout";
            brandLayout.RowCount = 2;
            brandLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            brandLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            brandLayout.Size = new System.Drawing.Size(566, 64);
            brandLayout.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblTitle.Font = UI.ModernTheme.Font(15F, System.Drawing.FontStyle.Bold);
            lblTitle.ForeColor = UI.ModernTheme.Text;
            lblTitle.Location = new System.Drawing.Point(0, 0);
            lblTitle.Margin = new System.Windows.Forms.Padding(0);
            lblTitle.Name = "lblTitle";
            lblTitle.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            lblTitle.Size = new System.Drawing.Size(566, 38);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "RalmeTo";
            lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblHeaderSubtitle
            // 
            lblHeaderSubtitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblHeaderSubtitle.Font = UI.ModernTheme.Font(8.5F, System.Drawing.FontStyle.Regular);
            lblHeaderSubtitle.ForeColor = UI.ModernTheme.TextMuted;
            lblHeaderSubtitle.Location = new System.Drawing.Point(0, 38);
            lblHeaderSubtitle.Margin = new System.Windows.Forms.Padding(0);
            lblHeaderSubtitle.Name = "lblHeaderSubtitle";
            lblHeaderSubtitle.Size = new System.Drawing.Size(566, 26);
            lblHeaderSubtitle.TabIndex = 1;
            lblHeaderSubtitle.Text = "OMSI, rádio a moduly";
            lblHeaderSubtitle.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            // 
            // headerBadge
            // 
            headerBadge.Anchor = System.Windows.Forms.AnchorStyles.None;
            headerBadge.DotColor = UI.ModernTheme.Cyan;
            headerBadge.ForeColor = UI.ModernTheme.TextMuted;
            headerBadge.Location = new System.Drawing.Point(573, 18);
            headerBadge.Margin = new System.Windows.Forms.Padding(0);
            headerBadge.Name = "headerBadge";
            headerBadge.Size = new System.Drawing.Size(130, 28);
            headerBadge.TabIndex = 1;
            headerBadge.Text = "Úsporný režim";
            // 
            // txtLoggedInUser
            // 
            txtLoggedInUser.Cursor = System.Windows.Forms.Cursors.Hand;
            txtLoggedInUser.Dock = System.Windows.Forms.DockStyle.Fill;
            txtLoggedInUser.Font = UI.ModernTheme.Font(9F, System.Drawing.FontStyle.Bold);
            txtLoggedInUser.ForeColor = UI.ModernTheme.Text;
            txtLoggedInUser.Location = new System.Drawing.Point(710, 0);
            txtLoggedInUser.Margin = new System.Windows.Forms.Padding(0);
            txtLoggedInUser.Name = "txtLoggedInUser";
            txtLoggedInUser.Size = new System.Drawing.Size(190, 64);
            txtLoggedInUser.TabIndex = 2;
            txtLoggedInUser.Text = "Uživatel";
            txtLoggedInUser.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            txtLoggedInUser.Click += label1_Click;
            // 
            // bodyLayout
            // 
            bodyLayout.ColumnCount = 2;
            bodyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 190F));
            bodyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            bodyLayout.Controls.Add(sidebarPanel, 0, 0);
            bodyLayout.Controls.Add(contentLayout, 1, 0);
            bodyLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            bodyLayout.Location = new System.Drawing.Point(0, 64);
            bodyLayout.Margin = new System.Windows.Forms.Padding(0);
            bodyLayout.Name = "bodyLayout";
            bodyLayout.Padding = new System.Windows.Forms.Padding(16);
            bodyLayout.RowCount = 1;
            bodyLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            bodyLayout.Size = new System.Drawing.Size(940, 504);
            bodyLayout.TabIndex = 1;
            // 
            // sidebarPanel
            // 
            sidebarPanel.BackColor = UI.ModernTheme.Surface;
            sidebarPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            sidebarPanel.Controls.Add(sidebarLayout);
            sidebarPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            sidebarPanel.Location = new System.Drawing.Point(16, 16);
            sidebarPanel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            sidebarPanel.Name = "sidebarPanel";
            sidebarPanel.Padding = new System.Windows.Forms.Padding(10);
            sidebarPanel.Size = new System.Drawing.Size(178, 472);
            sidebarPanel.TabIndex = 0;
            // 
            // sidebarLayout
            // 
            sidebarLayout.ColumnCount = 1;
            sidebarLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            sidebarLayout.Controls.Add(lblNavigation, 0, 0);
            sidebarLayout.Controls.Add(button1, 0, 1);
            sidebarLayout.Controls.Add(btnAssistantCenter, 0, 2);
            sidebarLayout.Controls.Add(btnGpsService, 0, 3);
            sidebarLayout.Controls.Add(sidebarNote, 0, 5);
            sidebarLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            sidebarLayout.Location = new System.Drawing.Point(10, 10);
            sidebarLayout.Margin = new System.Windows.Forms.Padding(0);
            sidebarLayout.Name = "sidebarLayout";
            sidebarLayout.RowCount = 6;
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36F));
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            sidebarLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            sidebarLayout.Size = new System.Drawing.Size(156, 450);
            sidebarLayout.TabIndex = 0;
            // 
            // lblNavigation
            // 
            lblNavigation.Dock = System.Windows.Forms.DockStyle.Fill;
            lblNavigation.Font = UI.ModernTheme.Font(10F, System.Drawing.FontStyle.Bold);
            lblNavigation.ForeColor = UI.ModernTheme.Text;
            lblNavigation.Location = new System.Drawing.Point(2, 0);
            lblNavigation.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
            lblNavigation.Name = "lblNavigation";
            lblNavigation.Size = new System.Drawing.Size(154, 36);
            lblNavigation.TabIndex = 0;
            lblNavigation.Text = "Navigace";
            lblNavigation.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnMultiplayer
            // 
            ConfigureButton(btnMultiplayer, "Multiplayer");
            btnMultiplayer.Visible = false;
            btnMultiplayer.TabStop = false;
            btnMultiplayer.Location = new System.Drawing.Point(0, 40);
            btnMultiplayer.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            btnMultiplayer.Name = "btnMultiplayer";
            btnMultiplayer.Size = new System.Drawing.Size(156, 42);
            btnMultiplayer.TabIndex = 0;
            btnMultiplayer.Click += btnMultiplayer_Click;
            // 
            // button1
            // 
            ConfigureButton(button1, "Mapa provozu");
            button1.Location = new System.Drawing.Point(0, 88);
            button1.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(156, 42);
            button1.TabIndex = 1;
            button1.Click += button1_Click;
            // 
            // btnAssistantCenter
            // 
            ConfigureButton(btnAssistantCenter, "Výkon a moduly");
            btnAssistantCenter.BorderColor = UI.ModernTheme.Accent;
            btnAssistantCenter.Location = new System.Drawing.Point(0, 136);
            btnAssistantCenter.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            btnAssistantCenter.Name = "btnAssistantCenter";
            btnAssistantCenter.Size = new System.Drawing.Size(156, 42);
            btnAssistantCenter.TabIndex = 2;
            // 
            // btnGpsService
            // 
            ConfigureButton(btnGpsService, "GPS zastávky");
            btnGpsService.Location = new System.Drawing.Point(0, 184);
            btnGpsService.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            btnGpsService.Name = "btnGpsService";
            btnGpsService.Size = new System.Drawing.Size(156, 42);
            btnGpsService.TabIndex = 3;
            // 
            // sidebarNote
            // 
            sidebarNote.Dock = System.Windows.Forms.DockStyle.Fill;
            sidebarNote.Font = UI.ModernTheme.Font(8F, System.Drawing.FontStyle.Regular);
            sidebarNote.ForeColor = UI.ModernTheme.TextMuted;
            sidebarNote.Location = new System.Drawing.Point(2, 406);
            sidebarNote.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
            sidebarNote.Name = "sidebarNote";
            sidebarNote.Size = new System.Drawing.Size(154, 44);
            sidebarNote.TabIndex = 5;
            sidebarNote.Text = "Moduly běží jen s OMSI.";
            sidebarNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // contentLayout
            // 
            contentLayout.ColumnCount = 1;
            contentLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            contentLayout.Controls.Add(overviewLayout, 0, 0);
            contentLayout.Controls.Add(lblActions, 0, 1);
            contentLayout.Controls.Add(actionGrid, 0, 2);
            contentLayout.Controls.Add(lblSystems, 0, 4);
            contentLayout.Controls.Add(statusPanel, 0, 5);
            contentLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            contentLayout.Location = new System.Drawing.Point(206, 16);
            contentLayout.Margin = new System.Windows.Forms.Padding(0);
            contentLayout.Name = "contentLayout";
            contentLayout.RowCount = 7;
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 112F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 14F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 176F));
            contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            contentLayout.Size = new System.Drawing.Size(718, 472);
            contentLayout.TabIndex = 1;
            // 
            // overviewLayout
            // 
            overviewLayout.ColumnCount = 2;
            overviewLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            overviewLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 164F));
            overviewLayout.Controls.Add(lblHeroTitle, 0, 0);
            overviewLayout.Controls.Add(heroReadyPill, 1, 0);
            overviewLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            overviewLayout.Location = new System.Drawing.Point(0, 0);
            overviewLayout.Margin = new System.Windows.Forms.Padding(0);
            overviewLayout.Name = "overviewLayout";
            overviewLayout.RowCount = 1;
            overviewLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            overviewLayout.Size = new System.Drawing.Size(718, 48);
            overviewLayout.TabIndex = 0;
            // 
            // lblHeroTitle
            // 
            lblHeroTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblHeroTitle.Font = UI.ModernTheme.Font(18F, System.Drawing.FontStyle.Bold);
            lblHeroTitle.ForeColor = UI.ModernTheme.Text;
            lblHeroTitle.Location = new System.Drawing.Point(0, 0);
            lblHeroTitle.Margin = new System.Windows.Forms.Padding(0);
            lblHeroTitle.Name = "lblHeroTitle";
            lblHeroTitle.Size = new System.Drawing.Size(554, 48);
            lblHeroTitle.TabIndex = 0;
            lblHeroTitle.Text = "Přehled";
            lblHeroTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // heroReadyPill
            // 
            heroReadyPill.Anchor = System.Windows.Forms.AnchorStyles.Right;
            heroReadyPill.DotColor = UI.ModernTheme.Warning;
            heroReadyPill.ForeColor = UI.ModernTheme.TextMuted;
            heroReadyPill.Location = new System.Drawing.Point(566, 10);
            heroReadyPill.Margin = new System.Windows.Forms.Padding(0);
            heroReadyPill.Name = "heroReadyPill";
            heroReadyPill.Size = new System.Drawing.Size(152, 28);
            heroReadyPill.TabIndex = 1;
            heroReadyPill.Text = "Čekám na OMSI";
            // 
            // lblActions
            // 
            ConfigureSectionLabel(lblActions, "Akce");
            lblActions.Location = new System.Drawing.Point(0, 48);
            lblActions.Name = "lblActions";
            lblActions.Size = new System.Drawing.Size(718, 28);
            // 
            // actionGrid
            // 
            actionGrid.ColumnCount = 2;
            actionGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            actionGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            actionGrid.Controls.Add(btnUpdate, 0, 0);
            actionGrid.Controls.Add(btnDriverProfile, 1, 0);
            actionGrid.Controls.Add(btnReadme, 0, 1);
            actionGrid.Controls.Add(btnHlaseniHof, 1, 1);
            actionGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            actionGrid.Location = new System.Drawing.Point(0, 76);
            actionGrid.Margin = new System.Windows.Forms.Padding(0);
            actionGrid.Name = "actionGrid";
            actionGrid.RowCount = 2;
            actionGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            actionGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            actionGrid.Size = new System.Drawing.Size(718, 112);
            actionGrid.TabIndex = 2;
            // 
            // btnUpdate
            // 
            ConfigureButton(btnUpdate, "Aktualizace");
            btnUpdate.BorderColor = UI.ModernTheme.Accent;
            btnUpdate.Location = new System.Drawing.Point(0, 0);
            btnUpdate.Margin = new System.Windows.Forms.Padding(0, 0, 4, 4);
            btnUpdate.Name = "btnUpdate";
            btnUpdate.Size = new System.Drawing.Size(355, 52);
            btnUpdate.TabIndex = 3;
            btnUpdate.Click += btnUpdate_Click;
            // 
            // btnDriverProfile
            // 
            ConfigureButton(btnDriverProfile, "Profil řidiče");
            btnDriverProfile.Location = new System.Drawing.Point(363, 0);
            btnDriverProfile.Margin = new System.Windows.Forms.Padding(4, 0, 0, 4);
            btnDriverProfile.Name = "btnDriverProfile";
            btnDriverProfile.Size = new System.Drawing.Size(355, 52);
            btnDriverProfile.TabIndex = 4;
            btnDriverProfile.Click += btnDriverProfile_Click;
            // 
            // btnReadme
            // 
            ConfigureButton(btnReadme, "Nápověda");
            btnReadme.Location = new System.Drawing.Point(0, 60);
            btnReadme.Margin = new System.Windows.Forms.Padding(0, 4, 4, 0);
            btnReadme.Name = "btnReadme";
            btnReadme.Size = new System.Drawing.Size(355, 52);
            btnReadme.TabIndex = 5;
            btnReadme.Click += btnReadme_Click;
            // 
            // btnHlaseniHof
            // 
            ConfigureButton(btnHlaseniHof, "Hlášení a HOF soubory");
            btnHlaseniHof.Location = new System.Drawing.Point(363, 60);
            btnHlaseniHof.Margin = new System.Windows.Forms.Padding(4, 4, 0, 0);
            btnHlaseniHof.Name = "btnHlaseniHof";
            btnHlaseniHof.Size = new System.Drawing.Size(355, 52);
            btnHlaseniHof.TabIndex = 6;
            btnHlaseniHof.Click += btnHlaseniHof_Click;
            // 
            // lblSystems
            // 
            ConfigureSectionLabel(lblSystems, "Stav");
            lblSystems.Location = new System.Drawing.Point(0, 202);
            lblSystems.Name = "lblSystems";
            lblSystems.Size = new System.Drawing.Size(718, 28);
            // 
            // statusPanel
            // 
            statusPanel.BackColor = UI.ModernTheme.Surface;
            statusPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            statusPanel.Controls.Add(statusGrid);
            statusPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            statusPanel.Location = new System.Drawing.Point(0, 230);
            statusPanel.Margin = new System.Windows.Forms.Padding(0);
            statusPanel.Name = "statusPanel";
            statusPanel.Padding = new System.Windows.Forms.Padding(6);
            statusPanel.Size = new System.Drawing.Size(718, 176);
            statusPanel.TabIndex = 4;
            // 
            // statusGrid
            // 
            statusGrid.ColumnCount = 2;
            statusGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            statusGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            statusGrid.Controls.Add(lblOmsiStatus, 0, 0);
            statusGrid.Controls.Add(lblServerStatus, 1, 0);
            statusGrid.Controls.Add(lblRadioStatus, 0, 1);
            statusGrid.Controls.Add(lblMapStatus, 1, 1);
            statusGrid.Controls.Add(lblPerfLabStatus, 0, 2);
            statusGrid.Controls.Add(lblPreferenceStatus, 1, 2);
            statusGrid.Controls.Add(lblBalancerStatus, 0, 3);
            statusGrid.Controls.Add(lblCitelnaPrahaStatus, 1, 3);
            statusGrid.Controls.Add(lblReflectionStatus, 0, 4);
            statusGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            statusGrid.Location = new System.Drawing.Point(6, 6);
            statusGrid.Margin = new System.Windows.Forms.Padding(0);
            statusGrid.Name = "statusGrid";
            statusGrid.RowCount = 5;
            statusGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            statusGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            statusGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            statusGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            statusGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            statusGrid.Size = new System.Drawing.Size(704, 162);
            statusGrid.TabIndex = 0;
            // 
            // lblOmsiStatus
            // 
            ConfigureStatus(lblOmsiStatus, "OMSI: čeká", UI.ModernTheme.Warning, 0);
            // 
            // lblServerStatus
            // 
            ConfigureStatus(lblServerStatus, "Server: čeká", UI.ModernTheme.Warning, 1);
            // 
            // lblRadioStatus
            // 
            ConfigureStatus(lblRadioStatus, "Rádio: čeká", UI.ModernTheme.Warning, 2);
            // 
            // lblMapStatus
            // 
            ConfigureStatus(lblMapStatus, "Mapa: vypnuto", UI.ModernTheme.TextMuted, 3);
            // 
            // lblPerfLabStatus
            // 
            ConfigureStatus(lblPerfLabStatus, "PerfLab: čeká", UI.ModernTheme.Warning, 4);
            // 
            // lblPreferenceStatus
            // 
            ConfigureStatus(lblPreferenceStatus, "Preference semaforů: čeká", UI.ModernTheme.Warning, 5);
            // 
            // lblBalancerStatus
            // 
            ConfigureStatus(lblBalancerStatus, "BoardBalancer: čeká", UI.ModernTheme.Warning, 6);
            // 
            // lblCitelnaPrahaStatus
            // 
            ConfigureStatus(lblCitelnaPrahaStatus, "Čitelná Praha: čeká", UI.ModernTheme.Warning, 7);
            // 
            // lblReflectionStatus
            // 
            ConfigureStatus(lblReflectionStatus, "Dveřní kamery: čekají", UI.ModernTheme.Warning, 8);
            // 
            // MainMenuForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = UI.ModernTheme.Background;
            ClientSize = new System.Drawing.Size(940, 600);
            Controls.Add(rootLayout);
            Font = UI.ModernTheme.Font(9.5F, System.Drawing.FontStyle.Regular);
            ForeColor = UI.ModernTheme.Text;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(820, 560);
            Name = "MainMenuForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "RalmeTo";
            FormClosed += MainMenuForm_FormClosed;
            Load += MainMenuForm_Load;
            rootLayout.ResumeLayout(false);
            headerPanel.ResumeLayout(false);
            headerLayout.ResumeLayout(false);
            brandLayout.ResumeLayout(false);
            bodyLayout.ResumeLayout(false);
            sidebarPanel.ResumeLayout(false);
            sidebarLayout.ResumeLayout(false);
            contentLayout.ResumeLayout(false);
            overviewLayout.ResumeLayout(false);
            actionGrid.ResumeLayout(false);
            statusPanel.ResumeLayout(false);
            statusGrid.ResumeLayout(false);
            ResumeLayout(false);
        }

        private System.Windows.Forms.TableLayoutPanel rootLayout;
        private System.Windows.Forms.Panel headerPanel;
        private System.Windows.Forms.TableLayoutPanel headerLayout;
        private System.Windows.Forms.TableLayoutPanel brandLayout;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblHeaderSubtitle;
        private RalmeTo.UI.StatusPill headerBadge;
        private System.Windows.Forms.Label txtLoggedInUser;
        private System.Windows.Forms.TableLayoutPanel bodyLayout;
        private System.Windows.Forms.Panel sidebarPanel;
        private System.Windows.Forms.TableLayoutPanel sidebarLayout;
        private System.Windows.Forms.Label lblNavigation;
        private RalmeTo.UI.ModernButton btnMultiplayer;
        private RalmeTo.UI.ModernButton button1;
        private RalmeTo.UI.ModernButton btnAssistantCenter;
        private RalmeTo.UI.ModernButton btnGpsService;
        private System.Windows.Forms.Label sidebarNote;
        private System.Windows.Forms.TableLayoutPanel contentLayout;
        private System.Windows.Forms.TableLayoutPanel overviewLayout;
        private System.Windows.Forms.Label lblHeroTitle;
        private RalmeTo.UI.StatusPill heroReadyPill;
        private System.Windows.Forms.Label lblActions;
        private System.Windows.Forms.TableLayoutPanel actionGrid;
        private RalmeTo.UI.ModernButton btnUpdate;
        private RalmeTo.UI.ModernButton btnDriverProfile;
        private RalmeTo.UI.ModernButton btnReadme;
        private RalmeTo.UI.ModernButton btnHlaseniHof;
        private System.Windows.Forms.Label lblSystems;
        private System.Windows.Forms.Panel statusPanel;
        private System.Windows.Forms.TableLayoutPanel statusGrid;
        private RalmeTo.UI.StatusPill lblOmsiStatus;
        private RalmeTo.UI.StatusPill lblServerStatus;
        private RalmeTo.UI.StatusPill lblRadioStatus;
        private RalmeTo.UI.StatusPill lblPerfLabStatus;
        private RalmeTo.UI.StatusPill lblPreferenceStatus;
        private RalmeTo.UI.StatusPill lblBalancerStatus;
        private RalmeTo.UI.StatusPill lblCitelnaPrahaStatus;
        private RalmeTo.UI.StatusPill lblReflectionStatus;
        private RalmeTo.UI.StatusPill lblMapStatus;
    }
}
