/*
 * Keeps a list of drawn elements, paints them all onto one bitmap on every timer tick, and hands
 * that bitmap to the Win32 UpdateLayeredWindow call, so the window's look comes only from those
 * elements and their per-pixel alpha. Elements are painted in list order, and mouse events test
 * them in reverse order, so the element painted last, and therefore on top, is asked first. A
 * pressed element captures later moves and the release. When nothing is pressed, hover is tracked
 * in a single focus field. Closing the form stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MiniLaunch.Classes.Core.BaseLayeredForm
{
	/// <summary>
	/// This is a general layered windows form
	/// </summary>
	public class BaseLayeredForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Index 0 is painted first, at the bottom, and the last element added is on top and wins
        /// hit-tests.
        /// </summary>
        private readonly List<LayeredObject> _layeredObjects = new List<LayeredObject>();
        /// <summary>
        /// Constant alpha for the whole window, applied on top of per-pixel alpha; 255 leaves the
        /// bitmap's own alpha as it is.
        /// </summary>
        private byte _opacity = 255;

        private System.Windows.Forms.Timer _timer;

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Set from a press an element accepted until the next MouseUp; while set, that element
        /// receives every move.
        /// </summary>
        private LayeredObject _onMouseDownObject;
        /// <summary>
        /// The hovered element, which must get OnMouseLeave before another element replaces it.
        /// </summary>
        private LayeredObject _onMouseFocusObject;

		public BaseLayeredForm()
		{
			MouseDown += BaseLayeredForm_MouseDown;
			MouseMove += BaseLayeredForm_MouseMove;
			MouseUp += BaseLayeredForm_MouseUp;

            _timer = new System.Windows.Forms.Timer();
            _timer.Tick += OnTimer;
            // 17 ms gives about 1000 / 17 ≈ 58.8 repaints per second.
            this._timer.Interval = 17;
            _timer.Enabled = true;
		}

        /// <summary>
        /// There is no null or duplicate check; the element takes part from the next tick or mouse
        /// event.
        /// </summary>
        public void AddChild(LayeredObject layeredObject)
        {
            _layeredObjects.Add(layeredObject);
        }

        /// <summary>
        /// WS_EX_LAYERED makes the window layered, which UpdateLayeredWindow needs to paint it.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00080000;  // WS_EX_LAYERED
                return cp;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            StopDrawing();
            base.OnClosed(e);
        }

        private void StopDrawing()
        {
            if (_timer != null) {
                this._timer.Stop();
                this._timer.Dispose();
            }
        }

        private void OnTimer(object sender, EventArgs e)
        {
            DrawLayeredObjects();
        }

	    /// <summary>
	    /// A fresh bitmap the size of the form is built on every call, so any pixel not drawn this
	    /// frame stays transparent.
	    /// </summary>
	    protected void DrawLayeredObjects()
	    {
	        IntPtr screenDC = Win32.GetDC(IntPtr.Zero);
	        IntPtr memDC = Win32.CreateCompatibleDC(screenDC);
	        IntPtr hBitmap = IntPtr.Zero;
	        IntPtr hOldBitmap = IntPtr.Zero;

	        try
	        {
	            using (var bitmap = new Bitmap(Size.Width, Size.Height))
	            {
	                using (Graphics g = Graphics.FromImage(bitmap))
	                {
	                    foreach (LayeredObject layeredObject in _layeredObjects)
	                    {
	                        layeredObject.DrawInForm(g);
	                    }
	                }

                    // Fully transparent black is passed as the background colour for the GDI
                    // bitmap.
                    hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                    hOldBitmap = Win32.SelectObject(memDC, hBitmap);

                    var gdiSize = new Win32.Size(Size.Width, Size.Height);
                    var gdiPointSource = new Win32.Point(0, 0); 
                    // The window position is sent with every update, so changes to Left and Top
                    // take effect on the next tick.
                    var gdiPointWindow = new Win32.Point(Left, Top);
                    var blend = new Win32.BLENDFUNCTION
                    {
                        BlendOp = Win32.AC_SRC_OVER,
                        BlendFlags = 0,
                        SourceConstantAlpha = _opacity,
                        AlphaFormat = Win32.AC_SRC_ALPHA 
                    };

                    Win32.UpdateLayeredWindow(Handle, screenDC, ref gdiPointWindow, ref gdiSize,
                        memDC, ref gdiPointSource, 0, ref blend, Win32.ULW_ALPHA);
	            }
	        }
	        finally
	        {
	            // The original bitmap goes back into the memory DC before the new one is deleted,
	            // because GDI does not free a bitmap while it is still selected into a DC.
	            if (hOldBitmap != IntPtr.Zero)
	            {
	                Win32.SelectObject(memDC, hOldBitmap);
	                hOldBitmap = IntPtr.Zero;
	            }
	            if (hBitmap != IntPtr.Zero)
	            {
	                Win32.DeleteObject(hBitmap);
	                hBitmap = IntPtr.Zero;
	            }
	            
	            // Both DCs are released on every call, even when drawing throws, so the repeating
	            // loop does not pile up handles.
	            Win32.ReleaseDC(IntPtr.Zero, screenDC);
	            Win32.DeleteDC(memDC);
	        }
	    }

        private void BaseLayeredForm_MouseDown(object sender, MouseEventArgs e)
        {
            // The loop runs from the top element down. The first element under the pointer whose
            // OnMouseDown returns true captures the press, and no element below it is asked.
            for (int i = _layeredObjects.Count - 1; i >= 0; i--)
            {
                LayeredObject obj = _layeredObjects[i];
                if (obj.IsInRect(e.Location) && obj.OnMouseDown(e))
                {
                    _onMouseDownObject = obj;
                    break;
                }
            }

            // A press that no element accepted is treated as hover. An accepted press clears
            // hover, so only the captured element sees the drag.
            if (_onMouseDownObject == null)
            {
                RefreshMouseFocusObject(e);
            }
            else 
            {
                ClearMouseFocusObject(e);
            }
        }

        private void BaseLayeredForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (_onMouseDownObject != null)
            {
                _onMouseDownObject.OnMouseMove(e);
            }
            else
            {
                RefreshMouseFocusObject(e);
            }
        }

        private void BaseLayeredForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (_onMouseDownObject != null)
            {
                _onMouseDownObject.OnMouseUp(e);
                // Clearing this sends the next move back to hover tracking, which the refresh
                // below starts at once.
                _onMouseDownObject = null;
            }

            RefreshMouseFocusObject(e);
        }

        private void RefreshMouseFocusObject(MouseEventArgs e)
        {
            // The old focus is dropped first, so a leave still fires when no element is under the
            // pointer now.
            if (_onMouseFocusObject != null &&
                !_onMouseFocusObject.IsInRect(e.Location))
            {
                _onMouseFocusObject.OnMouseLeave(e);
                _onMouseFocusObject = null;
            }

            for (int i = _layeredObjects.Count - 1; i >= 0; i--)
            {
                LayeredObject obj = _layeredObjects[i];
                if (obj.IsInRect(e.Location))
                {
                    // Example: focus is on element 0, and element 2 overlaps it at the pointer and
                    // is found first. Element 0 gets OnMouseLeave, then element 2 gets
                    // OnMouseEnter. If the same element is found again, nothing fires.
                    if (_onMouseFocusObject != null && _onMouseFocusObject != obj)
                    {
                        _onMouseFocusObject.OnMouseLeave(e);
                        _onMouseFocusObject = null;   
                    }
                    if (_onMouseFocusObject == null)
                    {
                        obj.OnMouseEnter(e);
                    }
                    _onMouseFocusObject = obj;
                    return;
                }
            }
        }

        private void ClearMouseFocusObject(MouseEventArgs e)
        {
            if (_onMouseFocusObject != null)
            {
                _onMouseFocusObject.OnMouseLeave(e);
                _onMouseFocusObject = null;
            }
        }

        /// <summary>
        /// The timer is stopped and disposed here too, for a form that is disposed without being
        /// closed.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				StopDrawing();
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			AutoScaleMode = AutoScaleMode.Font;
			Text = "BaseLayeredForm";
		}
		#endregion
	}
}
