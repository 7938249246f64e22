using RemoteDesktop.Core.Rtc;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// <see cref="DualTransportPeer"/> en hızlı olanı seçer:
/// (1) Doğrudan TCP — aynı ağdakiler
/// (2) Ardından WebRTC veri kanalı — farklı ağlardaki eşler
/// (3) Arkaplanda relay yapısı (yalnızca bekleme süresi içinde başka bir yol kazanmazsa etkinleştirilir)
/// (4) İsteğe bağlı UDP P2P yolu
/// Gelen ilk gerçek mesaj kazanan yolu kesinleştirir; diğer yollar kapatılır.
/// </summary>
public sealed class DualTransportPeer : IRtcPeer, IDisposable
{
    private readonly DirectTcpPeer _direct;
    private readonly IRtcPeer _fallback;
    private readonly ServerRelayPeer? _relay;
    private readonly IRtcPeer? _udp;
    /// <summary>Relay etkinleştirilmeden önceki bekleme süresi. Bu sürede başka bir yol kazanırsa relay hiçbir zaman etkinleştirilmez.</summary>
    public const int DefaultRelayGraceMs = 7000;
    /// <summary>UDP bağlandıktan sonra sunucu relay'e tanınan süre; bu sürede karar verilmezse UDP kazanır.</summary>
    private const int UdpRelayFallbackMs = 3000;

    /// <summary>
    /// Volatile because Send*, BufferedAmount and the Closed handler read it from other threads
    /// without a lock.
    /// </summary>
    private volatile IRtcPeer? _winner;
    /// <summary>
    /// 0 until some path has raised Connected; Win and AcceptInbound both claim it with
    /// Interlocked.Exchange, so Connected fires at most once.
    /// </summary>
    private int _decided;

    /// <summary>
    /// Set by the first inbound message on any path; after that only the winner's messages pass and
    /// the losers are closed.
    /// </summary>
    private int _confirmed;

    /// <summary>
    /// Guards _winner, ActiveTransport and _dataKey, which Win, AcceptInbound and SetDataKey set
    /// from different threads.
    /// </summary>
    private readonly object _winLock = new();
    /// <summary>The data key last set, handed on to a path that takes over afterwards.</summary>
    private byte[]? _dataKey;

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<byte[]>? BinaryMessageReceived;
    public event Action<RemoteDesktop.Core.Capture.CapturedFrame>? FrameReceived;

    /// <summary>Hangi etkin aktarım ("doğrudan TCP" / "sunucu relay" / "WebRTC" / "UDP P2P").</summary>
    public string ActiveTransport { get; private set; } = "(henüz yok)";

    public DualTransportPeer(string sessionId, IRtcPeer fallback, ServerRelayPeer? relay = null, int relayGraceMs = DefaultRelayGraceMs, IRtcPeer? udp = null)
    {
        _direct = new DirectTcpPeer(sessionId);
        _fallback = fallback;
        _relay = relay;
        _udp = udp;

        Wire(_direct, "doğrudan TCP");
        Wire(_fallback, "WebRTC");
        if (_relay != null)
        {
            Wire(_relay, "sunucu relay");
            // Not awaited on purpose: the constructor returns at once and the relay is only
            // activated if nothing has decided within the grace period.
            ActivateRelayAfterGraceAsync(relayGraceMs);
        }
        if (_udp != null)
        {
            // UDP gets a custom handler so that, when a relay exists, it does not win immediately
            // but gives the server relay a head start.
            Wire(_udp, "UDP P2P", onConnected: () => OnUdpConnected(_udp));
        }
    }

    private async Task ActivateRelayAfterGraceAsync(int graceMs)
    {
        try { await Task.Delay(graceMs); } catch { return; }
        if (Volatile.Read(ref _decided) == 0) _relay?.Activate();
    }

    private void OnUdpConnected(IRtcPeer udp)
    {
        if (_relay != null && Volatile.Read(ref _decided) == 0)
        {
            _relay.Activate();

            // Not awaited: if the server relay has not decided within UdpRelayFallbackMs, UDP wins
            // under its fallback name.
            WinUdpRelayIfServerRelayStallsAsync(udp);
        }
        else
            Win(udp, "UDP P2P");
    }

    private async Task WinUdpRelayIfServerRelayStallsAsync(IRtcPeer udp)
    {
        try { await Task.Delay(UdpRelayFallbackMs); } catch { return; }
        if (Volatile.Read(ref _decided) == 0) Win(udp, "UDP relay (yedek)");
    }

    private void Wire(IRtcPeer peer, string name, Action? onConnected = null)
    {
        peer.Connected += onConnected ?? (() => Win(peer, name));
        // Every inbound event goes through AcceptInbound, so a message from a losing path is
        // dropped rather than forwarded.
        peer.DataMessageReceived += m => { if (AcceptInbound(peer, name)) DataMessageReceived?.Invoke(m); };
        peer.BinaryMessageReceived += b => { if (AcceptInbound(peer, name)) BinaryMessageReceived?.Invoke(b); };
        peer.FrameReceived += f => { if (AcceptInbound(peer, name)) FrameReceived?.Invoke(f); };
        peer.Closed += () =>
        {
            // Only the winner's close is surfaced; closing losers in CloseLosers must not report
            // the whole connection as closed.
            if (ReferenceEquals(_winner, peer)) Closed?.Invoke();
        };
        peer.IceCandidateGenerated += c => IceCandidateGenerated?.Invoke(c);
    }

