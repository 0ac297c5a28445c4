/*
 * Lets a caller pause, resume and cancel a stream copy. Pause creates a pending task that
 * WaitAsync awaits before and after every read. Resume completes that task, and Cancel ends any
 * wait or read through the shared token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PoE2Tool.Setup;

internal sealed class DownloadControl : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private TaskCompletionSource? _resume;

    public CancellationToken Token => _cancellation.Token;
    public bool IsPaused => _resume is not null;

    /// <summary>
    /// Repeated pauses reuse the same pending task, so a single Resume releases everything waiting
    /// on it.
    /// </summary>
    public void Pause() => _resume ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    public void Resume()
    {
        var completion = _resume;
        _resume = null;
        completion?.TrySetResult();
    }
    public Task WaitAsync()
    {
        Token.ThrowIfCancellationRequested();
        return _resume?.Task.WaitAsync(Token) ?? Task.CompletedTask;
    }
    public void Cancel() => _cancellation.Cancel();

    public async Task CopyAsync(Stream source, Stream destination, Action<long>? progress = null)
    {
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            await WaitAsync();
            var count = await source.ReadAsync(buffer, Token);
            // Checked again after the read, so a pause or cancel issued during a slow read takes
            // effect before those bytes are written.
            await WaitAsync();
            if (count == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, count), Token);
            total += count;
            progress?.Invoke(total);
        }
        await destination.FlushAsync(Token);
    }

    public void Dispose() => _cancellation.Dispose();
}
