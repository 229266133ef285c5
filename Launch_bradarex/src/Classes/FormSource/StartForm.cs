/*
 * The launcher's message window, which the user never sees. Its title is fixed, since a second
 * launcher looks for this window by that title to hand over to the first. Loading it starts the
 * launch, and its closing ends the launcher.
 */
using System;
using System.Windows.Forms;

using MiniLaunch.Classes.FormSource;

using Launch_bradarex.Classes.GameLaunch;

namespace Launch_bradarex.Classes.FormSource
{
    public class StartForm : WndProcForm
    {
        public StartForm()
        {
            InitializeComponent();
        }

        private void StartForm_Load(object sender, EventArgs e)
        {
            GameLaunchManager.Instance.StartLaunch(this);
        }

        private void StartForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            GameLaunchManager.Instance.OnStartFormClosed(this);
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
            this.SuspendLayout();
            // 
            // StartForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1, 1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(-32000, -32000);
            this.Name = "StartForm";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Launch_bradarex StartForm";
            this.Load += new System.EventHandler(this.StartForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.StartForm_FormClosed);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        #endregion
    }
}
