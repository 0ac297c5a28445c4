/*
 * Maps a pointer position on a slider track to a slider value, and pushes a seek into a media
 * player, retrying until the player's reported position agrees. UpdatePointer finds the slider's
 * track part and sets the value that ValueAt computes. CommitAsync keeps one version counter per
 * player, so a newer seek ends the pending retries of an older one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PoE2Tool.UI.Services;

public static class HelpMediaSeek
{
    private static readonly ConditionalWeakTable<MediaElement, Request> Requests = new();

    private sealed class Request
    {
        public int Version;
    }

    public static double ValueAt(
        double x,
        double trackWidth,
        double thumbWidth,
        double minimum,
        double maximum,
        bool reversed)
    {
        // Travel is the distance the thumb center can move, kept at least 1 so that a track no
        // wider than the thumb never divides by zero. Example: track 110, thumb 10 and x 55 give a
        // ratio of (55-5)/100 = 0.5.
        double travel = Math.Max(1, trackWidth - thumbWidth);
        double ratio = Math.Clamp((x - thumbWidth / 2) / travel, 0, 1);
        if (reversed) ratio = 1 - ratio;
        return minimum + ratio * (maximum - minimum);
    }

    public static void UpdatePointer(Slider slider, System.Windows.Input.MouseEventArgs args)
    {
        slider.ApplyTemplate();
        if (slider.Template.FindName("PART_Track", slider) is not Track track) return;
        slider.SetCurrentValue(RangeBase.ValueProperty, ValueAt(
            args.GetPosition(track).X,
            track.ActualWidth,
            track.Thumb?.ActualWidth ?? 0,
            slider.Minimum,
            slider.Maximum,
            slider.IsDirectionReversed));
    }

    public static async Task CommitAsync(
        MediaElement player,
        TimeSpan target,
        Func<bool> playing)
    {
        var request = Requests.GetOrCreateValue(player);
        int version = ++request.Version;
        var source = player.Source;
        if (source is null) return;
        var elapsed = Stopwatch.StartNew();
        // The first pass seeks at once. Each later pass checks whether the player is within 0.15 s
        // of the target plus the time played since the last seek, and seeks again if it is not.
        int[] delays = [0, 80, 160, 240];
        foreach (int delay in delays)
        {
            if (delay > 0)
                await Task.Delay(delay);

            bool complete = await player.Dispatcher.InvokeAsync(() =>
            {
                // A newer request or a changed source ends the loop without touching the player.
                if (request.Version != version || player.Source != source)
                    return true;

                var intended = target + (playing()
                    ? elapsed.Elapsed
                    : TimeSpan.Zero);

                if (delay > 0
                    && Math.Abs((player.Position - intended).TotalSeconds) <= .15)
                    return true;

                player.Position = target;
                elapsed.Restart();
                return false;
            });
            if (complete) return;
        }
    }
}
