using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PoE2Tool.Shared;

namespace PoE2Tool.Tests;

public class SharedAuthorizationTests
{
    // Bounds every read so that a broken rule fails the test instead of hanging it.
    private readonly CancellationToken _token = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// A generic desktop failure always falls back to the browser. A declined consent falls back
    /// only with the flag set. Completion failures and caller cancellation never fall back and
    /// rethrow the original exception.
    /// </summary>
    [Theory]
    [InlineData("unavailable", false, true)]
    [InlineData("declined", false, false)]
    [InlineData("declined", true, true)]
    [InlineData("completion", true, false)]
    [InlineData("cancelled", true, false)]
    public async Task RunPreferredAsync_OpensBrowserOnlyWhenDesktopIsUnavailableOrConsentMayFallBack(string failure, bool browserOnConsentCancelled, bool browserUsed)
    {
        using var caller = new CancellationTokenSource();
        // Only the last case is tied to the caller's token, which is cancelled below.
        Exception error = failure switch
        {
            "unavailable" => new IOException(),
            "declined" => new DiscordConsentCancelledException(),
            "completion" => new DiscordSessionCompletionException(new IOException()),
            _ => new OperationCanceledException(caller.Token),
        };
        if (failure == "cancelled") caller.Cancel();
        var statuses = new List<string>();
        var run = DiscordDesktopAuth.RunPreferredAsync(_ => Task.FromException<string>(error), _ => Task.FromResult("browser"), caller.Token, statuses.Add, browserOnConsentCancelled);
        if (browserUsed)
        {
            Assert.Equal("browser", await run);
            // A fallback reports exactly one status message, and a rethrow reports none.
            Assert.Single(statuses);
        }
        else
        {
            Assert.Same(error, await Assert.ThrowsAnyAsync<Exception>(() => run));
            Assert.Empty(statuses);
        }
    }

    [Theory]
    [InlineData(typeof(IOException))]
    [InlineData(typeof(HttpRequestException))]
    [InlineData(typeof(JsonException))]
    [InlineData(typeof(KeyNotFoundException))]
    public async Task CompleteSessionAsync_WrapsCompletionFailures(Type failure)
    {
        var error = (Exception)Activator.CreateInstance(failure)!;
        // Each of these failures is wrapped, with the original kept as the inner exception.
        var thrown = await Assert.ThrowsAsync<DiscordSessionCompletionException>(() => DiscordDesktopAuth.CompleteSessionAsync<string>(() => throw error, CancellationToken.None));
        Assert.Same(error, thrown.InnerException);
    }

    [Fact]
    public async Task CompleteSessionAsync_KeepsCallerCancellation()
    {
        using var caller = new CancellationTokenSource();
        caller.Cancel();
        var error = new OperationCanceledException(caller.Token);
        // Cancellation on the caller's own token passes through unwrapped.
        Assert.Same(error, await Assert.ThrowsAsync<OperationCanceledException>(() => DiscordDesktopAuth.CompleteSessionAsync<string>(() => throw error, caller.Token)));
    }

    [Fact]
    public async Task WriteAsync_SendsLittleEndianHeaderThenJson()
    {
        var (peer, app) = await ConnectAsync();
        using (peer) using (app)
        {
            await DiscordDesktopAuth.WriteAsync(app, 1, new { cmd = "AUTHORIZE" }, _token);
            // 27 bytes = 8-byte header + 19 bytes of JSON.
            var frame = new byte[27];
            await peer.ReadExactlyAsync(frame, _token);
            // Opcode 1, then length 19, each as a 4-byte little-endian integer.
            Assert.Equal([1, 0, 0, 0, 19, 0, 0, 0], frame[..8]);
            Assert.Equal("{\"cmd\":\"AUTHORIZE\"}", Encoding.UTF8.GetString(frame, 8, 19));
        }
    }

    [Fact]
    public async Task ReadAsync_AnswersPingWithSamePayloadAndReturnsNextCommand()
    {
        var (peer, app) = await ConnectAsync();
        using (peer) using (app)
        {
            var read = DiscordDesktopAuth.ReadAsync(app, _token);
            await SendAsync(peer, 3, "ping-7");
            // A ping (opcode 3) is answered with opcode 4 and the same payload. ReadAsync keeps
            // reading and returns the next frame instead.
            Assert.Equal((4, "ping-7"), await ReceiveAsync(peer));
            await SendAsync(peer, 1, "{\"evt\":\"READY\"}");
            using var ready = await read;
            Assert.Equal("READY", ready.RootElement.GetProperty("evt").GetString());
        }
    }

    [Fact]
    public async Task ReadAsync_FailsWhenDiscordCloses()
    {
        var (peer, app) = await ConnectAsync();
        using (app)
        {
            var read = DiscordDesktopAuth.ReadAsync(app, _token);
            // A close frame (opcode 2) makes the read fail rather than return.
            using (peer) await SendAsync(peer, 2, "{\"code\":1000}");
            await Assert.ThrowsAsync<IOException>(() => read);
        }
    }

