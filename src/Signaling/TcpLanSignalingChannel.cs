/*
 * Exchanges signaling messages over one LAN TCP connection, either by listening as host or by
 * connecting to an address. Each message is one JSON line: SendAsync writes a line under a lock,
 * and a background loop reads lines, skips any that do not parse and raises MessageReceived for
 * the rest. Both roles share the same client, writer and cancellation source. The writer exists
 * only after a connection is made, so sends before that are dropped.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Signaling;

public sealed class TcpLanSignalingChannel : ILanSignalingChannel
{
    private TcpListener? _listener;
    private TcpClient? _client;
    private StreamWriter? _writer;
    private readonly CancellationTokenSource _cts = new();

    public event Action<SignalMessage>? MessageReceived;

    // Eşzamanlı SendAsync çağrıları tek StreamWriter'a yazınca JSON satırları
    // iç içe geçebilir — aynı anda yalnız bir mesaj yazılır.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public void StartHost(int port)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        // AcceptTcpClientAsync runs once, so only the first incoming client is used.
        _ = Task.Run(async () =>
        {
            try
            {
                // The token lets Dispose abort a pending accept; the resulting
                // OperationCanceledException is treated as a normal shutdown.
                _client = await _listener.AcceptTcpClientAsync(_cts.Token);
                BeginReadLoop(_client);
            }
            catch (Exception ex) when (IsExpectedShutdown(ex))
            {
                // Normal uygulama kapanışı.
            }
        });
    }

    public async Task ConnectAsync(string ip, int port)
    {
        _client = new TcpClient();
        // IPAddress.Parse needs a literal IP address; a host name throws FormatException.
        await _client.ConnectAsync(IPAddress.Parse(ip), port);
        BeginReadLoop(_client);
    }

    private void BeginReadLoop(TcpClient client)
    {
        var stream = client.GetStream();
        // AutoFlush pushes each line onto the socket as soon as it is written instead of leaving
        // it buffered.
        _writer = new StreamWriter(stream) { AutoFlush = true };
        _ = Task.Run(async () =>
        {
            try
            {
                using var reader = new StreamReader(stream);
                // Ends when the peer closes the stream (ReadLineAsync returns null) or on
                // cancellation, which is checked only between lines; a read already in progress
                // ends when Dispose closes the client and the resulting exception is filtered
                // below.
                while (!_cts.IsCancellationRequested && await reader.ReadLineAsync() is { } line)
                {
                    SignalMessage? m;
                    try
                    {
                        m = JsonSerializer.Deserialize<SignalMessage>(line);
                    }
                    catch (JsonException)
                    {
                        // A line that is not valid JSON is skipped, so one bad line does not end
                        // the loop; a line of JSON null deserializes to null and is skipped below.
                        continue;
                    }

                    if (m is not null) MessageReceived?.Invoke(m);
                }
            }
            catch (Exception ex) when (IsExpectedShutdown(ex))
            {
                // Normal bağlantı kapanması.
            }
        });
    }

    public async Task SendAsync(SignalMessage m)
    {
        // Until a connection exists there is no writer, and the message is silently dropped.
        if (_writer == null) return;
        await _sendLock.WaitAsync();
        try
        {
            await _writer.WriteLineAsync(JsonSerializer.Serialize(m));
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancel first so the loops see the request, then close the socket and listener to unblock
        // any pending accept or read.
        _cts.Cancel();
        _client?.Dispose();
        _listener?.Stop();
        _cts.Dispose();
        _sendLock.Dispose();
    }

    private static bool IsExpectedShutdown(Exception ex)
    {
        // These are the exception types that closing the socket or cancelling produces; the loops'
        // filters let any other exception through.
        return ex is IOException or SocketException or ObjectDisposedException
            or OperationCanceledException;
    }
}
