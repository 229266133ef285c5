/*
 * An image that takes the mouse press and calls its action when the press is released over it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiniLaunch.Classes.Core.BaseLayeredForm
{
    public class LayeredButton : LayeredImage
    {
        private readonly Action<LayeredButton> _clickAction;

        public LayeredButton(Image image, Action<LayeredButton> clickAction) : base(image)
        {
            _clickAction = clickAction;
        }

        public override bool OnMouseDown(MouseEventArgs e)
        {
            return true;
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            if (IsInRect(e.Location) && _clickAction != null)
            {
                _clickAction(this);
            }
        }
    }
}
