namespace Dordelix
{
    partial class Dordelix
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Dordelix));
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.DordelixNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.ContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.DordelixSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.DordelixExit = new System.Windows.Forms.ToolStripMenuItem();
            this.MainTimer = new System.Windows.Forms.Timer(this.components);
            this.MaskPanel = new System.Windows.Forms.Panel();
            this.WaitLab = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.ContextMenu.SuspendLayout();
            this.MaskPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = false;
            this.webView21.BackgroundImage = global::Dordelix.Properties.Resources.MainUI_800_500;
            this.webView21.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            this.webView21.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.webView21.Location = new System.Drawing.Point(-10, -28);
            this.webView21.Margin = new System.Windows.Forms.Padding(0);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(1016, 663);
            this.webView21.TabIndex = 0;
            this.webView21.UseWaitCursor = true;
            this.webView21.ZoomFactor = 1D;
            // 
            // DordelixNotifyIcon
            // 
            this.DordelixNotifyIcon.ContextMenuStrip = this.ContextMenu;
            this.DordelixNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("DordelixNotifyIcon.Icon")));
            this.DordelixNotifyIcon.Text = "Dordelix";
            this.DordelixNotifyIcon.Visible = true;
            this.DordelixNotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.DordelixContext_Click);
            this.DordelixNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.DordelixContext_MouseDoubleClick);
            // 
            // ContextMenu
            // 
            this.ContextMenu.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.ContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DordelixSettings,
            this.DordelixExit});
            this.ContextMenu.Name = "ContextMenu";
            this.ContextMenu.Size = new System.Drawing.Size(111, 52);
            this.ContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenu_Opening);
            // 
            // DordelixSettings
            // 
            this.DordelixSettings.Name = "DordelixSettings";
            this.DordelixSettings.Size = new System.Drawing.Size(110, 24);
            this.DordelixSettings.Text = "设置";
            this.DordelixSettings.Click += new System.EventHandler(this.DordelixSettings_Click);
            // 
            // DordelixExit
            // 
            this.DordelixExit.Name = "DordelixExit";
            this.DordelixExit.Size = new System.Drawing.Size(110, 24);
            this.DordelixExit.Text = "退出";
            this.DordelixExit.Click += new System.EventHandler(this.DordelixExit_Click);
            // 
            // MainTimer
            // 
            this.MainTimer.Enabled = true;
            this.MainTimer.Interval = 50;
            this.MainTimer.Tick += new System.EventHandler(this.MainTimer_Tick);
            // 
            // MaskPanel
            // 
            this.MaskPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MaskPanel.BackgroundImage = global::Dordelix.Properties.Resources.MainUI_800_500;
            this.MaskPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.MaskPanel.Controls.Add(this.WaitLab);
            this.MaskPanel.Location = new System.Drawing.Point(-10, -6);
            this.MaskPanel.Name = "MaskPanel";
            this.MaskPanel.Size = new System.Drawing.Size(1000, 628);
            this.MaskPanel.TabIndex = 1;
            this.MaskPanel.UseWaitCursor = true;
            // 
            // WaitLab
            // 
            this.WaitLab.AutoSize = true;
            this.WaitLab.BackColor = System.Drawing.Color.Transparent;
            this.WaitLab.Font = new System.Drawing.Font("Microsoft YaHei", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.WaitLab.ForeColor = System.Drawing.SystemColors.ButtonFace;
            this.WaitLab.Location = new System.Drawing.Point(329, 288);
            this.WaitLab.Name = "WaitLab";
            this.WaitLab.Size = new System.Drawing.Size(300, 45);
            this.WaitLab.TabIndex = 0;
            this.WaitLab.Text = "正在初始化,請稍後";
            // 
            // Dordelix
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImage = global::Dordelix.Properties.Resources.MainUI_800_500;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(982, 613);
            this.Controls.Add(this.MaskPanel);
            this.Controls.Add(this.webView21);
            this.Font = new System.Drawing.Font("Microsoft YaHei", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "Dordelix";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Dordelix";
            this.Closed += new System.EventHandler(this.Dordelix_Closed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Dordelix_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Dordelix_FormClosed);
            this.Load += new System.EventHandler(this.Dordelix_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ContextMenu.ResumeLayout(false);
            this.MaskPanel.ResumeLayout(false);
            this.MaskPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private System.Windows.Forms.NotifyIcon DordelixNotifyIcon;
        private new System.Windows.Forms.ContextMenuStrip ContextMenu;
        private System.Windows.Forms.ToolStripMenuItem DordelixSettings;
        private System.Windows.Forms.ToolStripMenuItem DordelixExit;
        private System.Windows.Forms.Timer MainTimer;
        private System.Windows.Forms.Panel MaskPanel;
        private System.Windows.Forms.Label WaitLab;
    }
}
