/*
 * Signs a user in through the locally running Discord client, falls back to the browser, and then
 * completes an updater session. DiscordDesktopAuth finds a client pipe and exchanges
 * length-prefixed JSON frames with it to obtain an OAuth code. While doing so it keeps pushing the
 * Discord window to the foreground so the consent prompt is seen. DiscordUpdaterLogin wraps that
 * exchange between a start call and a finish call to the updater service, binding the result to a
 * device, a public key and a verifier hash. RunPreferredAsync and CompleteSessionAsync decide
 * which failures may switch to browser sign-in and which must not, and BrowserAuthorization
 * launches the browser path and retries focusing it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PoE2Tool.Shared;

/// <summary>
/// Thrown when Discord reports a declined consent. Because it derives from
/// OperationCanceledException, generic cancellation handlers also catch it, which is why
/// RunPreferredAsync checks the caller's token before this type.
/// </summary>
internal class DiscordConsentCancelledException : OperationCanceledException
{
}

internal sealed class DiscordSessionCompletionException : Exception
{
  /// <summary>
  /// Wraps failures that occur after a code was issued, so RunPreferredAsync rethrows them instead
  /// of falling back.
  /// </summary>
  internal DiscordSessionCompletionException(Exception inner) : base("Discord desktop authorization was accepted, but the session could not be completed. Please retry. Browser sign-in was not opened to avoid switching Discord accounts.", inner) { }
}

internal static class DiscordDesktopAuth
{
  /// <summary>
  /// Win32 window functions used to find, restore and force Discord's windows to the foreground.
  /// </summary>
  [DllImport("user32.dll")]
  private static extern bool IsIconic(IntPtr window);

  [DllImport("user32.dll")]
  private static extern bool ShowWindowAsync(IntPtr window, int command);

  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(IntPtr window);

  private delegate bool WindowCallback(IntPtr window, IntPtr state);

  [DllImport("user32.dll")]
  private static extern bool EnumWindows(WindowCallback callback, IntPtr state);

  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr window);

  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  [DllImport("kernel32.dll")]
  private static extern uint GetCurrentThreadId();

  [DllImport("user32.dll")]
  private static extern bool AttachThreadInput(uint from, uint to, bool attach);

  [DllImport("user32.dll")]
  private static extern bool BringWindowToTop(IntPtr window);

  [DllImport("user32.dll")]
  private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

  [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
  private static extern int GetWindowLong(IntPtr window, int index);

  // Prefer the Discord desktop session and fall back to the browser on desktop errors.
  // An explicit local Discord decline stays terminal unless requested; browser authorization is never parallel.
  internal static async Task<T> RunPreferredAsync<T>(Func<CancellationToken, Task<T>> desktop, Func<CancellationToken, Task<T>> browser, CancellationToken token, Action<string>? status = null, bool browserOnConsentCancelled = false)
  {
    // Catch clauses are tried in order. Completion failures and caller cancellation always
    // propagate, and a consent decline propagates unless browserOnConsentCancelled is set. Only
    // the listed desktop-side failure types reach the browser; any other exception propagates
    // unchanged.
    try { return await desktop(token); }
    catch (DiscordSessionCompletionException) { throw; }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
    catch (DiscordConsentCancelledException) when (!browserOnConsentCancelled) { throw; }
    catch (Exception ex) when (ex is DiscordConsentCancelledException or IOException or System.Net.Http.HttpRequestException or TimeoutException or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
    {
      status?.Invoke("Discord desktop unavailable - opening browser authorization...");
      return await browser(token);
    }
  }

  // Completion failures must not become sign-in fallback: the Discord OAuth code may already be
  // consumed. Surface retryable completion separately from an authorization/sign-in failure.
  internal static async Task<T> CompleteSessionAsync<T>(Func<Task<T>> complete, CancellationToken token)
  {
    // Any listed failure becomes a DiscordSessionCompletionException, including an
    // OperationCanceledException not caused by the caller, such as an HttpClient timeout; other
    // exception types pass through unwrapped.
    try { return await complete(); }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
    catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException or JsonException or KeyNotFoundException or OperationCanceledException) { throw new DiscordSessionCompletionException(ex); }
  }

  internal static async Task<NamedPipeClientStream> ConnectAsync(CancellationToken token)
  {
    // Probes pipes discord-ipc-0 through discord-ipc-9 in order with a 100 ms connect timeout
    // each, so an absent client costs about one second. The first connected pipe is returned, and
    // the caller owns its disposal.
    for (int index = 0; index < 10; index++)
    {
      var pipe = new NamedPipeClientStream(".", "discord-ipc-" + index, PipeDirection.InOut, PipeOptions.Asynchronous);
      try { await pipe.ConnectAsync(100, token); return pipe; }
      catch (TimeoutException) { pipe.Dispose(); }
      catch (IOException) { pipe.Dispose(); }
      catch (UnauthorizedAccessException) { pipe.Dispose(); }
      catch (OperationCanceledException) { pipe.Dispose(); throw; }
    }
    // IOException is one of the types RunPreferredAsync turns into browser fallback.
    throw new IOException("Discord desktop is not running or its local connection is unavailable.");
  }

  internal static async Task<string> AuthorizeAsync(Stream pipe, string clientId, string[] scopes, CancellationToken token)
  {
  // Bring Discord forward before the handshake as well.
  await FocusAsync(token);
  // The handshake frame uses opcode 0; the later command uses opcode 1, the only opcode ReadAsync
  // returns to callers.
  await WriteAsync(pipe, 0, new { v = 1, client_id = clientId }, token);
    // Wait at most eight seconds for Discord's READY response.
    using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(token))
    {
      // The eight-second cap is linked to the caller's token, so expiry surfaces as an
      // OperationCanceledException while the caller's token is still live.
      handshake.CancelAfter(TimeSpan.FromSeconds(8));
      using var ready = await ReadAsync(pipe, handshake.Token);
      if (!ready.RootElement.TryGetProperty("evt", out var readyEvent) || readyEvent.GetString() != "READY") throw new IOException("Discord rejected the local authorization connection.");
    }
    // A fresh nonce per request lets the loop below ignore unrelated frames the client sends on
    // the same pipe.
    string nonce = Guid.NewGuid().ToString();
    await WriteAsync(pipe, 1, new { cmd = "AUTHORIZE", args = new { client_id = clientId, scopes }, nonce }, token);
  
    // Focused again because the consent prompt only appears once AUTHORIZE has been sent.
    await FocusAsync(token);
    while (true)
    {
      using var response = await ReadAsync(pipe, token);
      // Frames without a matching nonce are skipped, so this wait is bounded only by the token.
      if (!response.RootElement.TryGetProperty("nonce", out var responseNonce) || responseNonce.GetString() != nonce) continue;
      if (response.RootElement.TryGetProperty("evt", out var eventName) && eventName.GetString() == "ERROR")
      {
        string raw = response.RootElement.TryGetProperty("data", out var errorData) ? errorData.GetRawText() : "";
        // The error payload is matched as raw JSON text, case-insensitively. Any error mentioning
        // access_denied or cancel counts as the user declining; anything else counts as the
        // desktop path being unavailable.
        if (raw.Contains("access_denied", StringComparison.OrdinalIgnoreCase) || raw.Contains("cancel", StringComparison.OrdinalIgnoreCase))
          throw new DiscordConsentCancelledException();
        throw new IOException("Discord desktop authorization is unavailable for this application.");
      }
    // GetProperty throws if data or code is absent; a present but blank code becomes an
    // IOException instead.
    var data = response.RootElement.GetProperty("data");
  var code = data.GetProperty("code").GetString();
      if (string.IsNullOrWhiteSpace(code)) throw new IOException("Discord did not return an authorization code.");
      return code;
    }
  }

  internal static async Task WriteAsync(Stream pipe, int opcode, object payload, CancellationToken token)
  {
    // Each frame is an 8-byte header of two little-endian Int32 values, opcode then payload
    // length, followed by the UTF-8 JSON; for example, a 40-byte payload with opcode 1 gets the
    // header 01 00 00 00 28 00 00 00.
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
    byte[] header = new byte[8];
    BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
    BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), bytes.Length);
    await pipe.WriteAsync(header, token); await pipe.WriteAsync(bytes, token); await pipe.FlushAsync(token);
  }

  internal static async Task<JsonDocument> ReadAsync(Stream pipe, CancellationToken token)
  {
    while (true)
    {
      // Reads one frame per iteration and loops past frames it does not hand back; the caller
      // disposes the returned document.
      byte[] header = new byte[8];
      await pipe.ReadExactlyAsync(header, token);
      int opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
      int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
      // Lengths are capped at 1 MiB before allocating, so a bad header cannot request a huge
      // buffer.
      if (length < 0 || length > 1_048_576) throw new IOException("Invalid Discord frame.");
      byte[] payload = new byte[length];
      // The payload is consumed even for frames that are about to be rejected or skipped, keeping
      // the stream aligned on the next header.
      await pipe.ReadExactlyAsync(payload, token);
      if (opcode == 2) throw new IOException("Discord closed authorization.");
      // Opcode 3 frames are echoed back with opcode 4 and the same payload, reusing the header
      // buffer whose length field is unchanged.
      if (opcode == 3) { BinaryPrimitives.WriteInt32LittleEndian(header, 4); await pipe.WriteAsync(header, token); await pipe.WriteAsync(payload, token); await pipe.FlushAsync(token); continue; }
      // Any other opcode, such as 0 or 4, is dropped and the next frame is read.
      if (opcode == 1) return JsonDocument.Parse(payload);
    }
  }

  internal static async Task FocusAsync(CancellationToken token)
  {
    // Tries focus immediately. Otherwise it launches the protocol handler and polls eight times at
    // 120 ms, giving up silently after about one second; only cancellation escapes, through
    // Task.Delay.
    if (TryFocusDiscord()) return;
    // Invoke Discord's registered protocol to start or surface it; the launch does not prove foreground ownership.
    try { Process.Start(new ProcessStartInfo("discord://-/channels/@me") { UseShellExecute = true })?.Dispose(); }
    catch (System.ComponentModel.Win32Exception) { }
    for (int attempt = 0; attempt < 8; attempt++)
    {
      await Task.Delay(120, token);
      if (TryFocusDiscord()) return;
    }
  }

  internal static bool TryFocusDiscord()
  {
    // Process IDs of the three client variants decide which enumerated windows are candidates;
    // main window handles are queued first so they are tried before other windows.
    var processes = new HashSet<uint>();
    var candidates = new List<IntPtr>();
    foreach (string name in new[] { "Discord", "DiscordCanary", "DiscordPTB" })
      foreach (var process in Process.GetProcessesByName(name))
        using (process)
        {
          // Process properties can throw once a process has exited or is inaccessible; such a
          // process is skipped without ending the search.
          try { processes.Add((uint)process.Id); if (process.MainWindowHandle != 0) candidates.Add(process.MainWindowHandle); }
          catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }
    // Returning false when no client process exists lets FocusAsync launch one.
    if (processes.Count == 0) return false;
    EnumWindows((window, _) =>
    {
      GetWindowThreadProcessId(window, out uint owner);
      // Minimized windows are included so TryFocusWindow can restore them.
      if (processes.Contains(owner) && (IsWindowVisible(window) || IsIconic(window))) candidates.Add(window);
      return true;
    }, 0);
    // Distinct keeps the first occurrence, so a main window also found by enumeration is tried
    // once and first.
    foreach (var window in candidates.Distinct())
      if (TryFocusWindow(window)) return true;
    return false;
  }

  internal static bool TryFocusWindow(IntPtr window)
  {
    // A zero handle, such as a process without a main window, is rejected at once.
    if (window == 0) return false;
    // Minimized windows are restored before any focus attempt.
    if (IsIconic(window)) ShowWindowAsync(window, 9);
    BringWindowToTop(window); SetForegroundWindow(window);
    if (GetForegroundWindow() == window) return true;
    // Windows can reject direct focus; retry while attached to the foreground thread's input.
    uint current = GetCurrentThreadId(); uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), out _);
    // Attaches only when another thread owns the foreground and the attach succeeds; the finally
    // block detaches exactly in that case.
    bool attached = foreground != 0 && foreground != current && AttachThreadInput(current, foreground, true);
    try
    {
      BringWindowToTop(window); SetForegroundWindow(window);
      // Briefly make the window topmost, and only remove the TOPMOST state if this call added it.
      if (GetForegroundWindow() != window)
      {
        bool alreadyTopMost = (GetWindowLong(window, -20) & 0x00000008) != 0;
        SetWindowPos(window, new(-1), 0, 0, 0, 0, 0x0003 | 0x0040);
        if (!alreadyTopMost) SetWindowPos(window, new(-2), 0, 0, 0, 0, 0x0003 | 0x0040);
        SetForegroundWindow(window);
      }
    }
    finally { if (attached) AttachThreadInput(current, foreground, false); }
    // Success is judged only by this final foreground check, not by the return values of the calls
    // above.
    if (GetForegroundWindow() == window) return true;
    return false;
  }
}

/// <summary>Runs Discord desktop authorization for the updater, binding the session to a device and its public key.</summary>
internal static class DiscordUpdaterLogin
{
  /// <summary>
  /// Runs the whole exchange under one three-minute cap. It connects to the client, calls the start
  /// action with the verifier hash and device details, authorizes with the returned client ID, then
  /// sends the code and verifier in the finish action. If no client is found, the method fails
  /// before any network call.
  /// </summary>
  internal static async Task<(string Token, string Tier)> AuthorizeAsync(string deviceId, string publicKey, string fingerprint, CancellationToken cancellationToken)
  {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(TimeSpan.FromMinutes(3));
    var token = timeout.Token;
    using var pipe = await DiscordDesktopAuth.ConnectAsync(token);
    // The verifier is 32 random bytes written as 64 uppercase hex characters. The challenge sent
    // first is the lowercase hex SHA-256 of its UTF-8 bytes, and only the finish call reveals the
    // verifier itself.
    string verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    string challenge = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    using var start = await http.PostAsJsonAsync("https://updater.example/auth/discord/native", new { action = "start", code_challenge = challenge, device_id = deviceId, public_key = publicKey, fingerprint }, cancellationToken);
    start.EnsureSuccessStatusCode();
    using var challenge_json = JsonDocument.Parse(await start.Content.ReadAsStringAsync(token));
    string? clientId = challenge_json.RootElement.GetProperty("clientId").GetString();
    string? challengeToken = challenge_json.RootElement.GetProperty("challenge").GetString();
    // Missing fields throw from GetProperty, while blank ones become an IOException.
    if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(challengeToken)) throw new IOException("Invalid Discord desktop authorization challenge.");
    string code = await DiscordDesktopAuth.AuthorizeAsync(pipe, clientId, ["rpc", "identify"], token);
    // Everything after a code exists goes through CompleteSessionAsync, so a failed finish is
    // reported as retryable rather than triggering browser sign-in.
    return await DiscordDesktopAuth.CompleteSessionAsync(async () =>
    {
      using var finish = await http.PostAsJsonAsync("https://updater.example/auth/discord/native", new { action = "finish", device = challengeToken, verifier, code }, cancellationToken);
      finish.EnsureSuccessStatusCode();
      using var json = JsonDocument.Parse(await finish.Content.ReadAsStringAsync(token));
      string session = json.RootElement.GetProperty("token").GetString() ?? "";
      string tier = json.RootElement.GetProperty("tier").GetString() ?? "";
      // Only a non-blank token and one of the five known tier names are accepted; for example,
      // tier Tier4 or an empty token is rejected.
      if (string.IsNullOrWhiteSpace(session) || tier is not ("Free" or "Tier0" or "Tier1" or "Tier2" or "Tier3")) throw new IOException("Invalid Discord updater session.");
      return (session, tier);
    }, cancellationToken);
  }
}

/// <summary>Opens an authorization URL in the default browser and tries to bring its window to the foreground.</summary>
internal static class BrowserAuthorization
{
  private delegate bool WindowCallback(IntPtr window, IntPtr state);

  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
  private static extern int AssocQueryString(uint flags, uint kind, string association, string? extra, StringBuilder value, ref uint length);
  [DllImport("user32.dll")]
  private static extern bool EnumWindows(WindowCallback callback, IntPtr state);
  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")]
  private static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  /// <summary>
  /// Launches url through the shell, then for up to 40 rounds of 200 ms (about eight seconds)
  /// gathers windows of the launched process and of the default browser executable. It returns once
  /// one of them is in the foreground, and after the last round it returns without error.
  /// </summary>
  internal static async Task OpenAsync(string url, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    // Resolved before launch; null disables the browser-name search, leaving only the launched
    // process.
    string? browser = DefaultBrowserName();
    // Process.Start can return null when the shell reuses a running process, which is why launched
    // is null-checked below.
    using var launched = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    // Windows can refuse foreground rights to the browser's window; keep trying to focus it for a while.
    for (int attempt = 0; attempt < 40; attempt++)
    {
      await Task.Delay(200, token);
      var candidates = new List<IntPtr>();
      // Try the launched process first; many browsers hand off to an already running process.
      if (launched is not null)
        try { launched.Refresh(); if (!launched.HasExited && launched.MainWindowHandle != 0) candidates.Add(launched.MainWindowHandle); }
        catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
      if (browser is not null)
      {
        var owners = new HashSet<uint>();
        foreach (var process in Process.GetProcessesByName(browser))
          using (process) owners.Add((uint)process.Id);
        EnumWindows((window, _) =>
        {
          GetWindowThreadProcessId(window, out uint owner);
          // Only visible or minimized windows of the default browser are candidates.
          if (owners.Contains(owner) && (IsWindowVisible(window) || IsIconic(window))) candidates.Add(window);
          return true;
        }, 0);
      }
      IntPtr current = GetForegroundWindow();
      // A candidate already in the foreground ends the loop without changing focus.
      if (candidates.Contains(current)) return;
      // Reuses DiscordDesktopAuth.TryFocusWindow, including its thread-input and topmost fallback.
      foreach (var window in candidates.Distinct())
        if (DiscordDesktopAuth.TryFocusWindow(window)) return;
    }
  }

  // Executable name of the default https handler, or null.
  private static string? DefaultBrowserName()
  {
    // Two-call pattern: the first call, with a null buffer, only reports the needed size in
    // characters, and a size of zero or over 32768 yields null.
    uint size = 0; AssocQueryString(0x00001000, 2, "https", "open", null, ref size); // A_EXE
    if (size is 0 or > 32768) return null;
    var value = new StringBuilder((int)size);
    // Only a zero return counts as success. The full path is reduced to the file name without
    // extension, matching what Process.GetProcessesByName expects; for example,
    // C:\Apps\browser.exe becomes browser.
    return AssocQueryString(0x00001000, 2, "https", "open", value, ref size) == 0 ? Path.GetFileNameWithoutExtension(value.ToString()) : null;
  }
}

/// <summary>
/// Expected path, byte size and SHA-256 text of one archive entry.
/// </summary>
internal sealed record ArchiveEntrySpec(string Path, long Size, string Sha256);

/// <summary>Metadata for an installation archive.</summary>
internal sealed class InstallationArchiveInfo
{
  public string Url { get; set; } = "";
  public long Size { get; set; }
  public string Sha256 { get; set; } = "";
}
