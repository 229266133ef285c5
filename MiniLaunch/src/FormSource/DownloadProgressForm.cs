/*
 * Shows a borderless, screen-centered window that reports download progress. The constructor
 * builds a fixed set of layered images and one text item once. After that, callers drive the
 * display only through Progress, which crops the bar image, and ProgressInfo, which replaces the
 * caption. Closing the window passes the form to the callback given at construction.
 */
using MiniLaunch.Classes.Core.BaseLayeredForm;
using MiniLaunch.Classes.Core.BaseLayeredForm.Animations;
using MiniLaunch.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiniLaunch.Classes.FormSource
{
    public class DownloadProgressForm : BaseLayeredForm
    {
        /// <summary>
        /// Client area size in pixels. Most positions below are offsets from its center; for
        /// example, the ball sits at (212, 102), because 425/2 = 212 and 405/2 - 100 = 102.
        /// </summary>
        private const int FormWidth = 425;
        private const int FormHeight = 405;
        private const int BallOffsetY = -100;
        private const int BarOffsetY = 24;
        private const int TextOffsetY = 60;

        private float _progress;
        public float Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                if (_progressImage != null)
                {
                    // Keeps the full height of the bar image and shows only its left fraction.
                    // Because the bar is anchored at its left edge, 0.25 reveals the left quarter
                    // and 1 reveals the whole bar. The value is passed through unchanged, so
                    // callers supply a fraction from 0 to 1.
                    _progressImage.RectProportion = new RectangleF(0, 0, _progress, 1);
                }
            }
        }

        public string ProgressInfo
        {
            get
            {
                if (_infoText != null)
                {
                    return _infoText.Text;
                }
                return null;
            }
            set
            {
                if (_infoText != null)
                {
                    _infoText.Text = value;
                }
            }
        }

        private LayeredImage _progressImage;
        private LayeredText _infoText;
        private Action<Form> _closedAction;

        public DownloadProgressForm(Action<Form> closedAction)
        {
            _closedAction = closedAction;
            // InitializeComponent sets a 292x273 client size, so the fixed size must be applied
            // after it. With no border, Size then equals ClientSize, and the layout math below
            // uses 425x405.
            InitializeComponent();

            ClientSize = new Size(FormWidth, FormHeight);

            int formWidth = Size.Width;
            int formHeight = Size.Height;

            LayeredImage peopleImg = new LayeredImage(Resources.People);
            // Anchor (1, 0) pins the image's top-right corner to the form's top-right corner.
            peopleImg.AnchorPoint = new PointF(1, 0);
            peopleImg.Position = new Point(formWidth, 0);
            AddChild(peopleImg);

            LayeredImage ballImg = new LayeredImage(Resources.Ball);
            ballImg.AnchorPoint = new PointF(0.5f, 0.5f);
            ballImg.Position = new Point(formWidth / 2, formHeight / 2 + BallOffsetY);
            AddChild(ballImg);
            ballImg.Angle = 0.5f;
            ballImg.AddAnimation(new RotationAnimation(1));

            LayeredImage progressBkImg = new LayeredImage(Resources.Label);
            progressBkImg.AnchorPoint = new PointF(0.5f, 0.5f);
            progressBkImg.Position = new Point(formWidth / 2, formHeight / 2);
            AddChild(progressBkImg);

            _progressImage = new LayeredImage(Resources.Bar);
            _progressImage.AnchorPoint = new PointF(0, 0.5f);
            // Centers the bar horizontally using its full width, while the left anchor keeps its
            // left edge fixed as the visible fraction changes.
            _progressImage.Position = new Point((formWidth - _progressImage.Size.Width) / 2, formHeight / 2 + BarOffsetY);
            AddChild(_progressImage);

            _infoText = new LayeredText("", null, 16, Color.White, Color.Black, null);
            _infoText.AnchorPoint = new PointF(0.5f, 0.5f);
            _infoText.Position = new Point(formWidth / 2, formHeight / 2 + TextOffsetY);
            AddChild(_infoText);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // The callback is invoked without a null check, so a non-null action must be supplied
            // at construction.
            _closedAction(this);
        }

        //使得可以使用Graphics这种双缓冲绘画方式
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds the layered-window extended style to the creation parameters, which Windows
                // reads when the handle is created.
                cp.ExStyle |= 0x00080000;  // WS_EX_LAYERED
                return cp;
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadProgressForm));
            this.SuspendLayout();
            // 
            // DownloadProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "DownloadProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "街篮高手";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
