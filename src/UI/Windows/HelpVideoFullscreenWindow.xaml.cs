/*
 * A full-screen player for a help video that takes a start position, play state, mute flag and
 * volume from its caller and reports the same values back through FinalPosition and the OnClose
 * properties when it closes. Playback begins on Loaded, and the start position and play state are
 * applied once the media opens. After that, a 250 ms timer refreshes the seek slider and time
 * text. Dragging the seek slider sets a requested position that the display shows until the player
 * catches up or the request expires, while HelpMediaSeek.CommitAsync performs the seek. An
 * auto-hide timer fades the controls after 3 s without mouse activity during playback, and a media
 * failure swaps the controls for a recovery panel.
 */
using Microsoft.Win32;
using PoE2Tool.UI.Services;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PoE2Tool.UI.Windows
{
    public partial class HelpVideoFullscreenWindow : Window
    {
        private readonly Uri _source;
        private readonly TimeSpan _initialPosition;
        private readonly bool _initiallyPlaying;

        private bool _isMuted;
        private double _volume;
        private bool _isPlaying;
        private bool _isDragging;
        private bool _controlsVisible;
        /// <summary>
        /// Holds the position the user last sought to. UpdateProgress shows it instead of the
        /// player's lagging position until the two agree or _requestedPositionExpiresUtc passes.
        /// </summary>
        private TimeSpan? _requestedPosition;
        private DateTime _requestedPositionExpiresUtc;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly DispatcherTimer _controlsAutoHideTimer = new() { Interval = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Once this is set, the controls stay hidden and playback toggling is ignored.
        /// </summary>
        public bool PlaybackFailed { get; private set; }
        public TimeSpan FinalPosition { get; private set; }
        public bool WasPlayingOnClose { get; private set; }
        public bool IsMutedOnClose { get; private set; }
        public double VolumeOnClose { get; private set; }

        public HelpVideoFullscreenWindow(Uri source, TimeSpan initialPosition, bool initiallyPlaying, bool isMuted, double volume)
        {
            _source = source;
            _initialPosition = initialPosition;
            _initiallyPlaying = initiallyPlaying;
            _isMuted = isMuted;
            _volume = volume;
            InitializeComponent();
            _timer.Tick += Timer_Tick;
            _controlsAutoHideTimer.Tick += ControlsAutoHideTimer_Tick;
            // Set before load, so this slider change leaves the passed mute state alone.
            VolumeSlider.Value = volume;
            UpdateMuteUi();
            Loaded += Window_Loaded;
            Closing += Window_Closing;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Source = _source;
            VideoPlayer.Volume = _isMuted ? 0 : _volume;
            // MediaOpened, not this method, applies the start position and the caller's play or
            // pause state.
            VideoPlayer.Play();
        }


        private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            PlaybackFailed = true;
            _isPlaying = false;
            _timer.Stop();
            _controlsAutoHideTimer.Stop();
            ControlsPanel.Visibility = Visibility.Collapsed;
            PlaybackFailurePanel.Visibility = Visibility.Visible;
        }
        private void WebsiteVideo_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            HelpVideoPlaybackRecovery.OpenGuide(this, _source);
        }

        private void PlaybackHelp_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            HelpVideoPlaybackRecovery.OpenWindowsComponents(this);
        }
        private void PlaybackBack_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Runs once the media has opened; it jumps to the passed start position and then
            // matches the caller's play state.
            VideoPlayer.Position = _initialPosition;

            if (_initiallyPlaying)
            {
                VideoPlayer.Play();
                _isPlaying = true;
                PlayPauseButton.Content = "Ⅱ";
            }
            else
            {
                VideoPlayer.Pause();
                _isPlaying = false;
                PlayPauseButton.Content = "▶";
            }

            // The maximum is in seconds and at least 1, so a very short video still gives the
            // slider a non-empty range.
            if (VideoPlayer.NaturalDuration.HasTimeSpan)
                SeekSlider.Maximum = Math.Max(1, VideoPlayer.NaturalDuration.TimeSpan.TotalSeconds);

            _timer.Start();
            ShowControlsAndRestartAutoHide();
            UpdateProgress();
        }
        private void VideoHost_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowControlsAndRestartAutoHide();
        }

        private void VideoHost_MouseMove(object sender, MouseEventArgs e)
        {
            ShowControlsAndRestartAutoHide();
        }

        private void VideoHost_MouseLeave(object sender, MouseEventArgs e)
        {
            if (PlaybackFailed)
                return;

            // While the user is dragging, adjusting volume or pointing at the controls, leaving
            // the video area does not start the hide countdown.
            if (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver)
                return;

            // Stop followed by Start restarts the full 3 s interval from now instead of letting an
            // earlier countdown finish early.
            _controlsAutoHideTimer.Stop();
            _controlsAutoHideTimer.Start();
        }

        private void ShowControlsAndRestartAutoHide()
        {
            if (PlaybackFailed)
                return;

            SetControlsVisible(true);
            _controlsAutoHideTimer.Stop();
            _controlsAutoHideTimer.Start();
        }

        private void ControlsAutoHideTimer_Tick(object sender, EventArgs e)
        {
            // The timer acts as one-shot: it is stopped on every tick and restarted only when
            // hiding has to wait.
            _controlsAutoHideTimer.Stop();

            if (PlaybackFailed)
                return;

            // Hiding is postponed another 3 s while any interaction is in progress or the video is
            // paused, so a paused video keeps its controls visible.
            if (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver || !_isPlaying)
            {
                _controlsAutoHideTimer.Start();
                return;
            }

            SetControlsVisible(false);
        }

        private void SetControlsVisible(bool visible)
        {
            // The same conditions as the timer apply here, so a direct hide request is also
            // refused during interaction or pause, while showing is never blocked.
            if (!visible && (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver || !_isPlaying))
                return;
            if (_controlsVisible == visible)
                return;

            _controlsVisible = visible;

            double from = ControlsPanel.Opacity;
            // Clearing the running animation lets the base opacity set next take effect, and the
            // fade below starts from the opacity shown at that moment, so an interrupted fade does
            // not jump.
            ControlsPanel.BeginAnimation(OpacityProperty, null);
            ControlsPanel.Opacity = visible ? 1 : 0;
            ControlsPanel.IsHitTestVisible = visible;

            // The fade runs only when Windows client area animation is on; otherwise the change is
            // instant. FillBehavior.Stop and removing the clock on completion leave the base value
            // in place afterwards.
            if (SystemParameters.ClientAreaAnimation)
            {
                var animation = new DoubleAnimation(
                    from,
                    visible ? 1 : 0,
                    TimeSpan.FromMilliseconds(visible ? 100 : 160))
                {
                    FillBehavior = FillBehavior.Stop
                };
                var clock = (AnimationClock)animation.CreateClock(true);
                ControlsPanel.ApplyAnimationClock(OpacityProperty, clock);
                clock.Completed += (_, _) => clock.Controller?.Remove();
            }

            // Any slide animation on the panel is cancelled and its offset reset to 0.
            if (ControlsPanel.RenderTransform is System.Windows.Media.TranslateTransform translateTransform)
            {
                translateTransform.BeginAnimation(
                    System.Windows.Media.TranslateTransform.YProperty,
                    null);
                translateTransform.Y = 0;
            }
        }
        private void TogglePlayback()
        {
            if (PlaybackFailed)
                return;
            if (_isPlaying)
            {
                VideoPlayer.Pause();
                _isPlaying = false;
                PlayPauseButton.Content = "▶";
                return;
            }

            VideoPlayer.Play();
            _isPlaying = true;
            PlayPauseButton.Content = "Ⅱ";
        }



        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePlayback();
        }

        private void VideoPlayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TogglePlayback();
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        private void UpdateProgress()
        {
            if (!VideoPlayer.NaturalDuration.HasTimeSpan)
                return;

            TimeSpan total = VideoPlayer.NaturalDuration.TimeSpan;
            TimeSpan current = VideoPlayer.Position;

            // Example: the user seeks to 60 s while the player still reports 12 s. The display
            // shows 60 s until the player is within 0.75 s of it, or until 4 s after the last
            // request, after which the player's own position is shown again.
            if (_requestedPosition is TimeSpan requested)
            {
                if (Math.Abs((VideoPlayer.Position - requested).TotalSeconds) <= 0.75)
                {
                    _requestedPosition = null;
                    current = VideoPlayer.Position;
                }

                else if (DateTime.UtcNow <= _requestedPositionExpiresUtc)
                    current = requested;
                else
                    _requestedPosition = null;
            }

            // The slider is left alone during a drag so the thumb stays under the pointer.
            if (!_isDragging)
            {
                SeekSlider.Maximum = Math.Max(1, total.TotalSeconds);
                SeekSlider.Value = Math.Clamp(current.TotalSeconds, 0, SeekSlider.Maximum);
            }

            TimeText.Text =
                FormatTime(current) +
                " / " +
                FormatTime(total);
        }

        private static string FormatTime(TimeSpan value)
        {
            // Example: 75 minutes shows as 1:15:00, and 75 seconds shows as 01:15.
            if (value.TotalHours >= 1)
                return value.ToString(@"h\:mm\:ss");

            return value.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Pressing anywhere on the slider jumps its value to the pointer and starts a seek there
        /// at once. Marking the event handled stops the slider's own press handling, and capturing
        /// the mouse keeps move and release events coming to the slider.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            _controlsAutoHideTimer.Stop();
            SetControlsVisible(true);
            SeekSlider.CaptureMouse();
            HelpMediaSeek.UpdatePointer(SeekSlider, e);
            e.Handled = true;
            _requestedPosition = TimeSpan.FromSeconds(SeekSlider.Value);
            _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);
            _ = HelpMediaSeek.CommitAsync(VideoPlayer, _requestedPosition.Value, () => _isPlaying);
        }

        /// <summary>
        /// On release, the final pointer value is sent as a new seek, which ends any earlier
        /// retries for this player inside CommitAsync. The refresh is queued at Background priority
        /// so it runs after pending work on the dispatcher.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;

            HelpMediaSeek.UpdatePointer(SeekSlider, e);
            e.Handled = true;
            var target = TimeSpan.FromSeconds(SeekSlider.Value);
            _requestedPosition = target;
            _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);
            _ = HelpMediaSeek.CommitAsync(VideoPlayer, target, () => _isPlaying);
            _isDragging = false;
            SeekSlider.ReleaseMouseCapture();
            ShowControlsAndRestartAutoHide();
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(UpdateProgress));
        }

        /// <summary>
        /// During a drag, value changes only update the requested position and the time text; no
        /// seek is sent until the press is released.
        /// </summary>
        private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isDragging)
                return;

            var target = TimeSpan.FromSeconds(e.NewValue);
            _requestedPosition = target;
            _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);

            TimeSpan total = VideoPlayer.NaturalDuration.HasTimeSpan
                ? VideoPlayer.NaturalDuration.TimeSpan
                : TimeSpan.Zero;

            TimeText.Text =
                FormatTime(target) +
                " / " +
                FormatTime(total);
        }

        private void SeekSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves matter only during a drag with the button still held, and they only update the
            // slider value.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
                return;

            HelpMediaSeek.UpdatePointer(SeekSlider, e);
            e.Handled = true;
        }

        /// <summary>
        /// After a normal release _isDragging is already false, so this acts only when capture is
        /// lost some other way. It then ends the drag and drops the requested position so the
        /// display follows the player again.
        /// </summary>
        private void SeekSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            _requestedPosition = null;
            ShowControlsAndRestartAutoHide();
        }

        private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            // At the end of the video, playback rewinds to the start and pauses, so pressing play
            // begins again from the beginning.
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Pause();
            _isPlaying = false;
            PlayPauseButton.Content = "▶";
            UpdateProgress();
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            // Muting sets the player volume to 0 but keeps _volume, so unmuting restores the
            // previous level.
            VideoPlayer.Volume = _isMuted ? 0 : _volume;
            UpdateMuteUi();
        }

        private void VolumeSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            _volume = Math.Clamp(e.NewValue, 0, 1);

            if (!IsLoaded)
                return;

            // Raising the volume above 0 clears mute, while dragging it down to 0 leaves the mute
            // flag unchanged.
            if (_volume > 0)
                _isMuted = false;

            if (VideoPlayer is not null)
                VideoPlayer.Volume = _isMuted ? 0 : _volume;

            UpdateMuteUi();
            ShowControlsAndRestartAutoHide();
        }

        private void UpdateMuteUi()
        {
            // Guards against being called before the named button exists.
            if (MuteButton is null)
                return;

            MuteButton.Content = _isMuted ? "🔇" : "🔊";
            MuteButton.ToolTip = _isMuted
                ? "Turn sound on"
                : "Mute sounds";
        }

        private void ExitFullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape and F11 both close the window, and Window_Closing records the state that is
            // handed back to the caller.
            if (e.Key == Key.Escape || e.Key == Key.F11)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                TogglePlayback();
                e.Handled = true;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _timer.Stop();
            _controlsAutoHideTimer.Stop();
            // A seek that is still being confirmed takes priority over the player position, so the
            // caller resumes where the user last sought.
            FinalPosition =
                _requestedPosition ??
                VideoPlayer.Position;

            WasPlayingOnClose = _isPlaying;
            IsMutedOnClose = _isMuted;
            VolumeOnClose = _volume;

            // Any error while stopping and releasing the media is swallowed, so closing carries
            // on.
            try
            {
                VideoPlayer.Stop();
                VideoPlayer.Source = null;
            }
            catch
            {
            }
        }
    }
}
