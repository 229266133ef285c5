/*
 * A window whose web browser fills it and opens the given address, as for the payment page.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiniLaunch.Classes.FormSource
{
    public class CommonBrowserForm : Form
    {
        private WebBrowser _webBrowser;

        /// <summary>
        /// 内置浏览器窗口
        /// </summary>
        /// <param name="url">打开的地址</param>
        /// <param name="size">客户区大小,为空时用默认大小</param>
        /// <param name="bShowInTaskbar">是否显示在任务栏</param>
        public CommonBrowserForm(string url, Size? size, bool bShowInTaskbar)
        {
            InitializeComponent();

            if (size.HasValue)
            {
                ClientSize = size.Value;
            }
            ShowInTaskbar = bShowInTaskbar;
            _webBrowser.Navigate(url);
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._webBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // _webBrowser
            // 
            this._webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this._webBrowser.Name = "_webBrowser";
            // 
            // CommonBrowserForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this._webBrowser);
            this.Name = "CommonBrowserForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CommonBrowserForm";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
