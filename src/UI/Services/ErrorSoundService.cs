/*
 * Plays a short synthesized error beep and keeps an on/off switch, stored as "1" or "0" in a text
 * file under local application data. The first Play that passes the throttle builds the tone on a
 * background task, and every later call reuses that loaded SoundPlayer.
 */
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Media;
using System.Threading.Tasks;

namespace PoE2Tool.UI.Services;
public static class ErrorSoundService
{
    static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2Tool", "error-sound-enabled.txt");
    static readonly object Gate = new();
    static readonly Lazy<Task<SoundPlayer>> Player = new(() => Task.Run(CreatePlayer));
    static bool _enabled = LoadEnabled();
    static long _lastPlayed;
    public static bool Enabled => _enabled;
    public static void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        // The in-memory switch changes even if the file cannot be written, because write errors
        // are ignored; in that case the choice lasts only for this run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, enabled ? "1" : "0"); } catch (Exception) { }
    }
    public static async void Play()
    {
        if (!_enabled) return;
        lock (Gate)
        {
            var now = Stopwatch.GetTimestamp();
            // Zero means nothing has played yet. A call within 900 ms of the last accepted call is
            // dropped.
            if (_lastPlayed != 0 && Stopwatch.GetElapsedTime(_lastPlayed, now).TotalMilliseconds < 900) return;
            _lastPlayed = now;
        }
        // The switch is checked again because it can be turned off while the first call waits for
        // the player to be built. Errors are swallowed because this method is async void.
        try { var player = await Player.Value.ConfigureAwait(false); if (_enabled) player.Play(); } catch (Exception) { }
    }
    /// <summary>
    /// The beep stays on unless the file exists and holds "0". A read failure also counts as on.
    /// </summary>
    static bool LoadEnabled() { try { return !File.Exists(SettingsPath) || File.ReadAllText(SettingsPath).Trim() != "0"; } catch { return true; } }
    static SoundPlayer CreatePlayer()
    {
        const int rate = 22050, count = rate / 4; var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.ASCII, true)) {
            w.Write("RIFF"u8); w.Write(36 + count * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(count * 2);
            // There are 5512 samples, a quarter second at 22050 Hz. The phase's derivative gives a
            // pitch falling from 540 Hz to about 320 Hz. The level ramps in over 8 ms, then fades
            // out along a squared curve, peaking near 7000 of 32767.
            for (var i = 0; i < count; i++) { var t = i / (double)rate; var env = Math.Min(1, t / .008) * Math.Pow(1 - i / (double)count, 2); var value = Math.Sin(2 * Math.PI * (540 * t - 440 * t * t)) * env; w.Write((short)(value * 7000)); }
        }
        stream.Position = 0; var player = new SoundPlayer(stream); player.Load(); return player;
    }
}
