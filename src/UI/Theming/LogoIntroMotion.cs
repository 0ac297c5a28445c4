/*
 * Plays a short intro in which the overlay fades in over 850 ms, holds, then fades out from 2300
 * ms over 1100 ms, while the content scales from 0.92 to 1.04 over 3300 ms. A weak table keyed by
 * overlay holds the storyboard currently running on it. A replay therefore removes the earlier
 * run, and a stale completion does nothing. Unloading the overlay stops it and hides it.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PoE2Tool.UI.Theming;

public static class LogoIntroMotion
{
    private static readonly ConditionalWeakTable<FrameworkElement, State> States = new();

    public static void Play(FrameworkElement overlay, FrameworkElement content)
    {
        // The factory runs only once per overlay, so the Unloaded handler is attached just once no
        // matter how often Play is called.
        var state = States.GetValue(overlay, element =>
        {
            var value = new State();
            element.Unloaded += (_, _) =>
            {
                value.Current?.Remove(element);
                value.Current = null;
                element.Visibility = Visibility.Collapsed;
                element.Opacity = 0;
            };
            return value;
        });
        state.Current?.Remove(overlay);
        overlay.Visibility = Visibility.Visible;
        overlay.Opacity = 0;
        // A fresh ScaleTransform is assigned so that the RenderTransform.ScaleX and ScaleY paths
        // below resolve to an animatable transform.
        content.RenderTransform = new ScaleTransform(0.92, 0.92);

        var story = new Storyboard();
        Animation(overlay, "Opacity", 0, 1, 850);
        Animation(overlay, "Opacity", 1, 0, 1100, 2300);
        Animation(content, "RenderTransform.ScaleX", 0.92, 1.04, 3300);
        Animation(content, "RenderTransform.ScaleY", 0.92, 1.04, 3300);
        story.Completed += (_, _) =>
        {
            // A newer Play replaces Current, and this older completion must not hide the overlay
            // that the newer run is showing.
            if (!ReferenceEquals(state.Current, story)) return;
            story.Remove(overlay);
            state.Current = null;
            overlay.Visibility = Visibility.Collapsed;
            overlay.Opacity = 0;
        };
        state.Current = story;
        // Being controllable is what lets the later Remove(overlay) calls stop this storyboard,
        // using the same overlay as its containing object.
        story.Begin(overlay, isControllable: true);

        void Animation(DependencyObject target, string path, double from, double to, int duration, int begin = 0)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(duration))
            {
                BeginTime = TimeSpan.FromMilliseconds(begin),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(path));
            story.Children.Add(animation);
        }
    }

    private sealed class State
    {
        public Storyboard? Current;
    }
}
