namespace SoldaTo.Installer.Offline
{
    partial class Main
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.Install = new System.Windows.Forms.Button();
            this.WelcomeLabel = new System.Windows.Forms.Label();
            this.Cancel = new System.Windows.Forms.Button();
            this.Exit = new System.Windows.Forms.Button();
            this.Continue = new System.Windows.Forms.Button();
            this.panelProgress = new System.Windows.Forms.Panel();
            this.progressLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.panelLicenseAgreement = new System.Windows.Forms.Panel();
            this.chkShowAdvancedOptions = new System.Windows.Forms.CheckBox();
            this.LicenseAgreementLabel = new System.Windows.Forms.Label();
            this.LicenseAgreementCheckBox = new System.Windows.Forms.CheckBox();
            this.LicenseAgreementTextBox = new System.Windows.Forms.TextBox();
            this.panelAdvanced = new System.Windows.Forms.Panel();
            this.AdvancedOptionsLabel = new System.Windows.Forms.Label();
            this.chkEnableDlp = new System.Windows.Forms.CheckBox();
            this.chkOpenOfficeFilesWithClient = new System.Windows.Forms.CheckBox();
            this.chkCreateShortcut = new System.Windows.Forms.CheckBox();
            this.panelMessage = new System.Windows.Forms.Panel();
            this.labelMessage = new System.Windows.Forms.Label();
            this.Logo = new System.Windows.Forms.PictureBox();
            this.btnReminder = new System.Windows.Forms.Button();
            this.lblWarning = new System.Windows.Forms.Label();
            this.panelProgress.SuspendLayout();
            this.panelLicenseAgreement.SuspendLayout();
            this.panelAdvanced.SuspendLayout();
            this.panelMessage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Logo)).BeginInit();
            this.SuspendLayout();
            // 
            // Install
            // 
            this.Install.Location = new System.Drawing.Point(395, 361);
            this.Install.Margin = new System.Windows.Forms.Padding(4);
            this.Install.Name = "Install";
            this.Install.Size = new System.Drawing.Size(100, 28);
            this.Install.TabIndex = 1;
            this.Install.Text = "Install";
            this.Install.UseVisualStyleBackColor = true;
            this.Install.Click += new System.EventHandler(this.Install_Click);
            // 
            // WelcomeLabel
            // 
            this.WelcomeLabel.AutoSize = true;
            this.WelcomeLabel.Location = new System.Drawing.Point(20, 33);
            this.WelcomeLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.WelcomeLabel.Name = "WelcomeLabel";
            this.WelcomeLabel.Size = new System.Drawing.Size(276, 16);
            this.WelcomeLabel.TabIndex = 0;
            this.WelcomeLabel.Text = "Welcome to the setup wizard for {0} {version}.";
            this.WelcomeLabel.Click += new System.EventHandler(this.WelcomeLabel_Click);
            // 
            // Cancel
            // 
            this.Cancel.Location = new System.Drawing.Point(503, 361);
            this.Cancel.Margin = new System.Windows.Forms.Padding(4);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(100, 28);
            this.Cancel.TabIndex = 2;
            this.Cancel.Text = "Cancel";
            this.Cancel.UseVisualStyleBackColor = true;
            this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
            // 
            // Exit
            // 
            this.Exit.Location = new System.Drawing.Point(503, 361);
            this.Exit.Margin = new System.Windows.Forms.Padding(4);
            this.Exit.Name = "Exit";
            this.Exit.Size = new System.Drawing.Size(100, 28);
            this.Exit.TabIndex = 7;
            this.Exit.Text = "Exit";
            this.Exit.UseVisualStyleBackColor = true;
            this.Exit.Click += new System.EventHandler(this.Exit_Click);
            // 
            // Continue
            // 
            this.Continue.Location = new System.Drawing.Point(395, 361);
            this.Continue.Margin = new System.Windows.Forms.Padding(4);
            this.Continue.Name = "Continue";
            this.Continue.Size = new System.Drawing.Size(100, 28);
            this.Continue.TabIndex = 8;
            this.Continue.Text = "Continue";
            this.Continue.UseVisualStyleBackColor = true;
            this.Continue.Enabled = false;
            this.Continue.Click += new System.EventHandler(this.Continue_Click);
            // 
            // panelProgress
            // 
            this.panelProgress.Controls.Add(this.progressLabel);
            this.panelProgress.Controls.Add(this.progressBar);
            this.panelProgress.Location = new System.Drawing.Point(23, 113);
            this.panelProgress.Name = "panelProgress";
            this.panelProgress.Size = new System.Drawing.Size(592, 260);
            this.panelProgress.TabIndex = 9;
            // 
            // progressLabel
            // 
            this.progressLabel.AutoSize = true;
            this.progressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.progressLabel.Location = new System.Drawing.Point(3, 95);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(96, 16);
            this.progressLabel.TabIndex = 1;
            this.progressLabel.Text = "progressLabel";
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.Color.Black;
            this.progressBar.Location = new System.Drawing.Point(3, 114);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(584, 23);
            this.progressBar.TabIndex = 0;
            // 
            // panelLicenseAgreement
            // 
            this.panelLicenseAgreement.Controls.Add(this.chkShowAdvancedOptions);
            this.panelLicenseAgreement.Controls.Add(this.LicenseAgreementLabel);
            this.panelLicenseAgreement.Controls.Add(this.LicenseAgreementCheckBox);
            this.panelLicenseAgreement.Controls.Add(this.LicenseAgreementTextBox);
            this.panelLicenseAgreement.Location = new System.Drawing.Point(23, 77);
            this.panelLicenseAgreement.Margin = new System.Windows.Forms.Padding(4);
            this.panelLicenseAgreement.Name = "panelLicenseAgreement";
            this.panelLicenseAgreement.Size = new System.Drawing.Size(592, 260);
            this.panelLicenseAgreement.TabIndex = 10;
            // 
            // chkShowAdvancedOptions
            // 
            this.chkShowAdvancedOptions.AutoSize = true;
            this.chkShowAdvancedOptions.Location = new System.Drawing.Point(300, 229);
            this.chkShowAdvancedOptions.Margin = new System.Windows.Forms.Padding(4);
            this.chkShowAdvancedOptions.Name = "chkShowAdvancedOptions";
            this.chkShowAdvancedOptions.Size = new System.Drawing.Size(204, 20);
            this.chkShowAdvancedOptions.TabIndex = 3;
            this.chkShowAdvancedOptions.Text = "Advanced Installation Options";
            this.chkShowAdvancedOptions.UseVisualStyleBackColor = true;
            this.chkShowAdvancedOptions.CheckedChanged += new System.EventHandler(this.AdvancedOptionsCheckBox_CheckedChanged_1);
            // 
            // LicenseAgreementLabel
            // 
            this.LicenseAgreementLabel.AutoSize = true;
            this.LicenseAgreementLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenseAgreementLabel.Location = new System.Drawing.Point(4, 0);
            this.LicenseAgreementLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.LicenseAgreementLabel.Name = "LicenseAgreementLabel";
            this.LicenseAgreementLabel.Size = new System.Drawing.Size(141, 16);
            this.LicenseAgreementLabel.TabIndex = 0;
            this.LicenseAgreementLabel.Text = "License Agreement";
            // 
            // LicenseAgreementCheckBox
            // 
            this.LicenseAgreementCheckBox.AutoSize = true;
            this.LicenseAgreementCheckBox.Location = new System.Drawing.Point(8, 229);
            this.LicenseAgreementCheckBox.Margin = new System.Windows.Forms.Padding(4);
            this.LicenseAgreementCheckBox.Name = "LicenseAgreementCheckBox";
            this.LicenseAgreementCheckBox.Size = new System.Drawing.Size(279, 20);
            this.LicenseAgreementCheckBox.TabIndex = 2;
            this.LicenseAgreementCheckBox.Text = "I accept the terms in the license agreement";
            this.LicenseAgreementCheckBox.UseVisualStyleBackColor = true;
            this.LicenseAgreementCheckBox.CheckedChanged += new System.EventHandler(this.LicenseAgreementCheckBox_CheckedChanged_1);
            // 
            // LicenseAgreementTextBox
            // 
            this.LicenseAgreementTextBox.Location = new System.Drawing.Point(8, 20);
            this.LicenseAgreementTextBox.Margin = new System.Windows.Forms.Padding(4);
            this.LicenseAgreementTextBox.Multiline = true;
            this.LicenseAgreementTextBox.Name = "LicenseAgreementTextBox";
            this.LicenseAgreementTextBox.Size = new System.Drawing.Size(579, 201);
            this.LicenseAgreementTextBox.TabIndex = 1;
            // 
            // panelAdvanced
            // 
            this.panelAdvanced.Controls.Add(this.AdvancedOptionsLabel);
            this.panelAdvanced.Controls.Add(this.chkEnableDlp);
            this.panelAdvanced.Controls.Add(this.chkOpenOfficeFilesWithClient);
            this.panelAdvanced.Controls.Add(this.chkCreateShortcut);
            this.panelAdvanced.Location = new System.Drawing.Point(23, 97);
            this.panelAdvanced.Margin = new System.Windows.Forms.Padding(4);
            this.panelAdvanced.Name = "panelAdvanced";
            this.panelAdvanced.Size = new System.Drawing.Size(592, 260);
            this.panelAdvanced.TabIndex = 11;
            // 
            // AdvancedOptionsLabel
            // 
            this.AdvancedOptionsLabel.AutoSize = true;
            this.AdvancedOptionsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AdvancedOptionsLabel.Location = new System.Drawing.Point(4, 0);
            this.AdvancedOptionsLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AdvancedOptionsLabel.Name = "AdvancedOptionsLabel";
            this.AdvancedOptionsLabel.Size = new System.Drawing.Size(214, 16);
            this.AdvancedOptionsLabel.TabIndex = 0;
            this.AdvancedOptionsLabel.Text = "Advanced Installation Options";
            // 
            // chkEnableDlp
            // 
            this.chkEnableDlp.AutoSize = true;
            this.chkEnableDlp.Location = new System.Drawing.Point(70, 50);
            this.chkEnableDlp.Margin = new System.Windows.Forms.Padding(4);
            this.chkEnableDlp.Name = "chkEnableDlp";
            this.chkEnableDlp.Size = new System.Drawing.Size(222, 20);
            this.chkEnableDlp.TabIndex = 1;
            this.chkEnableDlp.Text = "Install Secure Files Viewer Driver";
            this.chkEnableDlp.UseVisualStyleBackColor = true;
            this.chkEnableDlp.CheckedChanged += new System.EventHandler(this.chkEnableDlp_CheckedChanged);
            // 
            // chkOpenOfficeFilesWithClient
            // 
            this.chkOpenOfficeFilesWithClient.AutoSize = true;
            this.chkOpenOfficeFilesWithClient.Location = new System.Drawing.Point(70, 80);
            this.chkOpenOfficeFilesWithClient.Margin = new System.Windows.Forms.Padding(4);
            this.chkOpenOfficeFilesWithClient.Name = "chkOpenOfficeFilesWithClient";
            this.chkOpenOfficeFilesWithClient.Size = new System.Drawing.Size(355, 20);
            this.chkOpenOfficeFilesWithClient.TabIndex = 2;
            this.chkOpenOfficeFilesWithClient.Text = "Optionally open Office Files in Office Online (not typical)";
            this.chkOpenOfficeFilesWithClient.UseVisualStyleBackColor = true;
            this.chkOpenOfficeFilesWithClient.CheckedChanged += new System.EventHandler(this.chkOpenOfficeFilesWithClient_CheckedChanged);
            // 
            // chkCreateShortcut
            // 
            this.chkCreateShortcut.AutoSize = true;
            this.chkCreateShortcut.Location = new System.Drawing.Point(70, 110);
            this.chkCreateShortcut.Margin = new System.Windows.Forms.Padding(4);
            this.chkCreateShortcut.Name = "chkCreateShortcut";
            this.chkCreateShortcut.TabIndex = 3;
            this.chkCreateShortcut.Text = "Include a shortcut to SoldaTo on the desktop";
            this.chkCreateShortcut.UseVisualStyleBackColor = true;
            this.chkCreateShortcut.CheckedChanged += new System.EventHandler(this.chkCreateShortcut_CheckedChanged);
            // 
            // panelMessage
            // 
            this.panelMessage.Controls.Add(this.lblWarning);
            this.panelMessage.Controls.Add(this.labelMessage);
            this.panelMessage.Location = new System.Drawing.Point(29, 60);
            this.panelMessage.Name = "panelMessage";
            this.panelMessage.Size = new System.Drawing.Size(592, 263);
            this.panelMessage.TabIndex = 12;
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Location = new System.Drawing.Point(3, 17);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(65, 16);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "Message";
            // 
            // Logo
            // 
            this.Logo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.Logo.Location = new System.Drawing.Point(532, 12);
            this.Logo.Name = "Logo";
            this.Logo.Size = new System.Drawing.Size(76, 76);
            this.Logo.TabIndex = 6;
            this.Logo.TabStop = false;
            // 
            // btnReminder
            // 
            this.btnReminder.Location = new System.Drawing.Point(503, 361);
            this.btnReminder.Margin = new System.Windows.Forms.Padding(4);
            this.btnReminder.Name = "btnReminder";
            this.btnReminder.Size = new System.Drawing.Size(100, 28);
            this.btnReminder.TabIndex = 13;
            this.btnReminder.Text = "Next";
            this.btnReminder.UseVisualStyleBackColor = true;
            this.btnReminder.Visible = false;
            this.btnReminder.Click += new System.EventHandler(this.btnReminder_Click_1);
            // 
            // lblWarning
            // 
            this.lblWarning.AutoSize = true;
            this.lblWarning.Location = new System.Drawing.Point(3, 97);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(58, 16);
            this.lblWarning.TabIndex = 1;
            this.lblWarning.Text = "Warning";
            this.lblWarning.Visible = false;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(625, 404);
            this.Controls.Add(this.panelMessage);
            this.Controls.Add(this.panelProgress);
            this.Controls.Add(this.btnReminder);
            this.Controls.Add(this.panelLicenseAgreement);
            this.Controls.Add(this.panelAdvanced);
            this.Controls.Add(this.Continue);
            this.Controls.Add(this.Logo);
            this.Controls.Add(this.WelcomeLabel);
            this.Controls.Add(this.Install);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.Exit);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Text = "SoldaTo";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.panelProgress.ResumeLayout(false);
            this.panelProgress.PerformLayout();
            this.panelLicenseAgreement.ResumeLayout(false);
            this.panelLicenseAgreement.PerformLayout();
            this.panelAdvanced.ResumeLayout(false);
            this.panelAdvanced.PerformLayout();
            this.panelMessage.ResumeLayout(false);
            this.panelMessage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Logo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button Install;
        private System.Windows.Forms.Label WelcomeLabel;
        private System.Windows.Forms.PictureBox Logo;
        private System.Windows.Forms.Button Cancel;
        private System.Windows.Forms.Button Exit;
        private System.Windows.Forms.Button Continue;
        private System.Windows.Forms.Panel panelProgress;
        private System.Windows.Forms.Label progressLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Panel panelLicenseAgreement;
        private System.Windows.Forms.Label LicenseAgreementLabel;
        private System.Windows.Forms.CheckBox LicenseAgreementCheckBox;
        private System.Windows.Forms.CheckBox chkShowAdvancedOptions;
        private System.Windows.Forms.TextBox LicenseAgreementTextBox;
        private System.Windows.Forms.Panel panelMessage;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.Panel panelAdvanced;
        private System.Windows.Forms.Label AdvancedOptionsLabel;
        private System.Windows.Forms.CheckBox chkEnableDlp;
        private System.Windows.Forms.CheckBox chkOpenOfficeFilesWithClient;
        private System.Windows.Forms.CheckBox chkCreateShortcut;
        private System.Windows.Forms.Button btnReminder;
        private System.Windows.Forms.Label lblWarning;
    }
}
