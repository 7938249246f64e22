/*
 * Runs a direct UDP link between two peers. An offer and answer exchange carries a random salt and
 * host:port candidates, and both sides derive channel keys from the session id or the password. A
 * background hole punch, or a configured relay fallback, then fixes the remote route. Text and
 * control messages are split into sealed fragments and handed to RudpReliability; the resulting
 * datagrams are sent at once when a route exists and the congestion window allows, and are
 * otherwise parked until DrainPending can send them. Binary payloads go out as sealed unreliable
 * fragments tagged with a frame id, and a rate-limited keyframe request is sent when incoming
 * frames are dropped. A 20 ms timer drives retransmits, relay re-registration, RESET resends and
 * draining, and incoming packets are handled under _gate with events raised only after the lock is
 * released.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Transport.Udp;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Doğrudan UDP eşi, WebRTC'nin yerini alır. Ekran verisi güvenilmez kanaldan gider
/// (kare başına fragman, yeniden iletim yok); komut kanalı ise <see cref="RudpReliability"/>
/// üzerinden güvenilir/sıralıdır.
/// </summary>
public sealed class ReliableUdpPeer : IRtcPeer, IDisposable
{
    /// <summary>
    /// Each tick asks RudpReliability for due datagrams and drains the parked queue, so retransmits
    /// and queued sends are acted on at most once per 20 ms.
    /// </summary>
    private const int TickIntervalMs = 20;          // ~50 Hz: yeniden iletim + tamponu boşalt
    /// <summary>
    /// Used for both channels: an unreliable payload of 3000 bytes becomes ceil(3000/1200) = 3
    /// fragments of 1200, 1200 and 600 bytes.
    /// </summary>
    private const int MaxFragmentPayload = 1200;    // şifreleme + datagram başlıkları sığsın diye
    /// <summary>
    /// Only the first fragment of a reliable message carries this header: a 4-byte big-endian body
    /// length followed by a 1-byte kind.
    /// </summary>
    private const int MessageHeaderSize = 5;        // int tam uzunluk + bayt tür

    /// <summary>
    /// Kind byte in the reliable header; on receipt, control bodies are only compared with the
    /// hello markers, binary bodies go to BinaryMessageReceived and any other kind goes to
    /// DataMessageReceived as UTF-8 text.
    /// </summary>
    private const byte KindText = 0, KindBinary = 1, KindControl = 2;

    private readonly string _password;
    private readonly string? _sessionId;          // oturum kimliği; varsa anahtar türetmede şifre yerine kullanılır
    private readonly bool _isInitiator;
    private readonly IUdpSocket _socket;
    private readonly IReadOnlyList<(string Host, int Port)> _stunServers;
    private readonly Action<string>? _diag;                            // isteğe bağlı tanı çıktısı

    /// <summary>
    /// Set to 16 random bytes by CreateOfferAsync and decoded from the offer's base64 Salt by
    /// CreateAnswerAsync, so both sides derive keys from the same salt.
    /// </summary>
    private byte[] _salt = Array.Empty<byte>();                              // teklif ile paylaşılır
    /// <summary>
    /// Null until an offer or answer is created or SetDataKey is called; while it is null, the send
    /// paths return early and received sealed packets are dropped.
    /// </summary>
    private DirectChannelCrypto? _crypto;
    private string? _reflexive;                                                    // STUN'dan dış IP:port (NAT eşlemesi)
    /// <summary>
    /// Set before the first await, so STUN discovery runs at most once per peer even when it fails.
    /// </summary>
    private bool _reflexiveTried;
    /// <summary>
    /// Used only after the punch times out or throws, and only together with a non-empty session
    /// id, which is what the relay is registered under.
    /// </summary>
    private readonly (string Host, int Port)? _relay;                            // simetrik-NAT geri düşüşü: TURN benzeri UDP relay
    private bool _relayMode;                                                        // delme olmadı, paketler relay'den geçiyor
    /// <summary>
    /// Route used by TrySend. Null means no route yet, so reliable datagrams are parked. Once set,
    /// it follows the source of each packet that decrypts.
    /// </summary>
    private string? _remoteHost;
    private int _remotePort;
    private readonly RudpReliability _reliability = new(200);
    private readonly RudpCongestion _congestion = new(16384, 4194304);
    /// <summary>
    /// Datagrams produced but not yet sent, keyed by sequence. An entry leaves the queue when it is
    /// drained, acked, or re-emitted by RudpReliability.Tick.
    /// </summary>
    private readonly Dictionary<uint, RudpDatagram> _pendingSend = new();   // tıkalı: gönderilmeyi bekliyor (seq anahtarlı)
    /// <summary>
    /// Serialized wire length of the parked datagrams; BufferedAmount adds the in-flight bytes to
    /// it.
    /// </summary>
    private long _pendingBytes;
    private readonly object _gate = new();

    /// <summary>
    /// -1 means the next decrypted reliable fragment must start with the 5-byte header. Otherwise
    /// it holds the body length still being collected into _rxBuffer.
    /// </summary>
    private int _rxExpectedTotal = -1;                                             // güvenilir mesajın yeniden birleştirilmesi
    private readonly List<byte> _rxBuffer = new();
    /// <summary>
    /// TickCount64 at which the next relay REGISTER is due; zero makes the next tick send one.
    /// </summary>
    private long _nextRegisterAtMs;
    private const int RelayRegisterIntervalMs = 2000;

    private bool _listening;
    /// <summary>
    /// Both are 0/1 flags changed with Interlocked, so Close runs once and Connected is raised
    /// once.
    /// </summary>
    private int _closed, _connectedFired;
    private System.Threading.Timer? _tickTimer;
    /// <summary>
    /// Set while a timer callback runs; an overlapping callback sees 1 and returns without doing
    /// work.
    /// </summary>
    private int _inTick;
    private byte _rxKind;
    /// <summary>
    /// Reset at the start of each packet and read before the lock is released, so Connected and
    /// deliveries are raised outside _gate.
    /// </summary>
    private bool _rxFireConnected;                                           // olaylar kilit dışında ateşlenir
    private readonly List<(byte Kind, byte[] Body)> _rxDeliveries = new();

    // RTT/kayıp tanısı (yalnız _diag varken). Gönderim başına zaman damgası, ACK ile eşleşir.
    private readonly Dictionary<uint, long> _sendTimes = new();
    /// <summary>
    /// Stays -1 until an ACK matches a recorded send time. After that it is an exponential average
    /// that weights each new sample by 0.2.
    /// </summary>
    private double _rttMs = -1;
    private long _nextRttLogMs;
    private long _txDataDatagrams, _txRetransmits;
    /// <summary>
    /// Pre-incremented per unreliable payload, so ids start at 1 and each payload gets a fresh id.
    /// </summary>
    private uint _txFrameId;
    private long _lastLogTxData, _lastLogTxRetransmits;
    private long _nextLossLogMs;
    private const int LossLogIntervalMs = 2000;

    private readonly UnreliableReassembler _reassembler = new(8);

    // ── KEYFRAME REQUEST: güvenilmez kanalda kare kaybı olunca karşı taraftan hemen keyframe istenir. ──
    private int _keyframeRequested;
    private long _lastKeyframeReqMs;       // istekleri seyreltmek için son istek zamanı
    private const int KeyframeRequestMinIntervalMs = 250;

    // ── RESYNC: birikmiş güvenilir veri bırakılınca karşı tarafa RESET yollanır; _gate altında. ──
    private bool _resyncActive;
    private uint _resyncSeq;
    private long _lastResetSentMs;
    private long _resyncDeadlineMs;
    private const int ResetResendIntervalMs = 100;   // yanıt gelmezse RESET yeniden yolla
    private const int ResyncGiveUpMs = 3000;         // bu süreden sonra resync'ten vazgeç

    /// <summary>
    /// Gönderilmemiş ve onaylanmamış güvenilir veriyi bırakır, karşı tarafa RESET yollar.
    /// </summary>
    public void AbandonBufferedData()
    {
        // Clearing the queues and arming the resync under one lock means the tick and receive
        // paths never see one without the other.
        lock (_gate)
        {
            // Without keys no RESET can be sealed, so nothing is abandoned.
            if (Volatile.Read(ref _closed) != 0 || _crypto == null) return;
            _pendingSend.Clear();
            _pendingBytes = 0;
            // M is the sequence the receiver is told to restart from; an ACK at or above M ends
            // the resync in HandleAck.
            uint m = _reliability.AbandonUnacked();
            _resyncActive = true;
            _resyncSeq = m;
            // The resync lasts at most 3000 ms. OnTick resends RESET every 100 ms until the peer
            // acks M or the deadline passes.
            _resyncDeadlineMs = Environment.TickCount64 + ResyncGiveUpMs;
            _lastResetSentMs = Environment.TickCount64;
            _diag?.Invoke($"backlog bırakıldı, resync M={m} -> RESET yollanıyor (keyframe-on-loss)");
            SendReset(m);
        }
    }

    /// <summary>RESET (şifreli): yeni sıra başlangıcı M (4 bayt, BE).</summary>
    private void SendReset(uint m)
    {
        // With no route or no keys the RESET is skipped; while the resync is still active, the
        // tick path tries again.
        if (_remoteHost == null || _crypto == null) return;
        var p = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(p, m);
        byte[] sealedPayload = _crypto.Seal(p);
        // Seq and Ack are zero because RESET is not tracked by RudpReliability. The new start is
        // carried only inside the sealed payload, so the receiver accepts it only if the payload
        // opens with its key.
        TrySend(RudpDatagram.Serialize(new RudpDatagram(RudpType.Reset, 0, 0, sealedPayload)));
    }

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;                      // şifreli Hello/HelloAck alınınca
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<byte[]>? BinaryMessageReceived;
    public event Action<CapturedFrame>? FrameReceived;

    /// <summary>
    /// Yumuşatılmış RTT (ms); yalnız tanı açıkken ölçülür, yoksa null.
    /// </summary>
    public double? SmoothedRttMs => _rttMs < 0 ? null : _rttMs;

    /// <summary>
    /// Doğrudan delme olmadıysa ve trafik UDP relay üzerinden gidiyorsa true.
    /// </summary>
    public bool IsRelayMode { get { lock (_gate) return _relayMode; } }

    /// <summary>
    /// With an injected socket the STUN list is empty, so EnsureReflexiveAsync only logs and the
    /// offer carries local candidates alone.
    /// </summary>
    public ReliableUdpPeer(string password, IUdpSocket socket, bool isInitiator, string? sessionId = null, (string Host, int Port)? relay = null, Action<string>? diag = null)
    {
        _password = password;
        _socket = socket;
        _isInitiator = isInitiator;
        _stunServers = Array.Empty<(string, int)>();
        _sessionId = sessionId;
        _relay = relay;
        _diag = diag;
    }

    /// <summary>
    /// Creates its own UdpSocket through the other constructor, then replaces the empty STUN list
    /// with the given servers.
    /// </summary>
    public ReliableUdpPeer(string password, bool isInitiator, IReadOnlyList<(string Host, int Port)>? stunServers = null, Action<string>? diag = null, string? sessionId = null, (string Host, int Port)? relay = null)
        : this(password, new UdpSocket(), isInitiator, sessionId, relay, diag)
    {
        _stunServers = stunServers ?? Array.Empty<(string, int)>();
    }

    /// <summary>
    /// Yoldaki (<see cref="RudpReliability.InFlightBytes"/>) artı henüz gönderilmemiş bayt sayısı.
    /// </summary>
    public long BufferedAmount { get { lock (_gate) return _pendingBytes + _reliability.InFlightBytes; } }

    /// <summary>
    /// A non-empty session id wins over the password, so both peers must hold the same session id,
    /// or both none, for their derived keys to match.
    /// </summary>
    private string HandshakeSecret => !string.IsNullOrEmpty(_sessionId) ? _sessionId : _password;

    /// <summary>
    /// Offer side. Keys exist before listening starts, and candidates are built after STUN so that
    /// the reflexive address is listed first. Punching starts only later, in ApplyAnswerAsync.
    /// </summary>
    public async Task<string> CreateOfferAsync()
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _crypto = DirectChannelCrypto.Derive(HandshakeSecret, _salt, isInitiator: true);
        EnsureListening();
        await EnsureReflexiveAsync();
        var offer = new UdpOffer("reliable-udp", Convert.ToBase64String(_salt), BuildCandidates());
        return JsonSerializer.Serialize(offer);
    }

    public async Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        var offer = JsonSerializer.Deserialize<UdpOffer>(remoteOfferSdp);
        // Throws when the JSON is not an offer of kind reliable-udp. An invalid base64 salt makes
        // Convert.FromBase64String throw FormatException.
        if (offer?.Kind != "reliable-udp") throw new InvalidOperationException("Güvenilir UDP teklifi değil.");
        _salt = Convert.FromBase64String(offer.Salt);
        _crypto = DirectChannelCrypto.Derive(HandshakeSecret, _salt, isInitiator: false);
        EnsureListening();
        await EnsureReflexiveAsync();
        var remote = ParseCandidates(offer.Candidates);
        // Fire-and-forget: StartPunchAndHelloAsync catches its own exceptions, so the answer is
        // returned while punching continues.
        _ = StartPunchAndHelloAsync(remote);   // delme + Hello arka planda
        var answer = new UdpAnswer("reliable-udp", BuildCandidates());
        return JsonSerializer.Serialize(answer);
    }

    /// <summary>
    /// Completes at once; connection is reported later through Connected.
    /// </summary>
    public Task ApplyAnswerAsync(string remoteAnswerSdp)
    {
        var answer = JsonSerializer.Deserialize<UdpAnswer>(remoteAnswerSdp);
        if (answer?.Kind != "reliable-udp") throw new InvalidOperationException("Güvenilir UDP yanıtı değil.");
        var remote = ParseCandidates(answer.Candidates);
        _ = StartPunchAndHelloAsync(remote);   // delme + Hello arka planda
        return Task.CompletedTask;
    }

    /// <summary>
    /// Candidates travel only inside the offer and the answer, so separately trickled candidates
    /// are ignored.
    /// </summary>
    public void AddIceCandidate(string candidateJson) { /* UDP-only */ }

    private void EnsureListening()
    {
        if (_listening) return;
        _listening = true;
        // The handler is registered before Listen so that the first received packet already has a
        // receiver; the timer fires its first tick after 20 ms.
        _socket.OnReceived(OnSocketPacket);
        _socket.Listen();
        _tickTimer = new System.Threading.Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    /// <summary>
    /// Arka planda delme; başarılıysa oluşturan taraf Hello yollar, başarısızsa relay'e geçilir.
    /// </summary>
    private async Task StartPunchAndHelloAsync(IReadOnlyList<(string Host, int Port)> remoteCandidates)
    {
        try
        {
            _diag?.Invoke($"delme başladı adaylar={remoteCandidates.Count} " +
                          $"[{string.Join(",", remoteCandidates.Select(c => $"{c.Host}:{c.Port}"))}]");
            // PunchAsync yields null when no candidate answered within PunchTimeout, which is 5
            // seconds.
            var punched = await new UdpHolePunch().PunchAsync(remoteCandidates, _socket, PunchTimeout);
            if (punched == null)
            {
                _diag?.Invoke("delme ZAMAN AŞIMI -> P2P yok (muhtemelen simetrik NAT)");
                EnterRelayModeIfConfigured();
                return;
            }
            if (Volatile.Read(ref _closed) != 0) { _diag?.Invoke($"delme OK ({punched.Value.Host}:{punched.Value.Port}) ama eş KAPANMIŞ — başka taşıma önce kazandı (grace kısa?)"); return; }
            _diag?.Invoke($"delme OK -> {punched.Value.Host}:{punched.Value.Port}");
            lock (_gate)
            {
                // Gelen paketten öğrenilmiş bir adres varsa korunur.
                if (_remoteHost == null) { _remoteHost = punched.Value.Host; _remotePort = punched.Value.Port; }
            }
            // Only the initiator sends Hello. The other side answers with HelloAck in
            // DispatchReassembled, and each side raises Connected on receiving either marker.
            if (_isInitiator)
            {
                SendControl(HelloBytes);
            }
        }
        catch (Exception ex)
        {
            _diag?.Invoke("delme İSTİSNA (" + ex.GetType().Name + ") -> relay deneniyor (reconnect yolu)");
            // Any failure in the relay switch is swallowed, so this background task never faults.
            try { EnterRelayModeIfConfigured(); } catch { }
        }
    }

    private void EnterRelayModeIfConfigured()
    {
        // Needs both a relay endpoint and a session id; without them it only logs and leaves the
        // route unset.
        if (_relay is not { } relay || string.IsNullOrEmpty(_sessionId)) { _diag?.Invoke("UDP relay yapılandırılmamış -> SignalR relay devralır"); return; }
        if (Volatile.Read(ref _closed) != 0) return;
        _diag?.Invoke($"UDP relay moduna geçiliyor -> {relay.Host}:{relay.Port}");
        lock (_gate)
        {
            _relayMode = true;
            _remoteHost = relay.Host;
            _remotePort = relay.Port;
            // Zero lets the next tick register again, and OnTick then repeats the registration
            // every 2000 ms.
            _nextRegisterAtMs = 0;                           // periyodik REGISTER hemen başlasın
        }
        // Registers right away so the relay knows this peer before the Hello reaches it.
        SendRelayRegister(relay);
        if (_isInitiator)
        {
            SendControl(HelloBytes);
        }
        // Datagrams parked while no route existed can now go to the relay, as far as the
        // congestion window allows.
        lock (_gate) { DrainPending(); }
    }

    private void SendRelayRegister((string Host, int Port) relay)
    {
        if (string.IsNullOrEmpty(_sessionId)) return;
        // Failures are ignored here because OnTick repeats the registration while relay mode is
        // on.
        try { _socket.SendTo(UdpRelayProtocol.BuildRegister(_sessionId), relay.Host, relay.Port); }
        catch (Exception) { /* best-effort; periyodik tekrarlanır */ }
    }

    /// <summary>
    /// Yields the non-loopback IPv4 unicast addresses of interfaces that are up, then the IPv4
    /// loopback last, so two peers on one machine still share a candidate.
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                    yield return address.Address.ToString();
            }
        }
        yield return IPAddress.Loopback.ToString();
    }

    /// <summary>
    /// STUN ile dış (reflexive) adresi bir kez keşfetmeye çalışır.
    /// </summary>
    private async Task EnsureReflexiveAsync()
    {
        if (_reflexiveTried) return;
        _reflexiveTried = true;
        if (_stunServers.Count == 0)
        {
            _diag?.Invoke("stun: sunucu yapılandırılmamış -> yalnız yerel adaylar (WAN delme YOK)");
            return;
        }
        // Servers are tried in order and the first answer wins; unresolved names, silence and
        // exceptions each move on to the next server.
        foreach (var stun in _stunServers)
        {
            var (host, port) = stun;
            try
            {
                var ip = await ResolveIPv4Async(host);
                if (ip is null) { _diag?.Invoke($"stun={host}:{port} ad çözülemedi, atlanıyor"); continue; }
                // Each server gets up to 1500 ms, and discovery goes through _socket itself, so
                // the reflexive port matches the one the peer will punch.
                var r = await StunClient.DiscoverAsync(_socket, ip, port, TimeSpan.FromMilliseconds(1500));
                if (r is not null) { _reflexive = $"{r.Value.Ip}:{r.Value.Port}"; _diag?.Invoke($"stun={host}({ip}):{port} reflexive={_reflexive}"); return; }
                _diag?.Invoke($"stun={host}({ip}):{port} yanıt yok");
            }
            catch { /* sıradaki STUN sunucusunu dene */ }
        }
        _diag?.Invoke("stun: reflexive aday bulunamadı -> yalnız yerel adaylar (WAN delme zor)");
    }

    private static async Task<string?> ResolveIPv4Async(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? host : literal.IsIPv4MappedToIPv6 ? literal.MapToIPv4().ToString() : null;
        try
        {
            // Returns the first IPv4 result of the lookup; a failed lookup or one with only IPv6
            // results gives null.
            foreach (var ip in await Dns.GetHostAddressesAsync(host))
                if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
        }
        catch { }
        return null;
    }

    private string[] BuildCandidates()
    {
        var c = new List<string>();
        if (_reflexive is not null) c.Add(_reflexive);                         // dış IP:port
        // Every local address is paired with the port this socket listens on.
        foreach (var ip in LocalAddresses()) c.Add($"{ip}:{_socket.LocalPort}"); // yerel adaylar
        return c.ToArray();
    }

    private static List<(string Host, int Port)> ParseCandidates(string[] candidates)
    {
        var result = new List<(string, int)>();
        foreach (var c in candidates)
        {
            var idx = c.LastIndexOf(':');
            if (idx <= 0 || idx == c.Length - 1) continue;
            if (!int.TryParse(c[(idx + 1)..], out var port) || port <= 0 || port > 65535) continue;
            result.Add((c[..idx], port));
        }
        return result;
    }

    // ── IRtcPeer: metin mesajları güvenilir kanaldan, ikili veri güvenilmez kanaldan gider. ──
    public void SendData(string message) => EnqueueMessage(KindText, Encoding.UTF8.GetBytes(message));
    /// <summary>
    /// Binary payloads go only through the unreliable path: nothing is retransmitted, and the
    /// receiver gets them through BinaryMessageReceived once every fragment of a frame has arrived.
    /// </summary>
    public void SendBinary(byte[] payload) => SendUnreliable(payload);
    public void SendFrame(CapturedFrame frame) { /* kullanılmaz */ }

    /// <summary>
    /// Yükü fragmanlara bölüp şifreli, güvenilmez datagramlar olarak yollar.
    /// </summary>
    private void SendUnreliable(byte[] payload)
    {
        lock (_gate)
        {
            // Without keys or a route the payload is dropped at once; unlike the reliable path,
            // nothing is parked.
            if (_crypto == null || _remoteHost == null) return;
            var frameId = ++_txFrameId;
            // Math.Max keeps an empty payload as one empty fragment, so the receiver still
            // completes the frame.
            int total = Math.Max(1, (payload.Length + MaxFragmentPayload - 1) / MaxFragmentPayload);
            for (int fragmentIndex = 0; fragmentIndex < total; fragmentIndex++)
            {
                int offset = fragmentIndex * MaxFragmentPayload;
                int length = Math.Min(MaxFragmentPayload, payload.Length - offset);
                var fragment = new byte[length];
                if (length > 0) Buffer.BlockCopy(payload, offset, fragment, 0, length);
                byte[] sealedPayload = _crypto.Seal(fragment);
                // Example: with 3 fragments, index 2 is sent as (3 << 16) | 2 = 196610; the total
                // and the index each get 16 bits.
                uint totalAndIndex = ((uint)total << 16) | (uint)fragmentIndex;        // üst 16 bit toplam, alt 16 bit sıra
                _txDataDatagrams++;
                TrySend(RudpDatagram.Serialize(new RudpDatagram(RudpType.Unreliable, frameId, totalAndIndex, sealedPayload)));
            }
        }
    }

    // ── Güvenilmez datagram: Seq = kare kimliği, Ack = (toplam << 16 | sıra); birleşen kare ikili mesaj olarak teslim edilir. ──
    private void HandleUnreliable(RudpDatagram dg, string fromHost, int fromPort)
    {
        // Only a packet that opens with the current keys may move the route or reach the
        // reassembler.
        var plain = _crypto?.Open(dg.Payload);   // açılamayan paket atılır
        if (plain is null) return;
        _remoteHost = fromHost;
        _remotePort = fromPort;
        int fragIndex = (int)(dg.Ack & 0xFFFF), fragTotal = (int)(dg.Ack >> 16);
        // Add returns the whole payload once all fragments of a frame are in, otherwise null, and
        // reports through framesDropped whether incomplete frames were given up.
        var done = _reassembler.Add(dg.Seq, fragIndex, fragTotal, plain, out bool framesDropped);
        if (done != null)
            _rxDeliveries.Add((KindBinary, done));
        if (framesDropped) MaybeRequestKeyframe();
    }

    private void MaybeRequestKeyframe()
    {
        var now = Environment.TickCount64;
        // At most one request per 250 ms. The timestamp is updated even when there is no route, so
        // the request is skipped and not retried early.
        if (now - _lastKeyframeReqMs < KeyframeRequestMinIntervalMs) return;
        _lastKeyframeReqMs = now;
        if (_remoteHost != null)
            TrySend(RudpDatagram.Serialize(new RudpDatagram(RudpType.KeyframeRequest, 0, 0, Array.Empty<byte>())));
    }

    /// <summary>
    /// Karşı taraftan keyframe isteği geldiyse true döner ve isteği sıfırlar.
    /// </summary>
    public bool ConsumeScreenKeyframeRequest() => Interlocked.Exchange(ref _keyframeRequested, 0) != 0;

    /// <summary>
    /// Kanal anahtarını doğrudan verilen anahtarla değiştirir.
    /// </summary>
    public void SetDataKey(byte[] key)
    {
        lock (_gate)
        {
            // Ignored after Close. Otherwise it replaces whatever keys the offer or answer
            // derived, and all later seals and opens use the new key.
            if (Volatile.Read(ref _closed) != 0) return;
            _crypto = DirectChannelCrypto.FromKey(key, _isInitiator);
        }
    }

    private void MaybeLogLoss()
    {
        // Runs only with a diag callback. The counters include reliable and unreliable sends,
        // while retransmits come only from the reliable channel.
        if (_diag == null || _txDataDatagrams == 0) return;
        var now = Environment.TickCount64;
        if (now < _nextLossLogMs) return;
        _nextLossLogMs = now + LossLogIntervalMs;
        var dData = _txDataDatagrams - _lastLogTxData;
        var dRetx = _txRetransmits - _lastLogTxRetransmits;
        _lastLogTxData = _txDataDatagrams;
        _lastLogTxRetransmits = _txRetransmits;
        // Example: 500 sends and 25 retransmits in the last window give 5.0%.
        double winPct = dData > 0 ? 100.0 * dRetx / dData : 0;          // son pencere
        double totalPct = 100.0 * _txRetransmits / _txDataDatagrams;   // toplam
        _diag($"kayıp pencere: yeniden={dRetx} gönderim={dData} (%{winPct:F1}) | " +
              $"toplam: yeniden={_txRetransmits} gönderim={_txDataDatagrams} (%{totalPct:F1})");
    }

    private void OnSocketPacket(byte[] data, string fromHost, int fromPort)
    {
        if (Volatile.Read(ref _closed) != 0) return;
        // Bytes that do not parse as an RudpDatagram are dropped before the lock is taken.
        if (RudpDatagram.TryParse(data, data.Length) is not { } dg) return;
        try
        {
            bool fireConnected;
            List<(byte Kind, byte[] Body)>? deliveries = null;
            lock (_gate)
            {
                _rxFireConnected = false;
                _rxDeliveries.Clear();
                switch (dg.Type)
                {
                    case RudpType.Data: HandleData(dg, fromHost, fromPort); break;
                    case RudpType.Ack: HandleAck(dg); break;
                    case RudpType.Reset: HandleReset(dg, fromHost, fromPort); break;
                    case RudpType.Unreliable: HandleUnreliable(dg, fromHost, fromPort); break;
                    // Only sets the flag; ConsumeScreenKeyframeRequest reads and clears it.
                    case RudpType.KeyframeRequest: Volatile.Write(ref _keyframeRequested, 1); break;
                }
                fireConnected = _rxFireConnected;
                // A copy is taken because _rxDeliveries is reused by the next packet once the lock
                // is released.
                if (_rxDeliveries.Count > 0) deliveries = new List<(byte, byte[])>(_rxDeliveries);
                _rxDeliveries.Clear();
            }
            // Events are raised outside _gate, so a handler can call back into the peer without
            // running under the lock.
            if (fireConnected) FireConnectedOnce();
            if (deliveries != null)
            {
                foreach (var (kind, body) in deliveries)
                {
                    // HandleUnreliable delivers reassembled frames as KindBinary, so unreliable
                    // frames reach BinaryMessageReceived.
                    if (kind == KindBinary) BinaryMessageReceived?.Invoke(body);
                    else DataMessageReceived?.Invoke(Encoding.UTF8.GetString(body));
                }
            }
        }
        catch (Exception) { }
    }

    private void HandleData(RudpDatagram dg, string fromHost, int fromPort)
    {
        // OnReceive returns the in-order sealed payloads that are now ready, plus an optional ACK.
        // The ACK goes back to the packet's own source, not to _remoteHost.
        var deliverable = _reliability.OnReceive(dg, out var ack);
        if (ack != null) TrySendTo(RudpDatagram.Serialize(ack.Value), fromHost, fromPort);
        foreach (var sealedPayload in deliverable)
        {
            var frame = _crypto?.Open(sealedPayload);
            // A payload that does not open is skipped, so the route is not moved.
            if (frame == null) continue;                              // açılamayan parça atlanır
            _remoteHost = fromHost;
            _remotePort = fromPort; // yanıt rotası son geçerli paketin kaynağı
            OnFragmentDecrypted(frame);
        }
        // The route may have just been learned or confirmed here, so parked datagrams get a chance
        // to go out.
        DrainPending();
    }

    private void HandleAck(RudpDatagram dg)
    {
        // The RTT is sampled before OnAck, while the send time for this sequence is still
        // recorded.
        SampleRttOnAck(dg.Ack);
        int inFlightBefore = _reliability.InFlightBytes;
        _reliability.OnAck(dg.Ack);
        // The bytes released by this ACK are the drop in in-flight bytes, and only a positive
        // amount grows the congestion window.
        int acked = inFlightBefore - _reliability.InFlightBytes;
        if (acked > 0) _congestion.OnAck(acked);
        if (_pendingSend.Remove(dg.Ack, out var pending))
            _pendingBytes -= RudpDatagram.Serialize(pending).Length;
        // Once the peer acks a sequence at or past M, the RESET is no longer needed and OnTick
        // stops resending it.
        if (_resyncActive && dg.Ack >= _resyncSeq) _resyncActive = false;   // karşı taraf resync noktasına ulaştı
        DrainPending();
    }

    /// <summary>
    /// Şifreli RESET: alma sırası M'ye çekilir, yarım kalmış mesaj atılır.
    /// </summary>
    private void HandleReset(RudpDatagram dg, string fromHost, int fromPort)
    {
        var body = _crypto?.Open(dg.Payload);
        // A RESET that does not open, or has a body shorter than 4 bytes, is ignored.
        if (body == null || body.Length < 4) return;
        var m = BinaryPrimitives.ReadUInt32BigEndian(body);
        _reliability.ResetRx(m);
        // Any half-built reliable message belongs to the abandoned stream, so it is discarded and
        // the next fragment must carry a fresh header.
        _rxExpectedTotal = -1; _rxBuffer.Clear();                       // yarım mesajı temizle
        _remoteHost = fromHost; _remotePort = fromPort;
        _diag?.Invoke($"RESET alındı, rxNext -> M={m} (resync, keyframe bekleniyor)");
    }

    private void TrySendTo(byte[] wire, string host, int port)
    {
        try { _socket.SendTo(wire, host, port); }
        catch (Exception) { }
    }

    private void RecordSendTimeForRtt(uint seq)
    {
        if (_diag == null) return;
        // When more than 8192 send times are waiting, the map is cleared; those sequences then
        // give no RTT sample.
        if (_sendTimes.Count > 8192) _sendTimes.Clear();
        // TryAdd keeps the first time recorded for a sequence.
        _sendTimes.TryAdd(seq, Environment.TickCount64);
    }

    private void SampleRttOnAck(uint ackSeq)
    {
        if (_diag == null) return;
        if (!_sendTimes.Remove(ackSeq, out var sentAt)) return;
        var now = Environment.TickCount64;
        double sample = now - sentAt;
        // Example: with a previous value of 100 ms and a sample of 150 ms, the average becomes 100
        // × 0.8 + 150 × 0.2 = 110 ms.
        _rttMs = _rttMs < 0 ? sample : _rttMs * 0.8 + sample * 0.2;
        if (now >= _nextRttLogMs)
        {
            _nextRttLogMs = now + 2000;
            _diag($"rtt≈{(int)_rttMs} ms (ağ gidiş-dönüş, {(_relayMode ? "relay" : "P2P")})");
        }
    }

    // ---- Güvenilir mesaj birleştirme: ilk parça [uzunluk 4][tür 1] başlığı taşır. ----
    private void OnFragmentDecrypted(byte[] frame)
    {
        // Example: a 3000-byte body arrives as 5 + 1195, then 1200, then 605 bytes; the third
        // fragment brings the buffer to 3000 and the message is dispatched.
        if (_rxExpectedTotal < 0)
        {
            if (frame.Length < MessageHeaderSize) return;
            int total = BinaryPrimitives.ReadInt32BigEndian(frame);
            // A negative length, or one above 8 MiB, discards this fragment and leaves the state
            // waiting for a new header.
            if (total < 0 || total > 8 * 1024 * 1024)
            {
                _rxExpectedTotal = -1;
                _rxBuffer.Clear();
                return;
            }
            _rxExpectedTotal = total;
            _rxKind = frame[4];
            _rxBuffer.Clear();
            _rxBuffer.AddRange(frame.AsSpan(MessageHeaderSize).ToArray());
        }
        else
        {
            _rxBuffer.AddRange(frame);
        }
        if (_rxBuffer.Count < _rxExpectedTotal) return;
        // If the buffer has more bytes than the header announced, only the first announced bytes
        // are kept.
        var body = _rxBuffer.Count == _rxExpectedTotal ? _rxBuffer.ToArray() : _rxBuffer.Take(_rxExpectedTotal).ToArray();
        var kind = _rxKind;
        _rxExpectedTotal = -1;
        _rxBuffer.Clear();
        DispatchReassembled(kind, body);
    }

    private void DispatchReassembled(byte kind, byte[] body)
    {
        // Control bodies are never delivered: Hello raises Connected and is answered with
        // HelloAck, HelloAck only raises Connected, and any other control body is ignored.
        if (kind == KindControl)
        {
            if (body.AsSpan().SequenceEqual(HelloBytes))
            {
                _rxFireConnected = true;
                SendControl(HelloAckBytes);
                return;
            }
            if (body.AsSpan().SequenceEqual(HelloAckBytes)) _rxFireConnected = true;
            return;
        }
        _rxDeliveries.Add((kind, body));
    }

    private void FireConnectedOnce()
    {
        // CompareExchange lets only the first Hello or HelloAck raise Connected, including after a
        // relay switch.
        if (Interlocked.CompareExchange(ref _connectedFired, 1, 0) != 0) return;
        _diag?.Invoke("BAĞLANDI (şifreli hello onaylandı) -> UDP P2P kullanılabilir");
        Connected?.Invoke();
    }

    private void OnTick(object? state)
    {
        if (Volatile.Read(ref _closed) != 0) return;
        // If the previous tick is still running, this tick is skipped.
        if (Interlocked.CompareExchange(ref _inTick, 1, 0) != 0) return;
        try
        {
            lock (_gate)
            {
                if (_relayMode && _relay is { } relay && Environment.TickCount64 >= _nextRegisterAtMs)
                {
                    _nextRegisterAtMs = Environment.TickCount64 + RelayRegisterIntervalMs;
                    SendRelayRegister(relay);
                }
                if (_resyncActive)
                {
                    var now = Environment.TickCount64;
                    if (now >= _resyncDeadlineMs) _resyncActive = false;
                    else if (now - _lastResetSentMs >= ResetResendIntervalMs)
                    {
                        _lastResetSentMs = now;
                        SendReset(_resyncSeq);
                    }
                }
                // A datagram still parked in _pendingSend had never gone out, so this is its first
                // send. Any other datagram counts as a retransmit and is reported to congestion
                // control as a loss.
                foreach (var dg in _reliability.Tick(Environment.TickCount64))
                {
                    var wire = RudpDatagram.Serialize(dg);
                    if (_pendingSend.Remove(dg.Seq)) _pendingBytes -= wire.Length;
                    else { _txRetransmits++; _congestion.OnLoss(); }
                    // Without a route yet the datagram is parked by its sequence number and
                    // DrainPending sends it once an address is known; its bytes count again.
                    if (_remoteHost == null) { _pendingSend[dg.Seq] = dg; _pendingBytes += wire.Length; }
                    else TrySend(wire);
                }
                // Datagrams are drained after retransmits, so retransmits reach the window first.
                DrainPending();
                MaybeLogLoss();
            }
        }
        catch (Exception) { }
        finally { Volatile.Write(ref _inTick, 0); }
    }

    // ---- Güvenilir kanal: mesaj parçalanır, her parça şifrelenip RudpReliability'ye verilir. ----
    private void EnqueueMessage(byte kind, byte[] payload)
    {
        // With no keys the message is dropped, which also means SendData before an offer or answer
        // sends nothing.
        if (_crypto is null) return;
        lock (_gate)
        foreach (var fragment in BuildFragments(kind, payload))
        {
            var sealedPayload = _crypto.Seal(fragment);
            // Each sealed fragment may yield datagrams from RudpReliability. Each one is counted
            // as a data send whether it goes out now or is parked.
            foreach (var dg in _reliability.Send(sealedPayload))
            {
                _txDataDatagrams++;
                var wire = RudpDatagram.Serialize(dg);
                // Rota varsa ve tıkanıklık penceresi izin veriyorsa hemen gönder, yoksa beklet.
                if (_remoteHost != null && _congestion.CanSend(_reliability.InFlightBytes, wire.Length))
                {
                    RecordSendTimeForRtt(dg.Seq);
                    TrySend(wire);
                }
                else { _pendingSend[dg.Seq] = dg; _pendingBytes += wire.Length; }
            }
        }
    }

    /// <summary>
    /// Control markers use the reliable channel, so a lost Hello or HelloAck is retransmitted like
    /// any other message.
    /// </summary>
    private void SendControl(byte[] markerBytes) => EnqueueMessage(KindControl, markerBytes);

    /// <summary>
    /// İlk parça [uzunluk 4][tür 1] başlığı + en fazla 1195 bayt, sonraki parçalar en fazla 1200 bayt.
    /// </summary>
    private static IEnumerable<byte[]> BuildFragments(byte kind, byte[] payload)
    {
        // An empty payload still yields one 5-byte fragment announcing length 0; a 1195-byte
        // payload fits exactly into one 1200-byte fragment.
        int totalLen = payload.Length;
        int firstChunkLen = Math.Min(totalLen, MaxFragmentPayload - MessageHeaderSize);
        var first = new byte[MessageHeaderSize + firstChunkLen];
        BinaryPrimitives.WriteInt32BigEndian(first, totalLen);
        first[4] = kind;
        Buffer.BlockCopy(payload, 0, first, MessageHeaderSize, firstChunkLen);
        yield return first;
        int offset = firstChunkLen;
        while (offset < totalLen)
        {
            int chunkLen = Math.Min(MaxFragmentPayload, totalLen - offset);
            var chunk = new byte[chunkLen];
            Buffer.BlockCopy(payload, offset, chunk, 0, chunkLen);
            yield return chunk;
            offset += chunkLen;
        }
    }

    private void TrySend(byte[] wire)
    {
        // Callers check _remoteHost before sending; socket errors are ignored, and for reliable
        // data RudpReliability retransmits later.
        try { _socket.SendTo(wire, _remoteHost!, _remotePort); }
        catch (Exception) { }
    }

    /// <summary>
    /// Bekleyen datagramları tıkanıklık penceresinin izin verdiği kadar gönderir.
    /// </summary>
    private void DrainPending()
    {
        if (_remoteHost == null || _pendingSend.Count == 0) return;
        // Iterates over a copy of the keys so entries can be removed inside the loop. A datagram
        // the window refuses stays parked, and the loop still tries the rest.
        foreach (var seq in _pendingSend.Keys.ToArray())
        {
            var wire = RudpDatagram.Serialize(_pendingSend[seq]);
            if (_congestion.CanSend(_reliability.InFlightBytes, wire.Length))
            { TrySend(wire); _pendingSend.Remove(seq); _pendingBytes -= wire.Length; }
        }
    }

    public void Close()
    {
        // Only the first call does anything: disposing the timer stops ticks, disposing the socket
        // stops receives, and Closed is raised once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _tickTimer?.Dispose(); } catch { }
        try { _socket.Dispose(); } catch { }
        Closed?.Invoke();
    }

    public void Dispose() => Close();

    /// <summary>
    /// Each background punch waits at most this long before the relay fallback is tried.
    /// </summary>
    private static readonly TimeSpan PunchTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Hello and HelloAck markers; received control bodies are compared with them byte for byte.
    /// </summary>
    private static readonly byte[] HelloBytes = Encoding.ASCII.GetBytes("AC-UDP-1");
    private static readonly byte[] HelloAckBytes = Encoding.ASCII.GetBytes("AC-UDP-OK");

    /// <summary>
    /// Offer and answer shapes exchanged as JSON; both carry the reliable-udp kind, and only the
    /// offer carries the salt.
    /// </summary>
    private sealed record UdpOffer(string Kind, string Salt, string[] Candidates);
    private sealed record UdpAnswer(string Kind, string[] Candidates);
}
