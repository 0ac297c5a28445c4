/*
 * Plays a single video with its own play/pause, seek, volume, mute and fullscreen controls, and
 * fades the control bar out after idle time. Play assigns the source. MediaOpened then applies the
 * start position and play state and starts a 250 ms timer that keeps the seek slider and time text
 * current. During a seek, a requested position is shown in place of the player's reported one
 * until playback catches up or the request expires. The auto-hide timer, the mouse handlers and
 * SetControlsVisible share one set of conditions: dragging, a captured volume slider, the pointer
 * over the controls, or paused playback keeps the bar shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PoE2Tool.UI.Services;
using PoE2Tool.UI.Windows;

namespace PoE2Tool.Setup;

public partial class SetupVideoPlayer : global::System.Windows.Controls.UserControl {
    private Uri? _source;
    private readonly TimeSpan _initialPosition;
    /// <summary>
    /// Set to true in the constructor; MediaOpened reads it to choose between playing and pausing
    /// once the media loads.
    /// </summary>
    private bool _initiallyPlaying;
    private bool _isMuted;
    /// <summary>
    /// Stays 0 until the volume slider reports a value, and is kept even while muted so unmuting
    /// can restore it.
    /// </summary>
    private double _volume;
    private bool _isPlaying;
    private bool _isDragging;
    private bool _controlsVisible;
    /// <summary>
    /// Seek target that UpdateProgress shows instead of the player's position while a seek settles;
    /// the expiry below puts a 4-second limit on this.
    /// </summary>
    private TimeSpan? _requestedPosition;
    private DateTime _requestedPositionExpiresUtc;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _controlsAutoHideTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    public TimeSpan FinalPosition { get; private set; }
    public bool WasPlayingOnClose { get; private set; }
    public bool IsMutedOnClose { get; private set; }
    public double VolumeOnClose { get; private set; }
    public SetupVideoPlayer() {
        _initialPosition = TimeSpan.Zero;
        _initiallyPlaying = true;
        InitializeComponent();
        _timer.Tick += Timer_Tick;
        _controlsAutoHideTimer.Tick += ControlsAutoHideTimer_Tick;
    }
    /// <summary>
    /// Storing the source enables TogglePlayback and fullscreen, which do nothing while _source is
    /// null.
    /// </summary>
    public void Play(Uri source) {
        _source = source;
        VideoPlayer.Source = source;
        VideoPlayer.Volume = _volume;
        VideoPlayer.Play();
    }
    public void SetStatus(string text) => LoadingText.Text = text;
    /// <summary>
    /// The timers stop before the source is cleared, so no further progress polls or hide ticks run
    /// against the emptied player.
    /// </summary>
    public void Stop() {
        _timer.Stop();
        _controlsAutoHideTimer.Stop();
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
    }
    private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e) {
        LoadingText.Visibility = System.Windows.Visibility.Visible;
        LoadingText.Text = "Video could not be played. Open the feature showcase below.";
        // The exception may be null, so handlers must accept a missing error.
        PlaybackFailed?.Invoke(e.ErrorException);
    }
    public event Action<Exception?>? PlaybackFailed;
    private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e) {
        LoadingText.Visibility = System.Windows.Visibility.Collapsed;
        VideoPlayer.Position = _initialPosition;
        if (_initiallyPlaying) {
            VideoPlayer.Play();
            _isPlaying = true;
            PlayPauseButton.Content = "Ⅱ";
        } else {
            VideoPlayer.Pause();
            _isPlaying = false;
            PlayPauseButton.Content = "▶";
        }
        if (VideoPlayer.NaturalDuration.HasTimeSpan)
            SeekSlider.Maximum = Math.Max(1, VideoPlayer.NaturalDuration.TimeSpan.TotalSeconds);
        _timer.Start();
        ShowControlsAndRestartAutoHide();
        UpdateProgress();
    }
    private void VideoHost_MouseEnter(object sender, MouseEventArgs e) => ShowControlsAndRestartAutoHide();
    private void VideoHost_MouseMove(object sender, MouseEventArgs e) => ShowControlsAndRestartAutoHide();
    /// <summary>
    /// The bar is not hidden at once on leave; the hide timer restarts so it fades after the usual
    /// delay, unless a drag, a volume drag or hovering over the controls keeps it up.
    /// </summary>
    private void VideoHost_MouseLeave(object sender, MouseEventArgs e) {
        if (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver) return;
        _controlsAutoHideTimer.Stop();
        _controlsAutoHideTimer.Start();
    }
    private void ShowControlsAndRestartAutoHide() {
        SetControlsVisible(true);
        _controlsAutoHideTimer.Stop();
        _controlsAutoHideTimer.Start();
    }
    /// <summary>
    /// Each tick is one-shot: while any keep-visible condition holds, such as paused playback, it
    /// rearms for another 3 seconds instead of hiding.
    /// </summary>
    private void ControlsAutoHideTimer_Tick(object? sender, EventArgs e) {
        _controlsAutoHideTimer.Stop();
        if (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver || !_isPlaying) {
            _controlsAutoHideTimer.Start();
            return;
        }
        SetControlsVisible(false);
    }
    private void SetControlsVisible(bool visible) {
        // Showing always goes ahead, but hiding is refused under the same conditions the hide
        // timer checks, so a paused video keeps its controls.
        if (!visible && (_isDragging || VolumeSlider.IsMouseCaptureWithin || ControlsPanel.IsMouseOver || !_isPlaying)) return;
        if (_controlsVisible == visible) return;
        _controlsVisible = visible;
        // The opacity is read before the running animation is removed, so a fade interrupted
        // midway starts from where it visibly was rather than jumping.
        double from = ControlsPanel.Opacity;
        ControlsPanel.BeginAnimation(OpacityProperty, null);
        ControlsPanel.Opacity = visible ? 1 : 0;
        ControlsPanel.IsHitTestVisible = visible;
        // The base opacity is already set to the target, so with client-area animation turned off
        // the change is instant; the Stop fill lets that base value show once the fade ends.
        if (SystemParameters.ClientAreaAnimation) {
            var fade = new DoubleAnimation(from, visible ? 1 : 0, TimeSpan.FromMilliseconds(visible ? 100 : 160)) { FillBehavior = FillBehavior.Stop };
            var clock = (AnimationClock)fade.CreateClock(true);
            ControlsPanel.ApplyAnimationClock(OpacityProperty, clock);
            clock.Completed += (_, _) => clock.Controller?.Remove();
        }
        // Any vertical slide on the panel is cancelled and reset, so the bar always rests at
        // offset 0.
        if (ControlsPanel.RenderTransform is TranslateTransform translate) {
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            translate.Y = 0;
        }
    }
    private void TogglePlayback() {
        if (_source is null) return;
        if (_isPlaying) {
            VideoPlayer.Pause();
            _isPlaying = false;
        } else {
            VideoPlayer.Play();
            _isPlaying = true;
        }
        PlayPauseButton.Content = _isPlaying ? "Ⅱ" : "▶";
        ShowControlsAndRestartAutoHide();
    }
    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => TogglePlayback();
    private void VideoPlayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => TogglePlayback();
    private void Timer_Tick(object? sender, EventArgs? e) => UpdateProgress();
    /// <summary>
    /// Returns without doing anything until the duration is known. A pending seek request wins over
    /// the reported position until they differ by at most 0.75 s or 4 s pass. Example: a drag to 60
    /// s while the player still reports 12 s keeps the slider at 60; once it reports 59.5 s the
    /// request is cleared.
    /// </summary>
    private void UpdateProgress() {
        if (!VideoPlayer.NaturalDuration.HasTimeSpan) return;
        TimeSpan duration = VideoPlayer.NaturalDuration.TimeSpan;
        TimeSpan position = VideoPlayer.Position;
        if (_requestedPosition is TimeSpan requested) {
            if (Math.Abs((VideoPlayer.Position - requested).TotalSeconds) <= 0.75) _requestedPosition = null;
            else if (DateTime.UtcNow <= _requestedPositionExpiresUtc) position = requested;
            else _requestedPosition = null;
        }
        // While dragging, the slider value belongs to the user and is not overwritten.
        if (!_isDragging) {
            SeekSlider.Maximum = Math.Max(1, duration.TotalSeconds);
            SeekSlider.Value = Math.Clamp(position.TotalSeconds, 0, SeekSlider.Maximum);
        }
        TimeText.Text = $"{FormatTime(position)} / {FormatTime(duration)}";
    }
    /// <summary>
    /// Under an hour gives minutes and seconds, so 125 s shows as 02:05; from an hour on, 3725 s
    /// shows as 1:02:05.
    /// </summary>
    private static string FormatTime(TimeSpan value) =>
        value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"mm\:ss");
    /// <summary>
    /// Marking the event handled and capturing the mouse takes the press away from the slider's
    /// default handling. A seek is committed immediately to the value read after UpdatePointer, and
    /// the request is held for 4 seconds.
    /// </summary>
    private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        _isDragging = true;
        _controlsAutoHideTimer.Stop();
        SetControlsVisible(true);
        SeekSlider.CaptureMouse();
        HelpMediaSeek.UpdatePointer(SeekSlider, e);
        e.Handled = true;
        _requestedPosition = TimeSpan.FromSeconds(SeekSlider.Value);
        _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);
        // Play state is passed as a delegate, so it is read when CommitAsync invokes it rather
        // than now; the task is not awaited.
        HelpMediaSeek.CommitAsync(VideoPlayer, _requestedPosition.Value, () => _isPlaying);
    }
    private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (!_isDragging) return;
        HelpMediaSeek.UpdatePointer(SeekSlider, e);
        e.Handled = true;
        TimeSpan position = TimeSpan.FromSeconds(SeekSlider.Value);
        _requestedPosition = position;
        _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);
        HelpMediaSeek.CommitAsync(VideoPlayer, position, () => _isPlaying);
        // The drag flag must clear before capture is released, because the release raises
        // LostMouseCapture, which would otherwise treat this as an abandoned drag and drop the
        // request.
        _isDragging = false;
        SeekSlider.ReleaseMouseCapture();
        ShowControlsAndRestartAutoHide();
        // Background priority lets the pending seek work run before the slider and text refresh.
        Dispatcher.BeginInvoke(new Action(UpdateProgress), DispatcherPriority.Background);
    }
    /// <summary>
    /// Runs only during a drag and never seeks; it just moves the request and the time text so the
    /// label follows the thumb.
    /// </summary>
    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (!_isDragging) return;
        TimeSpan position = TimeSpan.FromSeconds(e.NewValue);
        _requestedPosition = position;
        _requestedPositionExpiresUtc = DateTime.UtcNow.AddSeconds(4);
        // If the duration is still unknown, the text shows 00:00 as the total.
        TimeSpan duration = VideoPlayer.NaturalDuration.HasTimeSpan ? VideoPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
        TimeText.Text = $"{FormatTime(position)} / {FormatTime(duration)}";
    }
    private void SeekSlider_PreviewMouseMove(object sender, MouseEventArgs e) {
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed) return;
        HelpMediaSeek.UpdatePointer(SeekSlider, e);
        e.Handled = true;
    }
    /// <summary>
    /// Capture lost while still dragging, by anything other than a normal release, abandons the
    /// drag and its seek request.
    /// </summary>
    private void SeekSlider_LostMouseCapture(object sender, MouseEventArgs e) {
        if (_isDragging) {
            _isDragging = false;
            _requestedPosition = null;
            ShowControlsAndRestartAutoHide();
        }
    }
    private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e) {
        // At the end the video rewinds to the start and pauses; because playback is now paused,
        // the controls stay visible.
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Pause();
        _isPlaying = false;
        PlayPauseButton.Content = "▶";
        UpdateProgress();
    }
    private void MuteButton_Click(object sender, RoutedEventArgs e) {
        _isMuted = !_isMuted;
        // Muting only sets the player to 0; _volume is untouched, so unmuting restores the
        // previous level.
        VideoPlayer.Volume = _isMuted ? 0 : _volume;
        UpdateMuteUi();
    }
    private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        // The volume is recorded before the IsLoaded check, so slider events during loading still
        // set the level without touching the player or the UI.
        _volume = Math.Clamp(e.NewValue, 0, 1);
        if (!IsLoaded) return;
        // Raising the volume above zero also unmutes.
        if (_volume > 0) _isMuted = false;
        if (VideoPlayer is not null) VideoPlayer.Volume = _isMuted ? 0 : _volume;
        UpdateMuteUi();
        ShowControlsAndRestartAutoHide();
    }
    private void UpdateMuteUi() {
        if (MuteButton is null) return;
        MuteButton.Content = _isMuted ? "🔇" : "🔊";
        MuteButton.ToolTip = _isMuted ? "Turn sound on" : "Mute sounds";
    }
    private void FullscreenButton_Click(object sender, RoutedEventArgs e) {
        if (_source is null) return;
        // The inline player is paused and the modal dialog blocks until closed; then its position,
        // play state, volume and mute are copied back.
        var fullscreen = new HelpVideoFullscreenWindow(_source, VideoPlayer.Position, _isPlaying, _isMuted, _volume) { Owner = Window.GetWindow(this) };
        VideoPlayer.Pause();
        fullscreen.ShowDialog();
        _volume = fullscreen.VolumeOnClose;
        _isPlaying = fullscreen.WasPlayingOnClose;
        // Mute is copied after the slider moves, since a slider change above zero unmutes.
        VolumeSlider.Value = _volume;
        _isMuted = fullscreen.IsMutedOnClose;
        // The volume is applied again here because the slider handler above may have set it using
        // the old mute flag.
        VideoPlayer.Volume = _isMuted ? 0 : _volume;
        VideoPlayer.Position = fullscreen.FinalPosition;
        if (_isPlaying) VideoPlayer.Play();
        else VideoPlayer.Pause();
        PlayPauseButton.Content = _isPlaying ? "Ⅱ" : "▶";
        UpdateMuteUi();
        UpdateProgress();
        ShowControlsAndRestartAutoHide();
    }
    private void Window_KeyDown(object sender, KeyEventArgs e) {
        // Presses whose source is a slider are left alone, so Space does not toggle playback from
        // a slider.
        if (e.Key == Key.Space && e.OriginalSource is not Slider) {
            TogglePlayback();
            e.Handled = true;
        }
    }
}
