/*
 * Draws a borderless layered background window with an image and a close button, and drags two
 * other forms along with it. The constructor adds the layered children and draws them. The mouse
 * handlers move this window and the owner form by the same offset, then repaint both forms.
 * Closing this window also closes the owner form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using MiniLaunch.Classes.Core.BaseLayeredForm;

namespace Launch_bradarex.Classes.FormSource
{
    public class BackgroundForm : BaseLayeredForm
    {
        private Form _ownerForm;
        private Form _contentForm;

        private bool _bMouseDown;
        private Point _lastPoint;

        public BackgroundForm(Form ownerForm, Form contentForm)
        {
            InitializeComponent();

            this._ownerForm = ownerForm;
            this._contentForm = contentForm;

            this.ShowInTaskbar = false;

            LayeredImage background = new LayeredImage(Properties.Resources.Bg);
            AddChild(background);

            // The close button closes this window, and OnClosing then closes the owner as well.
            LayeredButton close = new LayeredButton(Properties.Resources.Close, (obj) =>
            {
                Close();
            });
            // Pixel offset near the top-right corner of the 980 by 650 client area.
            close.Position = new Point(900, 80);
            AddChild(close);

            DrawLayeredObjects();
        }

        private void BackgroundForm_Activated(object sender, EventArgs e)
        {

        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            _ownerForm.Close();
        }

        private void BackgroundForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Records the grab point in client coordinates; only the left button starts a
                // drag.
                _bMouseDown = true;
                _lastPoint = e.Location;
            }
        }

        private void BackgroundForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (_bMouseDown)
            {
                // Offset of the cursor from the grab point; for example, a grab at (10,10) and a
                // move to (15,12) give (5,2).
                Size size = new Size(e.Location.X - _lastPoint.X, e.Location.Y - _lastPoint.Y);
                // This is the old grab point again, so after the window shifts by (5,2) the cursor
                // is back at (10,10) relative to it.
                _lastPoint = e.Location - size;

                Location = Location + size;

                _ownerForm.Location += size;
                _ownerForm.Refresh();
                _contentForm.Refresh();
            }
        }

        private void BackgroundForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _bMouseDown = false;
            }
        }


        /// <summary>
        /// 添加任务状态栏标志
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_TOOLWINDOW keeps the window off the taskbar and the Alt+Tab list, and
                // WS_EX_LAYERED makes it a layered window.
                const int WS_EX_LAYERED = 0x00080000;
                const int WS_EX_TOOLWINDOW = 0x00000080;


                var cp = base.CreateParams;
                cp.ExStyle = (cp.ExStyle | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
                return cp;
            }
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
            // BackgroundForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(980, 650);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "BackgroundForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BackgroundForm";
            this.Activated += new System.EventHandler(this.BackgroundForm_Activated);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.BackgroundForm_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.BackgroundForm_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.BackgroundForm_MouseUp);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        #endregion
    }
}
