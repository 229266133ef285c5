/*
 * Draws an image, or the part of it that RectProportion selects, onto the parallelogram that
 * LayeredObject computes from position, anchor, scale and angle. Opacity and Color become a colour
 * matrix that scales each channel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace MiniLaunch.Classes.Core.BaseLayeredForm
{
    public class LayeredImage : LayeredObject
    {
        private readonly Image _image;
        /// <summary>
        /// 透明度和颜色,为空时按原图绘制
        /// </summary>
        private ImageAttributes _imageAttributes;

        public LayeredImage(Image image)
        {
            _image = image;
            _size = image.Size;
        }

        protected override void OnDraw(Graphics graphics)
        {
            // An empty part, as of a progress bar at 0, draws nothing.
            if (_rectangle.Width <= 0 || _rectangle.Height <= 0)
            {
                return;
            }
            // The part's rectangle is transformed onto the destination points and only the part is
            // drawn: Mono's GDI+ ignores the source rectangle of the overload that takes the points.
            Rectangle part = Rectangle.Ceiling(_rectangle);
            GraphicsState state = graphics.Save();
            using (var matrix = new Matrix(part, _destinationPoints))
            {
                graphics.MultiplyTransform(matrix);
                graphics.DrawImage(_image, part, _rectangle.X, _rectangle.Y, _rectangle.Width, _rectangle.Height, GraphicsUnit.Pixel, _imageAttributes);
            }
            graphics.Restore(state);
        }

        protected override void OnRefreshOpacityAndColor()
        {
            ColorMatrix colorMatrix = new ColorMatrix();
            colorMatrix.Matrix00 = _color.R / 255f;
            colorMatrix.Matrix11 = _color.G / 255f;
            colorMatrix.Matrix22 = _color.B / 255f;
            colorMatrix.Matrix33 = _opacity / 255f;

            if (_imageAttributes == null)
            {
                _imageAttributes = new ImageAttributes();
            }
            _imageAttributes.SetColorMatrix(colorMatrix);
        }
    }
}
