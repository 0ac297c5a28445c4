/*
 * An attached behaviour that, when IsEnabled is set on a Slider, makes the value jump to the
 * pressed point and follow the pointer while the left button is held. Down captures the mouse to
 * the slider's subtree. Move updates only while that capture and the button last. Up applies a
 * final value and releases capture. All three turn the pointer's horizontal position into a value
 * through Update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PoE2Tool.UI.Services;

public static class SliderDragBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SliderDragBehavior), new PropertyMetadata(false, Changed));
    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);
    static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider) return;
        // Move is registered with handledEventsToo, so it still runs after the thumb or another
        // element marks the move as handled.
        if ((bool)e.NewValue) { slider.PreviewMouseLeftButtonDown += Down; slider.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(Move), true); slider.PreviewMouseLeftButtonUp += Up; }
        else { slider.PreviewMouseLeftButtonDown -= Down; slider.RemoveHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(Move)); slider.PreviewMouseLeftButtonUp -= Up; }
    }
    static void Update(Slider slider, MouseEventArgs e)
    {
        slider.ApplyTemplate(); if (slider.Template.FindName("PART_Track", slider) is not Track track) return;
        var thumbWidth = track.Thumb?.ActualWidth ?? 0;
        var travel = Math.Max(1, track.ActualWidth - thumbWidth);
        // The thumb's centre is mapped onto the track length minus one thumb width. With a
        // 200-wide track and a 20-wide thumb, a pointer at x=100 gives (100-10)/180 = 0.5, the
        // midpoint between Minimum and Maximum.
        var ratio = Math.Clamp((e.GetPosition(track).X - thumbWidth / 2) / travel, 0, 1);
        if (slider.IsDirectionReversed) ratio = 1 - ratio;
        var value = slider.Minimum + ratio * (slider.Maximum - slider.Minimum);
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0) value = slider.Minimum + Math.Round((value - slider.Minimum) / slider.TickFrequency) * slider.TickFrequency;
        // SetCurrentValue changes Value without replacing a binding or a local value set on it.
        slider.SetCurrentValue(RangeBase.ValueProperty, Math.Clamp(value, slider.Minimum, slider.Maximum));
    }
    /// <summary>
    /// Marking the press handled keeps handlers that skip handled events from also acting on this
    /// click.
    /// </summary>
    static void Down(object sender, MouseButtonEventArgs e) { var slider = (Slider)sender; Mouse.Capture(slider, CaptureMode.SubTree); Update(slider, e); e.Handled = true; }
    static void Move(object sender, MouseEventArgs e) { var slider = (Slider)sender; if (slider.IsMouseCaptureWithin && e.LeftButton == MouseButtonState.Pressed) { Update(slider, e); e.Handled = true; } }
    static void Up(object sender, MouseButtonEventArgs e) { var slider = (Slider)sender; if (slider.IsMouseCaptureWithin) { Update(slider, e); Mouse.Capture(null); e.Handled = true; } }
}