    [Fact]
    public async Task ReadAsync_RefusesFramesOverOneMiB()
    {
        var (peer, app) = await ConnectAsync();
        using (app)
        {
            var read = DiscordDesktopAuth.ReadAsync(app, _token);
            // Exactly 1 MiB, quotes included, is still a valid frame.
            await SendAsync(peer, 1, "\"" + new string('x', 1_048_574) + "\"");
            using (var largest = await read) Assert.Equal(1_048_574, largest.RootElement.GetString()!.Length);

            read = DiscordDesktopAuth.ReadAsync(app, _token);
            // The header alone announces 1,048,577 bytes, one over the limit, and no payload
            // follows.
            using (peer) await peer.WriteAsync(Header(1, 1_048_577), _token);
            await Assert.ThrowsAsync<IOException>(() => read);
        }
    }

    [Fact]
    public async Task AuthorizeAsync_ReturnsCodeOfReplyWithOwnNonce()
    {
        var (peer, app) = await ConnectAsync();
        using (peer) using (app)
        {
            var authorize = DiscordDesktopAuth.AuthorizeAsync(app, "42", ["rpc", "identify"], _token);
            string nonce = await AcceptAuthorizeAsync(peer);
            // A reply carrying another nonce is skipped, not taken as the answer.
            await SendAsync(peer, 1, "{\"nonce\":\"other\",\"data\":{\"code\":\"stale\"}}");
            await SendAsync(peer, 1, "{\"nonce\":\"" + nonce + "\",\"data\":{\"code\":\"fresh\"}}");
            Assert.Equal("fresh", await authorize);
        }
    }

    [Theory]
    [InlineData("\"evt\":\"ERROR\",\"data\":{\"code\":5000,\"message\":\"OAuth2 Error: access_denied\"}", typeof(DiscordConsentCancelledException))]
    [InlineData("\"evt\":\"ERROR\",\"data\":{\"code\":4000,\"message\":\"Invalid client ID\"}", typeof(IOException))]
    [InlineData("\"data\":{}", typeof(KeyNotFoundException))]
    [InlineData("\"data\":{\"code\":\" \"}", typeof(IOException))]
    public async Task AuthorizeAsync_RefusesErrorsAndMissingCode(string reply, Type expected)
    {
        var (peer, app) = await ConnectAsync();
        using (peer) using (app)
        {
            var authorize = DiscordDesktopAuth.AuthorizeAsync(app, "42", ["rpc", "identify"], _token);
            string nonce = await AcceptAuthorizeAsync(peer);
            await SendAsync(peer, 1, "{\"nonce\":\"" + nonce + "\"," + reply + "}");
            await Assert.ThrowsAsync(expected, () => authorize);
        }
    }

    // Plays Discord's side of the handshake and returns the nonce of the AUTHORIZE command.
    private async Task<string> AcceptAuthorizeAsync(Stream peer)
    {
        // The handshake is opcode 0 with version and client id. AUTHORIZE is only sent after READY
        // arrives.
        Assert.Equal((0, "{\"v\":1,\"client_id\":\"42\"}"), await ReceiveAsync(peer));
        await SendAsync(peer, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
        var (opcode, json) = await ReceiveAsync(peer);
        using var command = JsonDocument.Parse(json);
        Assert.Equal(1, opcode);
        Assert.Equal("AUTHORIZE", command.RootElement.GetProperty("cmd").GetString());
        // Comparing raw text also checks property order and scope order.
        Assert.Equal("{\"client_id\":\"42\",\"scopes\":[\"rpc\",\"identify\"]}", command.RootElement.GetProperty("args").GetRawText());
        return command.RootElement.GetProperty("nonce").GetString()!;
    }

    // A connected duplex pipe: the code under test uses one end, the test plays Discord on the other.
    private static async Task<(NamedPipeServerStream Peer, NamedPipeClientStream App)> ConnectAsync()
    {
        string name = "poe2tool-test-" + Guid.NewGuid().ToString("N");
        // The pipe allows one instance and uses asynchronous I/O so that both ends can await.
        var peer = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var app = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends must connect at the same time, or each would wait for the other.
        await Task.WhenAll(peer.WaitForConnectionAsync(), app.ConnectAsync());
        return (peer, app);
    }

    private static byte[] Header(int opcode, int length)
    {
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), length);
        return header;
    }

    private async Task SendAsync(Stream peer, int opcode, string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        await peer.WriteAsync(Header(opcode, bytes.Length), _token);
        await peer.WriteAsync(bytes, _token);
    }

    private async Task<(int Opcode, string Payload)> ReceiveAsync(Stream peer)
    {
        var header = new byte[8];
        await peer.ReadExactlyAsync(header, _token);
        // The payload length is the second little-endian integer of the header.
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await peer.ReadExactlyAsync(payload, _token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(payload));
    }
}
