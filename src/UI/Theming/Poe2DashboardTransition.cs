/*
 * Plays two short WPF animations: an expanding, fading ring shockwave drawn on a canvas around a
 * point, and a staggered reveal of the button contents in a panel. Both methods return at once
 * when the system client-area animation setting is off. The ring effect adds temporary ellipses to
 * the canvas and removes each one when its fade completes. The reveal replaces each button
 * content's RenderTransform with a scale-and-translate group and animates it with key frames that
 * hold the start values until that button's delay has passed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Single, low-overhead logotype shockwave for the POE 2 Dashboard button.
/// </summary>
public static class Poe2DashboardTransition
{
    public static void PlayButton(Canvas canvas, Point center)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        int order = 0;
        foreach (Ellipse ring in new[]
        {
            new Ellipse { Width = 66, Height = 66, StrokeThickness = 3, Stroke = Brushes.PaleGoldenrod },
            new Ellipse { Width = 66, Height = 66, StrokeThickness = 1.5, Stroke = Brushes.LightSkyBlue },
            new Ellipse { Width = 66, Height = 66, StrokeThickness = 1.5, Stroke = Brushes.PaleGoldenrod }
        })
        {
            var scale = new ScaleTransform(0.15, 0.15);
            ring.RenderTransformOrigin = new Point(.5, .5);
            ring.RenderTransform = scale;
            ring.IsHitTestVisible = false;
            // Each ring is 66 pixels wide, so subtracting half of that (33) from both coordinates
            // centres the ellipse on the point.
            Canvas.SetLeft(ring, center.X - 33);
            Canvas.SetTop(ring, center.Y - 33);
            canvas.Children.Add(ring);
            // Later rings last longer and grow larger: order 0 runs 580 ms to scale 1.5, order 1
            // runs 670 ms to 1.85, and order 2 runs 760 ms to 2.2.
            var duration = TimeSpan.FromMilliseconds(580 + order * 90);
            var animation = new DoubleAnimation(.15, 1.5 + order * .35, duration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // One animation instance drives both axes, so each ring scales uniformly and stays
            // circular.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            var fade = new DoubleAnimation(.9, 0, duration);
            // Removing the ring when its fade completes stops repeated plays from piling up
            // ellipses; the lambda captures this iteration's ring.
            fade.Completed += (_, _) => canvas.Children.Remove(ring);
            ring.BeginAnimation(UIElement.OpacityProperty, fade);
            order++;
        }
    }

    public static void Play(Panel panel)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        int rank = 0;
        foreach (Button button in panel.Children.OfType<Button>())
        {
            // Buttons whose content is not a FrameworkElement, such as plain text, are skipped
            // before rank is incremented, so they do not push back later buttons.
            if (button.Content is not FrameworkElement element) continue;
            var scale = new ScaleTransform(1, 1);
            var translate = new TranslateTransform();
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(translate);
            element.RenderTransformOrigin = new Point(.5, .5);
            // This overwrites any RenderTransform the content already had.
            element.RenderTransform = group;
            // The stagger is 18 ms per rank, capped at rank 24: rank 0 starts immediately, rank 3
            // after 54 ms, and rank 24 or later after 432 ms.
            var delay = TimeSpan.FromMilliseconds(Math.Min(rank++, 24) * 18);
            DoubleAnimationUsingKeyFrames Reveal(double from, double to)
            {
                var animation = new DoubleAnimationUsingKeyFrames
                {
                    FillBehavior = FillBehavior.HoldEnd
                };
                // Discrete frames at zero and at the delay hold the start value, so the element
                // stays hidden and offset until its turn. The eased frame then finishes 420 ms
                // later, and HoldEnd keeps the end value.
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
                    from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
                    from, KeyTime.FromTimeSpan(delay)));
                animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                    to, KeyTime.FromTimeSpan(delay + TimeSpan.FromMilliseconds(420)))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                return animation;
            }
            element.BeginAnimation(UIElement.OpacityProperty, Reveal(0, 1));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Reveal(.86, 1));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Reveal(.86, 1));
            translate.BeginAnimation(TranslateTransform.YProperty, Reveal(16, 0));
        }
    }
}
