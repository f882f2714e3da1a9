using System.Windows.Forms;
using System.Threading;
using CsUtility_ns;
namespace Dordelix
{
    partial class DordelixInitTextName
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DordelixInitTextName));
            this.WiatLab = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // WiatLab
            // 
            this.WiatLab.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right;
            this.WiatLab.AutoSize = true;
            this.WiatLab.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.WiatLab.Location = new System.Drawing.Point(162, 131);
            this.WiatLab.Name = "WiatLab";
            this.WiatLab.Size = new System.Drawing.Size(262, 29);
            this.WiatLab.TabIndex = 0;
            this.WiatLab.Text = "正在初始化,请稍后......";
            this.WiatLab.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // DordelixInitTextName
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImage = global::Dordelix.Properties.Resources.MainUI_small;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(582, 253);
            this.Controls.Add(this.WiatLab);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DordelixInitTextName";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Dordelix 初始化";
            this.Closed += new System.EventHandler(this.DordelixInitTextName_Closed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DordelixInitTextName_FormClosing);
            this.Load += new System.EventHandler(this.DordelixInitTextName_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private bool m_isContinueThread = true;
        private Thread m_thread = null;
        private RTimer m_Timer = new RTimer();
        private bool m_isWaitLabAnimation = false;
        private float m_accumPerSomeSecond = 0;
        private int m_pointCount = 0;
        private static DordelixInitTextName sm_instance;
        private Label WiatLab;
    }
}
