/*
 * Each animation changes its target LayeredObject by one step per RunOnce call, and AddAnimation
 * sets that target. The rotation variant adds a fixed angle each call, so a step of 2 turns the
 * object 120 degrees after 60 draws.
 */
namespace MiniLaunch.Classes.Core.BaseLayeredForm.Animations
{
    public abstract class BaseAnimation
    {
        /// <summary>
        /// 动画目标
        /// </summary>
        protected LayeredObject _animationTarget;

        protected BaseAnimation()
        {
        }

        public LayeredObject AnimationTarget
        {
            get => _animationTarget;
            set => _animationTarget = value;
        }

        public abstract void RunOnce();
    }

    class RotationAnimation : BaseAnimation
    {
        private float _angle;

        public RotationAnimation(float angle)
        {
            _angle = angle;
        }

        public override void RunOnce()
        {
            _animationTarget.Angle += _angle;
        }
    }
}
