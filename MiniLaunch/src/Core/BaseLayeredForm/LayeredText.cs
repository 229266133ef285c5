/*
 * Draws a line of text filled in one colour and outlined in another. Its Size is the measured size
 * of the text, so Position and AnchorPoint place it like an image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MiniLaunch.Classes.Core.BaseLayeredForm
{
    public class LayeredText : LayeredObject
    {
        private string _text;
        private readonly FontFamily _fontFamily;
        private readonly float _fontSize;
        private readonly Color _textColor;
        private readonly Color _outlineColor;
        private readonly StringFormat _stringFormat;

        /// <summary>
        /// 空字体和空格式取默认值
        /// </summary>
        public LayeredText(string text, FontFamily fontFamily, float fontSize, Color textColor, Color outlineColor,
            StringFormat stringFormat)
        {
            _fontFamily = fontFamily ?? FontFamily.GenericSansSerif;
            _fontSize = fontSize;
            _textColor = textColor;
            _outlineColor = outlineColor;
            _stringFormat = stringFormat ?? StringFormat.GenericDefault;
            Text = text;
        }

        /// <summary>
        /// 文字,设置时重新测量大小
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                using (GraphicsPath path = CreatePath())
                {
                    RectangleF bounds = path.GetBounds();
                    Size = new Size((int)Math.Ceiling(bounds.Right), (int)Math.Ceiling(bounds.Bottom));
                }
            }
        }

        protected override void OnDraw(Graphics graphics)
        {
            // An empty text has no size and nothing to draw.
            if (Size.IsEmpty)
            {
                return;
            }

            using (GraphicsPath path = CreatePath())
            using (var matrix = new Matrix(new RectangleF(0, 0, Size.Width, Size.Height), _destinationPoints))
            using (var brush = new SolidBrush(_textColor))
            using (var pen = new Pen(_outlineColor))
            {
                path.Transform(matrix);
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
        }

        private GraphicsPath CreatePath()
        {
            GraphicsPath path = new GraphicsPath();
            path.AddString(_text, _fontFamily, (int)FontStyle.Regular, _fontSize, new PointF(0, 0), _stringFormat);
            return path;
        }
    }
}
