/*
 * Sets up a direct TCP link between two clients. The answering side listens on an ephemeral port
 * and advertises its IPv4 addresses plus loopback, and the offering side races connections to all
 * of them. Each new link first swaps a hello and an acknowledgement under a key built from the
 * session id and salt. Start then runs a receive loop that raises events and a send loop that
 * drains the outbox. SetDataKey switches reads at once and queues a marker so writes switch in
 * order, and Close completes the outbox, cancels the token and closes the socket and listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// İki istemci arasında görüntü akışının TCP üzerinden doğrudan geçtiği yol.
/// WebRTC'nin aksine yol keşfi ayrı bir servere ihtiyaç duymaz: teklifi
/// yanıtlayan taraf yerel adreslerini ve dinlediği TCP portunu paylaşır,
/// teklifi yapan taraf bu adreslere bağlanır. Sunucu hiçbir görüntü baytını
/// göndermez. Sıra numaralı çerçeveler <see cref="DirectChannelCrypto"/> (AES-256-GCM)
/// ile şifrelenip bütünlük doğrulanarak iletilir. The handshake key comes from the session
/// id and the offer's salt, which the signaling server sees; <see cref="SetDataKey"/> then
/// moves both directions to the key that authentication derived from the password.
/// </summary>
public sealed class DirectTcpPeer : IRtcPeer, IDisposable
{
    /// <summary>
    /// One timeout covers the whole race of connection attempts, not each address separately,
    /// because all attempts share one token.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The offerer sends HelloBytes and expects exactly HelloAckBytes back; a payload of any other
    /// content makes that side drop the socket.
    /// </summary>
    private static readonly byte[] HelloBytes = Encoding.ASCII.GetBytes("AC-DIRECT-1");
    private static readonly byte[] HelloAckBytes = Encoding.ASCII.GetBytes("AC-DIRECT-OK");
    /// <summary>Not sent: marks the place in the outbox from which writes use a new key.</summary>
    private const FrameKind KeySwitch = (FrameKind)byte.MaxValue;

    private readonly string _sessionId;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Single consumer is SendLoopAsync, so items are written in the order added; this ordering is
    /// what lets a KeySwitch marker take effect exactly between two queued messages.
    /// </summary>
    private readonly BlockingCollection<(FrameKind Kind, byte[] Payload)> _outbox = new();
    private TcpListener _listener;
    private TcpClient _socket;
    /// <summary>
    /// Stays empty until CreateOfferAsync or CreateAnswerAsync sets it; both sides must hold the
    /// same salt before any key is derived.
    /// </summary>
    private byte[] _salt = Array.Empty<byte>();
    /// <summary>
    /// After SetDataKey this holds the read channel only; the send loop keeps its own writer, and
    /// AcceptAsync stops looping once this is set.
    /// </summary>
    private FramedMessageStream _channel;
    private bool _isInitiator;
    /// <summary>
    /// Counts bytes queued or being written; raised in Enqueue before adding and lowered by the
    /// send loop only after the write finishes.
    /// </summary>
    private long _pendingBytes;

    /// <summary>Karşı tarafa gönderilen teklif kaydı: tür ve tuz.</summary>
    private sealed record Offer(string Kind, string Salt);

    /// <summary>Teklifi alan tarafın adresleri, portu ve tuz.</summary>
    private sealed record Answer(string Kind, string[] Addresses, int Port, string Salt);

    public DirectTcpPeer(string sessionId)
    {
        _sessionId = sessionId;
    }

    /// <summary>
    /// Subscriptions to these two events are ignored and they are never raised.
    /// </summary>
    public event Action<string> IceCandidateGenerated { add { } remove { } }
    public event Action Connected;
    public event Action Closed;
    public event Action<string> DataMessageReceived;
    public event Action<byte[]> BinaryMessageReceived;
    public event Action<CapturedFrame> FrameReceived { add { } remove { } }

    public long BufferedAmount => Interlocked.Read(ref _pendingBytes);
    public long PendingBytes => BufferedAmount;

    public Task<string> CreateOfferAsync()
    {
        // 16 random bytes become the shared salt; the answerer echoes them back unchanged.
        _salt = RandomNumberGenerator.GetBytes(16);
        var offer = new Offer("direct-tcp", Convert.ToBase64String(_salt));
        return Task.FromResult(JsonSerializer.Serialize(offer));
    }

    public Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        var offer = JsonSerializer.Deserialize<Offer>(remoteOfferSdp);
        if (offer?.Kind != "direct-tcp")
            throw new InvalidOperationException("Doğrudan TCP teklifi değil.");

        _salt = Convert.FromBase64String(offer.Salt);
        // Port 0 lets the operating system pick a free port, which is read back on the next step
        // and put into the answer.
        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Accepting runs in the background so the answer can be returned to signaling immediately.
        _ = AcceptAsync(_listener, _cts.Token);

        var answer = new Answer("direct-tcp", LocalAddresses().ToArray(), port, offer.Salt);
        return Task.FromResult(JsonSerializer.Serialize(answer));
    }

    /// <summary>
    /// Yanıttaki tüm adreslere paralel bağlanmayı dener; doğru adresi ayrıca
    /// seçmeye gerek yok. El sıkışmayı ilk tamamlayan kazanır, diğer denemeler
    /// iptal edilir ve ellerindeki soketler atılır.
    /// </summary>
    public async Task ApplyAnswerAsync(string remoteAnswerSdp)
    {
        if (!await TryApplyAnswerAsync(remoteAnswerSdp))
            throw new InvalidOperationException("Doğrudan TCP bağlantısı kurulamadı.");
    }

    public async Task<bool> TryApplyAnswerAsync(string remoteAnswerSdp)
    {
        var answer = JsonSerializer.Deserialize<Answer>(remoteAnswerSdp);
        if (answer?.Kind != "direct-tcp")
            return false;

        // Cancels after three seconds, or explicitly once one attempt wins, stopping every pending
        // connect or handshake.
        using var attemptCts = new CancellationTokenSource(ConnectTimeout);
        var attempts = answer.Addresses.Select(
            address => TryConnectAsync(address, answer.Port, attemptCts.Token)).ToList();

        while (attempts.Count > 0)
        {
            // Example: with addresses A, B and loopback, if B finishes its handshake first, A and
            // loopback are cancelled, awaited and disposed; attempts that return null are simply
            // skipped.
            var finished = await Task.WhenAny(attempts);
            attempts.Remove(finished);
            // Cannot throw, because TryConnectAsync catches every exception and returns null
            // instead.
            var result = await finished;
            if (result == null)
                continue;

            attemptCts.Cancel();
            // A loser may still finish its handshake before seeing cancellation, so each is
            // awaited and any client it holds is disposed.
            await DisposeLosersAsync(attempts);
            // Passing the handshake channel keeps the crypto instance whose counter already
            // advanced for the hello; deriving a fresh one from the same inputs would start the
            // counter again and repeat a nonce.
            Start(result.Value.Client, isInitiator: true, channel: result.Value.Channel);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs after cancellation, so each remaining task ends either with null or with a connected
    /// client that must be released.
    /// </summary>
    private static async Task DisposeLosersAsync(List<Task<(TcpClient Client, FramedMessageStream Channel)?>> attempts)
    {
        foreach (var loser in attempts)
        {
            try
            {
                var result = await loser;
                result?.Client.Dispose();
            }
            catch
            {
                // Başarısız deneme kendi soketini zaten kapattı.
            }
        }
    }

    private async Task<(TcpClient Client, FramedMessageStream Channel)?> TryConnectAsync(string address, int port, CancellationToken token)
    {
        var client = new TcpClient();
        try
        {
            // Parse errors, refusals and cancellation all land in the catch below, which disposes
            // the client.
            await client.ConnectAsync(IPAddress.Parse(address), port, token);
            client.NoDelay = true;
            EnableKeepAlive(client);
            // The initiator flag gives direction tag 1 here and 2 on the accepting side, so the
            // two directions never share a nonce under this key.
            var channel = new FramedMessageStream(client.GetStream(), DirectChannelCrypto.Derive(_sessionId, _salt, isInitiator: true));
            await channel.WriteAsync(FrameKind.Text, HelloBytes, token);
            var reply = await channel.ReadAsync(token);
            // A null reply or any bytes other than the acknowledgement count as a failed attempt.
            if (reply == null || !reply.Value.Payload.AsSpan().SequenceEqual(HelloAckBytes))
            {
                client.Dispose();
                return null;
            }
            return (client, channel);
        }
        catch (Exception)
        {
            client.Dispose();
            return null;
        }
    }

    /// <summary>
    /// With these values an idle connection is probed after 30 seconds, then every 5 seconds, and
    /// is given up after 5 unanswered probes, about 55 seconds in all.
    /// </summary>
    private static void EnableKeepAlive(TcpClient client)
    {
        try
        {
            var socket = client.Client;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
#pragma warning disable CA1416
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
#pragma warning restore CA1416
        }
        catch (Exception)
        {
            // Bazı platformlarda seçenekler desteklenmez; varsayılan ayarla sürer.
        }
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            // Keeps accepting until one connection passes the hello or the token is cancelled; a
            // bad caller does not stop the listener.
            while (!token.IsCancellationRequested && _channel == null)
            {
                var socket = await listener.AcceptTcpClientAsync(token);
                socket.NoDelay = true;
                EnableKeepAlive(socket);
                var channel = new FramedMessageStream(socket.GetStream(), DirectChannelCrypto.Derive(_sessionId, _salt, isInitiator: false));
                try
                {
                    var hello = await channel.ReadAsync(token);
                    // Wrong or missing hello: only this socket is dropped and the loop waits for
                    // the next one.
                    if (hello == null || !hello.Value.Payload.AsSpan().SequenceEqual(HelloBytes))
                    {
                        socket.Dispose();
                        continue;
                    }
                    await channel.WriteAsync(FrameKind.Text, HelloAckBytes, token);
                    // The accepted channel is reused for the same counter reason as on the
                    // initiator side; returning then reaches the finally block, which stops the
                    // listener.
                    Start(socket, isInitiator: false, channel: channel);
                    return;
                }
                catch (Exception)
                {
                    socket.Dispose();
                }
            }
        }
        catch (Exception)
        {
            // Dinleme bozuldu veya iptal edildi; gönüllü özellik.
        }
        finally
        {
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Lists IPv4 unicast addresses of interfaces that are up, skipping loopback there, and appends
    /// loopback once at the end.
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address.Address))
                {
                    yield return address.Address.ToString();
                }
            }
        }
        // Aynı cihaz üzerindeki iki kimlik birbirini loopback üzerinden bulsun.
        yield return IPAddress.Loopback.ToString();
    }

    private void Start(TcpClient socket, bool isInitiator, FramedMessageStream channel = null)
    {
        _socket = socket;
        _isInitiator = isInitiator;
        // Both current callers pass a channel; the fallback derives a new one from the session id
        // and salt.
        _channel = channel ?? new FramedMessageStream(socket.GetStream(), DirectChannelCrypto.Derive(_sessionId, _salt, isInitiator));
        // Both loops start on the thread pool before Connected is raised.
        _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        _ = Task.Run(() => SendLoopAsync(_cts.Token));
        Connected?.Invoke();
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Reads the field on every iteration, so a channel installed by SetDataKey is used
                // from the next message on; null ends the loop.
                var message = await _channel.ReadAsync(token);
                if (message == null)
                    break;
                // Every kind other than Binary is decoded as UTF-8 text.
                if (message.Value.Kind == FrameKind.Binary)
                    BinaryMessageReceived?.Invoke(message.Value.Payload);
                else
                    DataMessageReceived?.Invoke(Encoding.UTF8.GetString(message.Value.Payload));
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Raised whenever the receive loop exits, whether from end of stream, an error or
            // cancellation.
            Closed?.Invoke();
        }
    }

    private async Task SendLoopAsync(CancellationToken token)
    {
        try
        {
            // A local writer keeps writes on the old key until the KeySwitch marker is dequeued,
            // even though SetDataKey already replaced the read channel.
            var writer = _channel;
            foreach (var (kind, payload) in _outbox.GetConsumingEnumerable(token))
            {
                if (kind == KeySwitch)
                {
                    // The marker's payload is the new key; it was never counted in _pendingBytes,
                    // so continue skips the decrement.
                    writer = new FramedMessageStream(_socket.GetStream(), DirectChannelCrypto.FromKey(payload, _isInitiator));
                    continue;
                }
                await writer.WriteAsync(kind, payload, token);
                // Yazma bittikten sonra düşür: BufferedAmount'a bakan gönderici
                // yazılmakta olan yükü de hesaba katar.
                Interlocked.Add(ref _pendingBytes, -payload.Length);
            }
        }
        catch (Exception)
        {
        }
    }

    public void SendData(string message)
    {
        Enqueue(FrameKind.Text, Encoding.UTF8.GetBytes(message));
    }

    public void SendBinary(byte[] payload)
    {
        Enqueue(FrameKind.Binary, payload);
    }

    private void Enqueue(FrameKind kind, byte[] payload)
    {
        // After Close, sends are dropped silently.
        if (_outbox.IsAddingCompleted)
            return;
        try
        {
            // Gönderme döngüsü öğeyi hemen alıp sayacı düşürebileceği için
            // BufferedAmount kuyruğa eklemeden önce artırılır.
            Interlocked.Add(ref _pendingBytes, payload.Length);
            _outbox.Add((kind, payload));
        }
        catch (Exception)
        {
            // Adding can still fail if Close runs between the check and Add; the early increment
            // is undone.
            Interlocked.Add(ref _pendingBytes, -payload.Length);
        }
    }

    /// <summary>
    /// Reads switch at once, since the key is set between two received messages; writes switch
    /// behind what is already queued, such as the host's auth.result.
    /// </summary>
    public void SetDataKey(byte[] key)
    {
        // Ignored before a connection exists or after Close.
        if (_channel == null || _outbox.IsAddingCompleted)
            return;
        // Replaces the read channel at once on the same network stream.
        _channel = new FramedMessageStream(_socket.GetStream(), DirectChannelCrypto.FromKey(key, _isInitiator));
        // Queued behind anything already waiting, so those messages still go out under the
        // handshake key.
        try { _outbox.Add((KeySwitch, key)); } catch (InvalidOperationException) { }
    }

    public void AddIceCandidate(string candidateJson)
    {
    }

    public void SendFrame(CapturedFrame frame)
    {
    }

    public void Close()
    {
        // Completing the outbox ends the send loop's enumeration, and cancelling stops the receive
        // loop and any pending accept.
        try { _outbox.CompleteAdding(); } catch { }
        _cts.Cancel();
        try { _socket?.Close(); } catch { }
        try { _listener?.Stop(); } catch { }
    }

    public void Dispose()
    {
        Close();
        // Close runs first so both loops are stopped before the socket, token source and outbox
        // are released.
        _socket?.Dispose();
        _cts.Dispose();
        _outbox.Dispose();
    }

    /// <summary>
    /// Testler için verilen adresler, port ve tuzla teklifi yanıtlayan tarafın
    /// göndereceği yanıt dizgesini üretir.
    /// </summary>
    public static string BuildAnswerForTest(string[] addresses, int port, byte[] salt)
    {
        // Produces the same JSON shape that CreateAnswerAsync returns, for feeding
        // TryApplyAnswerAsync directly.
        return JsonSerializer.Serialize(new Answer("direct-tcp", addresses, port, Convert.ToBase64String(salt)));
    }
}
