/*
 * Base for an item drawn onto a form's Graphics, holding position, size, anchor, scale, rotation,
 * opacity, tint and a source sub-rectangle. Each DrawInForm call first runs the animation list. It
 * then rebuilds opacity and colour, and the destination points, only when a setter has marked them
 * dirty since the last draw, and finally calls the subclass's OnDraw. Changes an animation makes,
 * such as to Angle, therefore show in the same draw. Subclasses read _rectangle and
 * _destinationPoints in OnDraw and may override the mouse hooks.
 */
using MiniLaunch.Classes.Core.BaseLayeredForm.Animations;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiniLaunch.Classes.Core.BaseLayeredForm
{
    public abstract class LayeredObject
    {
        protected Size _size;
        protected float _angle;
        /// <summary>
        /// 是否已更改透明度
        /// </summary>
        private bool _bNeedRefreshOpacity = false;
        /// <summary>
        /// 绘制目标矩形
        /// </summary>
        protected RectangleF _rectangle;
        /// <summary>
        /// 计算旋转矩阵用到的点
        /// </summary>
        protected PointF[] _destinationPoints;
        /// <summary>
        /// 动画队列
        /// </summary>
        private readonly List<BaseAnimation> _animations = new List<BaseAnimation>();

        /// <summary>
        /// 添加动画
        /// </summary>
        /// <param name="animation"></param>
        public void AddAnimation(BaseAnimation animation)
        {
            // Sets the target so RunOnce has an object to change; an animation added to two
            // objects ends up pointing at the last one.
            animation.AnimationTarget = this;
            _animations.Add(animation);
        }

        /// <summary>
        /// 执行下动画队列
        /// </summary>
        protected void RunAnimation()
        {
            foreach (BaseAnimation animation in _animations)
            {
                animation.RunOnce();
            }
        }

        protected abstract void OnDraw(Graphics graphics);

        /// <summary>
        /// 窗口位置
        /// </summary>
        protected Point _position = new Point(0, 0);
        /// <summary>
        /// 锚点比例
        /// </summary>
        protected PointF _anchorPoint = new PointF(0f, 0f);
        /// <summary>
        /// 缩放比例
        /// </summary>
        protected PointF _scale = new PointF(1f, 1f);
        /// <summary>
        /// 不透明度
        /// </summary>
        protected byte _opacity = 0xff;
        /// <summary>
        /// 颜色左乘纯色
        /// </summary>
        protected Color _color = Color.White;
        /// <summary>
        /// 绘制目标矩形在原始矩形中的比例
        /// </summary>
        protected RectangleF _rectProportion = new RectangleF(0, 0, 1, 1);

        /// <summary>
        /// Starts true so the first draw computes the points.
        /// </summary>
        private bool _bNeedRefreshDestinationPoints = true;

        /// <summary>
        /// 窗口位置
        /// </summary>
        public virtual Point Position
        {
            get { return _position; }
            set
            {
                _position = value;
                _bNeedRefreshDestinationPoints = true;
            }
        }
        /// <summary>
        /// 窗口大小
        /// </summary>
        public virtual Size Size
        {
            get { return _size; }
            set
            {
                _size = value;
                _bNeedRefreshDestinationPoints = true;
            }
        }
        /// <summary>
        /// 锚点,翻转,动画等效果均由此而发
        /// </summary>
        public virtual PointF AnchorPoint
        {
            get { return _anchorPoint; }
            set
            {
                _anchorPoint = value;
                _bNeedRefreshDestinationPoints = true;
            }
        }
        /// <summary>
        /// 缩放比例
        /// </summary>
        public virtual PointF Scale
        {
            get { return _scale; }
            set
            {
                _scale = value;
                _bNeedRefreshDestinationPoints = true;
            }
        }
        /// <summary>
        /// 透明度
        /// </summary>
        public virtual byte Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value;
                _bNeedRefreshOpacity = true;
            }
        }
        /// <summary>
        /// 颜色
        /// </summary>
        public virtual Color Color
        {
            get { return _color; }
            set
            {
                _color = value;
                _bNeedRefreshOpacity = true;
            }
        }
        /// <summary>
        /// 角度
        /// </summary>
        public float Angle
        {
            get
            { return _angle; }
            set
            {
                _angle = value;
                // Values above 360 are brought down by repeated subtraction, so 725 becomes 5,
                // while 360 and negative values stay as they are.
                while (_angle > 360)
                {
                    _angle -= 360;
                }
                _bNeedRefreshDestinationPoints = true;
            }
        }
        /// <summary>
        /// 绘制目标矩形在原始矩形中的比例
        /// </summary>
        public virtual RectangleF RectProportion
        {
            get => _rectProportion;
            set
            {
                _rectProportion = value;
                _bNeedRefreshDestinationPoints = true;
            }
        }

        /// <summary>
        /// 获取当前矩形
        /// </summary>
        public Rectangle Rect
        {
            // An axis-aligned box from Position, Size and anchor only, ignoring scale and angle,
            // and used by IsInRect for hit tests. Example: Position (100, 50), Size 40 by 20 and
            // anchor (0.5, 0.5) give x 80, y 40.
            get
            {
                //绘制目标矩形
                Size size = Size;
                int x = (int)(Position.X - size.Width * _anchorPoint.X);
                int y = (int)(Position.Y - size.Height * _anchorPoint.Y);
                return new Rectangle(x, y, size.Width, size.Height);
            }
        }

        public bool IsInRect(Point point)
        {
            return Rect.Contains(point);
        }

        public void DrawInForm(Graphics graphics)
        {
            WillDraw();
            OnDraw(graphics);
        }

        private void WillDraw()
        {
            // Animations run first, so the dirty flags they set are consumed by the refreshes in
            // this same draw, before OnDraw reads the cached values.
            RunAnimation();
            RefreshOpacity();
            RefreshDestinationPoints();
        }

        private void RefreshOpacity()
        {
            if (!_bNeedRefreshOpacity)
            {
                return;
            }
            _bNeedRefreshOpacity = false;
            OnRefreshOpacityAndColor();
        }

        private void RefreshDestinationPoints()
        {
            if (!_bNeedRefreshDestinationPoints)
            {
                return;
            }
            _bNeedRefreshDestinationPoints = false;
            OnRefreshDestinationPoints();
        }

        protected virtual void OnRefreshOpacityAndColor()
        {

        }

        protected virtual void OnRefreshDestinationPoints()
        {
            //绘制目标矩形
            _rectangle = new RectangleF(Size.Width * _rectProportion.X, Size.Height * _rectProportion.Y, Size.Width * _rectProportion.Width, Size.Height * _rectProportion.Height);

            //计算左上,右上,左下变换后的点,依次与左上,右上,左下对应
            _destinationPoints = new[] { new PointF(0, 0), new PointF(Size.Width, 0), new PointF(0, Size.Height) };
            // GDI+ Matrix calls prepend by default, so points go through these steps in reverse: a
            // shift placing the anchor on Position plus the rect offset, a scale about Position,
            // then a rotation by _angle about Position. Example: Size 100 by 50, anchor (0.5,
            // 0.5), Position (200, 100), scale 2, angle 0 and the full rect move corner (0, 0) to
            // (150, 75) and then to (100, 50).
            using (var matrix = new Matrix())
            {
                matrix.RotateAt(_angle, new PointF(Position.X, Position.Y));
                matrix.Translate(Position.X, Position.Y);
                matrix.Scale(_scale.X * _rectProportion.Width, _scale.Y * _rectProportion.Height);
                matrix.Translate(-Position.X, -Position.Y);
                matrix.Translate(Position.X - Size.Width * _anchorPoint.X + _rectProportion.X * Size.Width, Position.Y - Size.Height * _anchorPoint.Y + _rectProportion.Y * Size.Height);
                matrix.TransformPoints(_destinationPoints);
            }
        }

        public virtual bool OnMouseDown(MouseEventArgs e)
        {
            // By default a mouse-down reports false, and the other mouse hooks do nothing.
            return false;
        }
        public virtual void OnMouseMove(MouseEventArgs e)
        {
        }
        public virtual void OnMouseUp(MouseEventArgs e)
        {
        }
        public virtual void OnMouseEnter(MouseEventArgs e)
        {
        }
        public virtual void OnMouseLeave(MouseEventArgs e)
        {
        }
    }
}
