/*
 * The login window: a borderless page of the login site in a web browser, framed by a background
 * window that it stays above. The page reports a finished login by calling
 * window.external.LoginFinish(args). Closing this window closes the background with it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Launch_bradarex.Classes.Common;
using Launch_bradarex.Classes.GameLaunch;

namespace Launch_bradarex.Classes.FormSource
{
    [ComVisible(true)]
    public class ContentForm : Form
    {
        private BackgroundForm _backgroundForm;

        public ContentForm()
        {
            InitializeComponent();

            this._webBrowser.ObjectForScripting = this;
            this._webBrowser.Navigate(Config.LoginUrl);
        }

        /// <summary>
        /// 登录页面通过 window.external.LoginFinish(args) 通知登录完成
        /// </summary>
        /// <param name="args"></param>
        public void LoginFinish(string args)
        {
            GameLaunchManager.Instance.LoginFinish(args);
        }

        private void ContentForm_Load(object sender, EventArgs e)
        {
            _backgroundForm = new BackgroundForm(this, this);
            _backgroundForm.Show();
            this.Owner = _backgroundForm;
        }

        private void ContentForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            GameLaunchManager.Instance.OnContentFormClosed(this);
            // The background closes only after this form is gone, so that its OnClosing, which
            // closes this form in turn, finds nothing left to close.
            _backgroundForm.BeginInvoke(new Action(_backgroundForm.Close));
        }

        #region Generated Code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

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
            // ContentForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(800, 500);
            this.Controls.Add(this._webBrowser);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ContentForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "街篮高手";
            this.Load += new System.EventHandler(this.ContentForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ContentForm_FormClosed);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.WebBrowser _webBrowser;
        private System.ComponentModel.IContainer components;
        #endregion
    }
}