    /// <summary>İlk gelen gerçek mesajın yolunu kazanan olarak kesinleştirir ve diğer yolları kapatır; sonraki mesajlar yalnızca kazanan yoldan kabul edilir.</summary>
    private bool AcceptInbound(IRtcPeer peer, string name)
    {
        // Fast path after confirmation; the Exchange below settles a race between two paths
        // delivering their first message together.
        if (Volatile.Read(ref _confirmed) != 0) return ReferenceEquals(_winner, peer);
        if (Interlocked.Exchange(ref _confirmed, 1) != 0) return ReferenceEquals(_winner, peer);
        // A path may get its first message before (or without) Connected; if nothing had won yet,
        // this path wins and raises Connected here.
        bool wasWin = Interlocked.Exchange(ref _decided, 1) == 0;
        // Overrides a winner chosen by Win: the path that actually carries data takes precedence
        // over the one that connected first, and gets the data key set on that one.
        lock (_winLock)
        {
            if (_dataKey != null && !ReferenceEquals(_winner, peer)) peer.SetDataKey(_dataKey);
            _winner = peer;
            ActiveTransport = name;
        }
        CloseLosers(peer);
        if (wasWin) Connected?.Invoke();
        return true;
    }

    private void Win(IRtcPeer peer, string name)
    {
        if (Interlocked.Exchange(ref _decided, 1) != 0) return;
        lock (_winLock)
        {
            // A path whose first message came in meanwhile has already taken over and stays.
            if (_winner == null)
            {
                _winner = peer;
                ActiveTransport = name;
            }
        }
        Connected?.Invoke();
    }

    private void CloseLosers(IRtcPeer winner)
    {
        // Relay and UDP may be null when not configured, so nulls are skipped; Close exceptions
        // are swallowed so one failure does not stop the others.
        foreach (var candidate in new IRtcPeer?[] { _direct, _fallback, _relay, _udp })
        {
            if (candidate != null && !ReferenceEquals(candidate, winner))
                try { candidate.Close(); } catch { }
        }
    }

    public async Task<string> CreateOfferAsync()
    {
        var directOffer = await _direct.CreateOfferAsync();
        var fallbackOffer = await _fallback.CreateOfferAsync();
        string? udpOffer = null;
        // UDP is optional: if its offer fails the combined offer carries null and the other paths
        // still proceed.
        if (_udp != null) { try { udpOffer = await _udp.CreateOfferAsync(); } catch { } }
        return JsonSerializer.Serialize(new DualOffer(directOffer, fallbackOffer, udpOffer));
    }

    public async Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        var offer = JsonSerializer.Deserialize<DualOffer>(remoteOfferSdp)
                    ?? throw new InvalidOperationException("Geçersiz teklif.");
        string? directAnswer = null;
        // A failed direct answer leaves Direct null, which ApplyAnswerAsync treats as "use
        // WebRTC".
        try { directAnswer = await _direct.CreateAnswerAsync(offer.Direct); } catch { }
        var fallbackAnswer = await _fallback.CreateAnswerAsync(offer.Fallback);
        string? udpAnswer = null;
        if (_udp != null && offer.Udp != null) { try { udpAnswer = await _udp.CreateAnswerAsync(offer.Udp); } catch { } }
        return JsonSerializer.Serialize(new DualAnswer(directAnswer, fallbackAnswer, udpAnswer));
    }

    public async Task ApplyAnswerAsync(string remoteAnswerSdp)
    {
        var answer = JsonSerializer.Deserialize<DualAnswer>(remoteAnswerSdp)
                     ?? throw new InvalidOperationException("Geçersiz yanıt.");
        if (_udp != null && answer.Udp != null) { try { await _udp.ApplyAnswerAsync(answer.Udp); } catch { } }
        // If the direct answer applies, the WebRTC answer is never applied.
        if (answer.Direct is not null && await _direct.TryApplyAnswerAsync(answer.Direct)) return;
        await _fallback.ApplyAnswerAsync(answer.Fallback);
    }

    public void AddIceCandidate(string candidateJson)
    {
        // Only WebRTC uses ICE candidates; the other paths need none.
        _fallback.AddIceCandidate(candidateJson);
    }

    /// <summary>
    /// All send and query members act on the winner only; before a decision they do nothing and
    /// return 0, null or false.
    /// </summary>
    public long BufferedAmount => _winner?.BufferedAmount ?? 0;

    public void SendData(string message) => _winner?.SendData(message);

    public void SendBinary(byte[] payload) => _winner?.SendBinary(payload);

    public void SendFrame(Capture.CapturedFrame frame) => _winner?.SendFrame(frame);

    public void SetDataKey(byte[] key)
    {
        lock (_winLock)
        {
            _dataKey = key;
            _winner?.SetDataKey(key);
        }
    }

    public void AbandonBufferedData() => _winner?.AbandonBufferedData();

    public double? SmoothedRttMs => _winner?.SmoothedRttMs;

    public bool ConsumeScreenKeyframeRequest() => _winner?.ConsumeScreenKeyframeRequest() ?? false;

    public void Close()
    {
        try { _direct.Close(); } catch { }
        try { _fallback.Close(); } catch { }
        try { _relay?.Close(); } catch { }
        try { _udp?.Close(); } catch { }
    }

    public void Dispose()
    {
        try { _direct.Dispose(); } catch { }
        try { _fallback.Dispose(); } catch { }
        try { _relay?.Dispose(); } catch { }
        try { _udp?.Dispose(); } catch { }
    }

    private sealed record DualOffer(string Direct, string Fallback, string? Udp = null);
    private sealed record DualAnswer(string? Direct, string Fallback, string? Udp = null);
}
