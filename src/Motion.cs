/*
 * Runs short ease-out animations on a double property or a brush colour, capped at 60 frames per
 * second. When Off is set or the duration is zero or less, the running animation is removed and
 * the value is set at once.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fenvafen.Launcher
{
    /// <summary>A few, short animations, no overshoot.</summary>
    internal static class Motion
    {
        /// <summary>Turns the animations off: values are set at once.</summary>
        public static bool Off;

        public static void To(IAnimatable target, DependencyProperty property, double value, int milliseconds)
        {
            // Removing the animation first matters because an active WPF animation hides any local
            // value set underneath it.
            if (Off || milliseconds <= 0)
            {
                target.BeginAnimation(property, null);
                ((DependencyObject)target).SetValue(property, value);
                return;
            }
            DoubleAnimation animation = new DoubleAnimation(value, TimeSpan.FromMilliseconds(milliseconds));
            animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            Timeline.SetDesiredFrameRate(animation, 60);
            target.BeginAnimation(property, animation);
        }

        public static void To(SolidColorBrush brush, Color value, int milliseconds)
        {
            if (Off || milliseconds <= 0)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                brush.Color = value;
                return;
            }
            ColorAnimation animation = new ColorAnimation(value, TimeSpan.FromMilliseconds(milliseconds));
            Timeline.SetDesiredFrameRate(animation, 60);
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }
}
