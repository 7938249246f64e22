/*
 * Runs the client side of a remote desktop session over an RTC peer and a LAN signaling channel.
 * StartAsync hooks the peer and signaling events and sends an offer, and answers and ICE
 * candidates that come back are applied to the peer. Binary messages become frames raised through
 * FrameReady, either by the H.264 decoder or by the tile decoder. Text messages are dispatched by
 * kind: a challenge is answered with the password, and an Ok result installs the derived data key,
 * announces the version and capabilities, and starts the heartbeat. Stop undoes the subscriptions
 * and disposes the decoder under the same lock ApplyH264 holds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Session.Chat;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Session;

public sealed class ClientSession
{
    public event Action<CapturedFrame>? FrameReady;
    public event Action? Authenticated;
    public event Action<RemoteDesktop.Core.Auth.AuthResult>? AuthenticationFailed;
    /// <summary>Это приложение (клиентский UI): версия для сообщения хосту.</summary>
    public string? LocalVersion { get; set; }
    /// <summary>Версия, присланная хостом.</summary>
    public event Action<string>? RemoteVersionReceived;
    /// <summary>Снимки нагрузки, присланные хостом.</summary>
    public event Action<HostStats>? HostStatsReceived;
    public event Action<MonitorList>? MonitorListReceived;
    public event Action<CursorShape>? CursorShapeReceived;
    /// <summary>
    /// Falls back to "?" whenever the peer is not a DualTransportPeer.
    /// </summary>
    public string ActiveTransport => (_peer as Transport.DualTransportPeer)?.ActiveTransport ?? "?";

    private readonly IRtcPeer _peer;
    private readonly ILanSignalingChannel _signaling;
    private readonly string _password;
    /// <summary>
    /// Derived while answering the challenge but handed to the peer only once the host reports Ok.
    /// </summary>
    private byte[]? _pendingTransportKey;
    /// <summary>
    /// Shared by both video paths: tile packets go through Apply, and H.264 output goes through
    /// ApplyFullFrame.
    /// </summary>
    private readonly ScreenTileDecoder _tileDecoder = new(TileCache.DefaultCapacity);

    // ---- H.264 path -------------------------------------------------------------------
    private readonly IVideoDecoderFactory? _videoDecoderFactory;
    /// <summary>
    /// Recreated whenever a packet's dimensions differ from the current decoder's. Guarded by
    /// _videoDecoderLock, which Stop also takes before disposing it.
    /// </summary>
    private IVideoDecoder? _videoDecoder;
    private readonly object _videoDecoderLock = new();
    /// <summary>
    /// Once set, it stays set for the life of the session, so every later H.264 packet is dropped.
    /// </summary>
    private bool _h264Disabled;
    /// <summary>
    /// Volatile so that SendChatText on another thread sees Stop's write.
    /// </summary>
    private volatile bool _stopped;

    // ---- диагностика: видно ли в консоль, что именно пришло с хоста ---------
    // Инкременты ровно там, где раньше данные молча выбрасывались.
    private long _diagBinReceived;
    /// <summary>
    /// All counters change only through Interlocked, and the properties below read them with
    /// Interlocked.Read so 64-bit values are not torn.
    /// </summary>
    private long _diagBinBytes;
    private long _diagFramesDecoded;
    private long _diagDeserializeNull;
    private long _diagBinException;
    // Суммарное время декодирования и рендера кадров в микросекундах.
    private long _diagDecodeUs;
    private long _diagRenderUs;

    public event Action<string>? Diag;

    /// <summary>Забирает и обнуляет накопленное время декодирования/рендера за интервал.</summary>
    public (long DecodeUs, long RenderUs) TakeDiagMicros()
    {
        // Exchange reads and zeroes each total in one step, so time added between the read and the
        // reset is not lost.
        var decode = System.Threading.Interlocked.Exchange(ref _diagDecodeUs, 0);
        var render = System.Threading.Interlocked.Exchange(ref _diagRenderUs, 0);
        return (decode, render);
    }

    /// <summary>
    /// Converts elapsed Stopwatch ticks to microseconds, multiplying before dividing to keep
    /// precision. Example: with Frequency 10,000,000, a 25,000-tick gap gives 25,000 × 1,000,000 /
    /// 10,000,000 = 2,500 µs.
    /// </summary>
    private static long DiagMicros(long from) =>
        (System.Diagnostics.Stopwatch.GetTimestamp() - from) * 1_000_000L / System.Diagnostics.Stopwatch.Frequency;

    public long DiagBinReceived => System.Threading.Interlocked.Read(ref _diagBinReceived);
    public long DiagBinBytes => System.Threading.Interlocked.Read(ref _diagBinBytes);
    public long DiagFramesDecoded => System.Threading.Interlocked.Read(ref _diagFramesDecoded);
    public long DiagDeserializeNull => System.Threading.Interlocked.Read(ref _diagDeserializeNull);
    public long DiagBinException => System.Threading.Interlocked.Read(ref _diagBinException);

    public ClientSession(IRtcPeer peer, ILanSignalingChannel signaling, string password,
        string? fileTargetDirectory = null, IVideoDecoderFactory? videoDecoderFactory = null)
    {
        _peer = peer;
        _signaling = signaling;
        _password = password;
        _videoDecoderFactory = videoDecoderFactory;
        // Without a target directory Files stays null, and incoming file messages are ignored
        // through Files?.
        if (fileTargetDirectory != null)
            Files = new FileTransferChannel(_peer.SendData, fileTargetDirectory);
        ClipboardFiles = new ClipboardFileChannel(_peer.SendData);
    }

    public async Task StartAsync()
    {
        _peer.IceCandidateGenerated += OnIceCandidate;
        _peer.FrameReceived += OnFrameReceived;
        _peer.DataMessageReceived += OnDataMessage;
        _peer.BinaryMessageReceived += OnBinaryMessage;
        _peer.Closed += Stop;
        _signaling.MessageReceived += OnSignal;

        // Handlers are attached before the offer goes out, so an early answer or ICE candidate is
        // not missed.
        var offer = await _peer.CreateOfferAsync();
        await _signaling.SendAsync(new SignalMessage("offer", offer));
    }

    /// <summary>
    /// Async void handler: an exception escaping here could not be observed by the caller, so the
    /// send failure is swallowed.
    /// </summary>
    private async void OnIceCandidate(string c)
    {
        try
        {
            await _signaling.SendAsync(new SignalMessage("ice", c));
        }
        catch (Exception)
        {
            // ICE-кандидат: одна потерянная отправка не убивает сессию (могут прийти следующие кандидаты).
        }
    }

    private void OnFrameReceived(CapturedFrame f) => FrameReady?.Invoke(f);

    private void OnBinaryMessage(byte[] payload)
    {
        // Считаем каждый входящий пакет и исход его обработки.
        System.Threading.Interlocked.Increment(ref _diagBinReceived);
        // Bytes are counted before parsing, so the total includes packets later rejected or
        // throwing.
        System.Threading.Interlocked.Add(ref _diagBinBytes, payload.Length);
        try
        {
            // H.264-пакеты несут свой заголовок и идут отдельным путём.
            if (H264PacketSerializer.IsH264Packet(payload))
            {
                ApplyH264(payload);
                return;
            }

            // Anything not recognised as H.264 is tried as a tile packet, and a null result only
            // bumps its own counter.
            var packet = TilePacketSerializer.Deserialize(payload);
            if (packet is null)
            {
                System.Threading.Interlocked.Increment(ref _diagDeserializeNull);
                return;
            }
            var decodeStart = System.Diagnostics.Stopwatch.GetTimestamp();
            var frame = _tileDecoder.Apply(packet);
            // Decode time is added even when Apply yields no complete frame.
            System.Threading.Interlocked.Add(ref _diagDecodeUs, DiagMicros(decodeStart));
            if (frame is not null)
            {
                System.Threading.Interlocked.Increment(ref _diagFramesDecoded);
                var renderStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // Render time covers the FrameReady subscribers, which run synchronously on this
                // thread.
                FrameReady?.Invoke(frame);
                System.Threading.Interlocked.Add(ref _diagRenderUs, DiagMicros(renderStart));
            }
        }
        catch (Exception)
        {
            // Десериализация байтов по сети: оборванный пакет точно не убивает сессию.
            System.Threading.Interlocked.Increment(ref _diagBinException);
        }
    }

    /// <summary>Декодирует H.264-пакет и подставляет восстановленный кадр; при ошибке пакет
    /// теряется.</summary>
    private void ApplyH264(byte[] payload)
    {
        // With no factory, H.264 packets are dropped without counting a deserialize failure.
        if (_h264Disabled || _videoDecoderFactory is null)
            return;
        var packet = H264PacketSerializer.TryDeserialize(payload);
        if (packet is null)
            return;
        CapturedFrame? result;
        lock (_videoDecoderLock)
        {
            // A decoder is created on the first packet and again on any size change. For example,
            // going from 1920×1080 to 1280×720 disposes the old decoder and asks the factory for a
            // new one.
            if (_videoDecoder is null
                || _videoDecoder.Width != packet.Value.Width || _videoDecoder.Height != packet.Value.Height)
            {
                try { _videoDecoder?.Dispose(); } catch (Exception) { /* пересоздаём декодер */ }
                _videoDecoder = _videoDecoderFactory.TryCreate(packet.Value.Width, packet.Value.Height);
                if (_videoDecoder is null)
                {
                    _h264Disabled = true;   // декодер недоступен: H.264 больше не пробуем
                    return;
                }
            }
            // A failed decode drops only this packet and keeps the decoder for the next one.
            if (!_videoDecoder.TryDecode(packet.Value.Nal, out var bgra) || bgra is null)
                return;
            result = _tileDecoder.ApplyFullFrame(bgra, packet.Value.Width, packet.Value.Height);
        }
        // FrameReady is raised outside the lock, so subscribers never run while the decoder lock
        // is held.
        if (result is null)
            return;
        System.Threading.Interlocked.Increment(ref _diagFramesDecoded);
        FrameReady?.Invoke(result);
    }

    private void OnDataMessage(string json)
    {
        // Unparsable JSON is ignored. Any valid message, not only ping, counts as a sign of life
        // for the heartbeat.
        var message = ChannelMessageSerializer.TryUnwrap(json);
        if (message is null)
            return;
        _heartbeat?.Touch();

        switch (message.Kind)
        {
            case ChannelMessage.ChallengeKind:
                var challenge = ChannelMessageSerializer.ReadChallenge(message);
                // The response is sent first. The transport key is then derived from the same
                // password, salt, iterations and nonce, and kept pending until the result arrives.
                _peer.SendData(ChannelMessageSerializer.Response(
                    RemoteDesktop.Core.Auth.PasswordVerifier.CreateResponse(_password, challenge)));
                _pendingTransportKey = RemoteDesktop.Core.Auth.PasswordVerifier.DeriveTransportKey(
                    RemoteDesktop.Core.Auth.PasswordVerifier.DeriveKey(_password, challenge.Salt, challenge.Iterations),
                    challenge.Nonce);
                Diag?.Invoke("challenge-recv+response-sent");
                break;
            case ChannelMessage.ResultKind:
                var result = ChannelMessageSerializer.ReadResult(message);
                Diag?.Invoke($"result:{result}");
                if (result == RemoteDesktop.Core.Auth.AuthResult.Ok)
                {
                    // The key is set before the version and capabilities are sent, so those
                    // messages go out after it is installed.
                    if (_pendingTransportKey != null) _peer.SetDataKey(_pendingTransportKey);
                    if (LocalVersion != null) _peer.SendData(ChannelMessageSerializer.Version(LocalVersion));
                    // Сообщить хосту, что клиент умеет декодировать H.264.
                    if (_videoDecoderFactory != null) _peer.SendData(ChannelMessageSerializer.Capabilities(ChannelMessage.H264Capability));
                    StartHeartbeat();
                    Authenticated?.Invoke();
                }
                else
                {
                    // A result that could not be read (null) is reported as Rejected.
                    AuthenticationFailed?.Invoke(result ?? RemoteDesktop.Core.Auth.AuthResult.Rejected);
                }
                break;
            case ChannelMessage.VersionKind:
                RemoteVersionReceived?.Invoke(ChannelMessageSerializer.ReadVersion(message));
                break;
            case ChannelMessage.HostStatsKind:
                var stats = ChannelMessageSerializer.ReadHostStats(message);
                if (stats.HasValue) HostStatsReceived?.Invoke(stats.Value);
                break;
            case ChannelMessage.ClipboardTextKind:
                ClipboardTextReceived?.Invoke(ChannelMessageSerializer.ReadClipboardText(message));
                break;
            case ChannelMessage.ChatTextKind:
                var chatText = ChannelMessageSerializer.ReadChatText(message);
                // ChatTextReceived fires only when Chat.Add returns a non-null value.
                if (Chat.Add(chatText, outgoing: false) != null)
                    ChatTextReceived?.Invoke(chatText);
                break;
            case ChannelMessage.FileBeginKind or ChannelMessage.FileChunkKind
              or ChannelMessage.FileEndKind or ChannelMessage.FileCancelKind:
                Files?.TryHandle(message);
                break;
            case ChannelMessage.ClipboardFilesOfferKind or ChannelMessage.ClipboardFilesRequestKind
              or ChannelMessage.ClipboardFilesChunkKind or ChannelMessage.ClipboardFilesEndKind:
                ClipboardFiles.TryHandle(message);
                break;
            case ChannelMessage.SessionExpiredKind:
                SessionExpired?.Invoke();
                break;
            case ChannelMessage.MonitorListKind:
                MonitorListReceived?.Invoke(ChannelMessageSerializer.ReadMonitorList(message));
                break;
            case ChannelMessage.CursorShapeKind:
                HandleCursorShape(message);
                break;
            // ping лишь продлевает heartbeat (Touch выше).
            case ChannelMessage.PingKind:
                break;
        }
    }

    // Формы курсора кэшируются по id: ссылка на уже присланную форму резолвится по кэшу.
    private const int MaxCachedCursorShapes = 256;
    /// <summary>
    /// Keyed by shape id and touched only from HandleCursorShape, with no lock.
    /// </summary>
    private readonly Dictionary<string, CursorShape> _cursorShapes = new();

    /// <summary>Форма мыши хоста пришла — отдаём готовой к рендеру; ссылка резолвится по кэшу.</summary>
    private void HandleCursorShape(ChannelMessage message)
    {
        CursorShape shape;
        // A cursor message that fails to parse is dropped.
        try { shape = ChannelMessageSerializer.ReadCursorShape(message); }
        catch (Exception) { return; }

        // Hidden shapes pass straight through and are never cached.
        if (shape.IsHidden) { CursorShapeReceived?.Invoke(shape); return; }
        if (shape.IsReference)
        {
            if (_cursorShapes.TryGetValue(shape.Id, out var cached))
                CursorShapeReceived?.Invoke(cached);
            return; // нет в кэше — пропускаем
        }
        // Форма без id или битая не кэшируется: в кэше осталась бы нерабочая запись.
        if (shape.Id.Length == 0 || !shape.IsWellFormed) return;

        // At 256 entries the whole cache is emptied rather than evicting one entry. References to
        // cleared ids are then skipped until the host resends the full shape.
        if (_cursorShapes.Count >= MaxCachedCursorShapes) _cursorShapes.Clear();
        _cursorShapes[shape.Id] = shape;
        CursorShapeReceived?.Invoke(shape);
    }

    /// <summary>
    /// Async void like OnIceCandidate, so failures are swallowed. Signal kinds other than answer
    /// and ice are ignored.
    /// </summary>
    private async void OnSignal(SignalMessage m)
    {
        try
        {
            switch (m.Kind)
            {
                case "answer":
                    await _peer.ApplyAnswerAsync(m.Payload);
                    break;
                case "ice":
                    _peer.AddIceCandidate(m.Payload);
                    break;
            }
        }
        catch (Exception)
        {
            // Ошибка применения ответа/кандидата не должна убивать сессию.
        }
    }

    public void SendInput(InputEvent e) => _peer.SendData(InputEventSerializer.Serialize(e));
    public void SelectMonitor(int index) => _peer.SendData(ChannelMessageSerializer.SelectMonitor(index));
    public event Action<string>? ClipboardTextReceived;
    public event Action<string>? ChatTextReceived;
    public event Action? PeerLost;
    /// <summary>Хост сообщил, что сессия истекла.</summary>
    public event Action? SessionExpired;
    public ChatConversation Chat { get; } = new();
    public FileTransferChannel? Files { get; private set; }

    /// <summary>Обмен файлами через буфер обмена.</summary>
    public ClipboardFileChannel ClipboardFiles { get; }

    public void SendClipboardText(string text) => _peer.SendData(ChannelMessageSerializer.ClipboardText(text));

    /// <summary>
    /// Returns false when stopped, when the text is blank or longer than ChatTextMaxLength, or when
    /// the send throws. Returns true only after the message is recorded in Chat.
    /// </summary>
    public bool SendChatText(string text)
    {
        if (_stopped)
            return false;
        // Пустой или слишком длинный текст не отправляем.
        if (string.IsNullOrWhiteSpace(text) || text.Length > ChannelMessage.ChatTextMaxLength)
            return false;
        // Сначала отправка: если канал уже закрыт/порван, в лог не попадает сообщение,
        // которое собеседник так и не получил.
        var message = ChannelMessageSerializer.ChatText(text);
        try
        {
            _peer.SendData(message);
        }
        catch (Exception)
        {
            return false;
        }
        Chat.Add(text, outgoing: true);
        return true;
    }

    private SessionHeartbeat? _heartbeat;

    private void StartHeartbeat()
    {
        // Disposing the previous heartbeat keeps a repeated Ok result from leaving two heartbeats
        // running.
        _heartbeat?.Dispose();
        // The callback only sends pings. Liveness comes from the Touch call in OnDataMessage, and
        // the timeouts are the two TimeSpans passed here.
        _heartbeat = new SessionHeartbeat(
            () => _peer.SendData(ChannelMessageSerializer.Ping()),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(8));
        // The heartbeat's PeerLost is forwarded to the session's PeerLost event.
        _heartbeat.PeerLost += () => PeerLost?.Invoke();
    }

    public void Stop()
    {
        // Set first so that a SendChatText racing with Stop returns false.
        _stopped = true;
        _heartbeat?.Dispose();
        _heartbeat = null;
        _peer.IceCandidateGenerated -= OnIceCandidate;
        _peer.FrameReceived -= OnFrameReceived;
        _peer.DataMessageReceived -= OnDataMessage;
        _peer.BinaryMessageReceived -= OnBinaryMessage;
        // Closed is detached before the peer is closed, so a Closed event raised by Close does not
        // call Stop again.
        _peer.Closed -= Stop;
        _signaling.MessageReceived -= OnSignal;
        // Chat history is cleared as part of ending the session.
        Chat.Clear();
        _peer.Close();
        // Taking the lock waits for an ApplyH264 that is mid-decode before the decoder is
        // disposed.
        lock (_videoDecoderLock)
        {
            try { _videoDecoder?.Dispose(); } catch (Exception) { }
            _videoDecoder = null;
        }
    }
}
