namespace MileRel
{
    partial class MileRel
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnInstall = new System.Windows.Forms.Button();
            this.pbInstallationProgress = new System.Windows.Forms.ProgressBar();
            this.lblLog = new System.Windows.Forms.Label();
            this.btnUninstall = new System.Windows.Forms.Button();
            this.timerUpdateGui = new System.Windows.Forms.Timer(this.components);
            this.rtbEula = new System.Windows.Forms.RichTextBox();
            this.lblTop = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnInstall.Location = new System.Drawing.Point(322, 398);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(150, 23);
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // pbInstallationProgress
            // 
            this.pbInstallationProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pbInstallationProgress.Location = new System.Drawing.Point(12, 427);
            this.pbInstallationProgress.Name = "pbInstallationProgress";
            this.pbInstallationProgress.Size = new System.Drawing.Size(460, 23);
            this.pbInstallationProgress.TabIndex = 1;
            // 
            // lblLog
            // 
            this.lblLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblLog.Location = new System.Drawing.Point(12, 22);
            this.lblLog.Name = "lblLog";
            this.lblLog.Size = new System.Drawing.Size(460, 373);
            this.lblLog.TabIndex = 2;
            // 
            // btnUninstall
            // 
            this.btnUninstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnUninstall.Location = new System.Drawing.Point(12, 398);
            this.btnUninstall.Name = "btnUninstall";
            this.btnUninstall.Size = new System.Drawing.Size(150, 23);
            this.btnUninstall.TabIndex = 3;
            this.btnUninstall.Text = "Uninstall";
            this.btnUninstall.UseVisualStyleBackColor = true;
            this.btnUninstall.Click += new System.EventHandler(this.btnUninstall_Click);
            // 
            // timerUpdateGui
            // 
            this.timerUpdateGui.Enabled = true;
            this.timerUpdateGui.Interval = 1000;
            this.timerUpdateGui.Tick += new System.EventHandler(this.timerUpdateGui_Tick);
            // 
            // rtbEula
            // 
            this.rtbEula.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbEula.Location = new System.Drawing.Point(12, 48);
            this.rtbEula.Name = "rtbEula";
            this.rtbEula.Size = new System.Drawing.Size(460, 344);
            this.rtbEula.TabIndex = 4;
            this.rtbEula.Text = "";
            // 
            // lblTop
            // 
            this.lblTop.AutoSize = true;
            this.lblTop.Location = new System.Drawing.Point(12, 22);
            this.lblTop.Name = "lblTop";
            this.lblTop.Size = new System.Drawing.Size(36, 13);
            this.lblTop.TabIndex = 5;
            this.lblTop.Text = "lblTop";
            // 
            // MileRel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 462);
            this.Controls.Add(this.lblTop);
            this.Controls.Add(this.rtbEula);
            this.Controls.Add(this.btnUninstall);
            this.Controls.Add(this.lblLog);
            this.Controls.Add(this.pbInstallationProgress);
            this.Controls.Add(this.btnInstall);
            this.MinimumSize = new System.Drawing.Size(500, 500);
            this.Name = "MileRel";
            this.Text = "MileRel";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        
        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.ProgressBar pbInstallationProgress;
        private System.Windows.Forms.Label lblLog;
        private System.Windows.Forms.Button btnUninstall;
        private System.Windows.Forms.Timer timerUpdateGui;
        private System.Windows.Forms.RichTextBox rtbEula;
        private System.Windows.Forms.Label lblTop;
    }
}
