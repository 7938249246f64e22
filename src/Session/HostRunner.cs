/*
 * Accepts peers from the relay in a loop, runs each through a secure handshake and a HostSession,
 * and keeps up to MaxViewers of them connected at once. RunAsync counts a slot in _handshaking
 * before starting RunViewerAsync. RunViewerAsync moves the slot into _viewers once the handshake
 * succeeds and releases _slotFreed when the viewer ends, which wakes the accept loop. Session
 * events are forwarded to the runner's events through Raise, and the public Send methods fan host
 * actions out to every viewer. Voice and video go only to and from the viewer at the head of the
 * list.
 */
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Security;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Manages the host lifecycle: connects to the relay, waits for the operator,
/// runs the session, and on disconnect returns to waiting (to accept a new connection).
/// Raises events over time for the UI to watch the state.
/// </summary>
public sealed class HostRunner
{
    /// <summary>
    /// Per-connection record holding the session, the token source that ends it, its start time,
    /// the name the operator reports (empty until identified) and whether that viewer is recording.
    /// </summary>
    private sealed class Viewer
    {
        public Viewer(HostSession session, CancellationTokenSource cts)
        {
            Session = session;
            Cts = cts;
            Started = DateTimeOffset.UtcNow;
            Name = string.Empty;
        }

        public HostSession Session { get; }
        public CancellationTokenSource Cts { get; }
        public DateTimeOffset Started { get; }
        public string Name { get; set; }
        public bool Recording { get; set; }
    }

    /// <summary>
    /// Guards _viewers; every access goes through Viewers, ViewerCount, IsFirst or First, so
    /// callers work on a snapshot or an answer taken under the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in connect order; index 0 is the earliest viewer still connected, and only it exchanges
    /// voice and video.
    /// </summary>
    private readonly List<Viewer> _viewers = new();
    /// <summary>
    /// Starts at zero; each finished RunViewerAsync releases it once, so an accept loop blocked at
    /// MaxViewers wakes and recounts.
    /// </summary>
    private readonly SemaphoreSlim _slotFreed = new(0);
    private readonly HostOptions _options;
    private readonly IDesktopBinder? _desktopBinder;

    public const int MaxViewers = 5;
    /// <summary>
    /// Accepted transports whose handshake has not finished or failed; changed with Interlocked and
    /// counted together with viewers against MaxViewers.
    /// </summary>
    private int _handshaking;

    public string LicenseKey { get; init; } = string.Empty;
    public string RelayUrl { get; }
    public string SessionId { get; }
    public string Password { get; set; }
    public HostState State { get; private set; } = HostState.Reconnecting;

    public event Action<HostState>? StateChanged;
    public event Action<string>? Log;
    public event Action<string>? ClipboardReceived;
    public event Action<string>? OperatorIdentified;
    public event Action<bool>? RecordingChanged;
    public event Action<string[]>? ClipboardFilesReceived;
    public event Action<byte[]>? ClipboardImageReceived;
    public event Action? RestartRequested;
    public event Action<string>? ChatReceived;
    public event Action<byte[]>? VoiceReceived;
    public event Action? UpdateSuggestedByPeer;
    public event Action<bool>? VoiceStateReceived;
    public event Action<byte[]>? VideoReceived;
    public event Action<bool>? VideoStateReceived;

    private const int HandoverTries = 10;
    private static readonly TimeSpan HandoverDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan SlotRecheck = TimeSpan.FromSeconds(30);

    public HostRunner(string relayUrl, string sessionId, string password, HostOptions options,
        IDesktopBinder? desktopBinder = null)
    {
        RelayUrl = relayUrl;
        SessionId = sessionId;
        Password = password;
        _options = options;
        _desktopBinder = desktopBinder;
    }

    /// <summary>
    /// LicenseKey is set through its init accessor because the constructor does not take it.
    /// </summary>
    public static HostRunner FromConfig(AppConfig config, HostOptions options, IDesktopBinder? binder = null)
        => new HostRunner(config.RelayUrl, config.SessionId, config.Password, options, binder)
        {
            LicenseKey = config.LicenseKey
        };

    public void EndSession()
    {
        // Fire-and-forget; returns before any viewer is notified or cancelled.
        _ = EndSessionAsync();
    }

    private async Task EndSessionAsync()
    {
        Viewer[] viewers = Viewers();
        // The end notice goes to all viewers in parallel, each with its own 1 s timeout, and
        // failures are swallowed so a stuck viewer cannot hold up the cancellation below.
        await Task.WhenAll(viewers.Select(async viewer =>
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await viewer.Session.SendEndNoticeAsync(timeout.Token).ConfigureAwait(false);
            }
            catch { }
        })).ConfigureAwait(false);
        foreach (var viewer in viewers)
        {
            // Cancelling the linked source stops that viewer's session and runs its cleanup in
            // RunViewerAsync; the accept loop keeps running.
            try { viewer.Cts.Cancel(); } catch { }
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Viewer tasks are tracked so shutdown can await them; completed ones are pruned on each
        // accept so the list does not grow without bound.
        var running = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            // Viewers and handshakes in progress both take a slot. When full, wait for a finished
            // viewer to release the semaphore, or recheck after 30 s, then loop back and test the
            // count again; cancellation leaves the loop to wait for the running viewers below.
            if (ViewerCount + Volatile.Read(in _handshaking) >= MaxViewers)
            {
                try { await _slotFreed.WaitAsync(SlotRecheck, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                continue;
            }
            ITransport transport;
            try
            {
                transport = await NetworkTransport
                    .WaitForPeerAsync(RelayUrl, SessionId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any non-cancellation failure is logged and the loop tries again at once.
                Report($"Baglanti hatasi: {NetworkDefaults.Describe(ex)}");
                continue;
            }
            // Counted before the viewer task starts, so the next iteration already sees the slot
            // as taken.
            System.Threading.Interlocked.Increment(ref _handshaking);
            running.RemoveAll(t => t.IsCompleted);
            // Not awaited here, so viewers run concurrently while the loop goes back to accept
            // another peer.
            running.Add(RunViewerAsync(transport, ct));
        }
        await Task.WhenAll(running).ConfigureAwait(false);
    }

    private async Task RunViewerAsync(ITransport transport, CancellationToken ct)
    {
        try
        {
            SecureChannel channel;
            try { channel = await SecureChannel.HandshakeAsync(transport, isClient: false, SessionId, Password, ct).ConfigureAwait(false); }
            catch { Interlocked.Decrement(ref _handshaking); await transport.DisposeAsync().ConfigureAwait(false); throw; }
            await using (channel)
            {
                // Linked to the runner token, so either runner cancellation or EndSession stops
                // this viewer.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var session = new HostSession(channel, _options, _desktopBinder);
                var viewer = new Viewer(session, cts);
                // Forwarding through Raise keeps an exception in a UI handler from reaching the
                // session.
                viewer.Session.Log += m => Raise(Log, m);
                viewer.Session.ClipboardReceived += t => Raise(ClipboardReceived, t);
                viewer.Session.OperatorIdentified += n => { viewer.Name = n; PublishViewers(); };
                viewer.Session.RecordingChanged += v =>
                {
                    viewer.Recording = v;
                    // The UI gets one flag that is true while any connected viewer is recording.
                    Raise(RecordingChanged, Viewers().Any(x => x.Recording));
                };
                viewer.Session.ClipboardFilesReceived += p => Raise(ClipboardFilesReceived, p);
                viewer.Session.ChatReceived += t => OnChat(viewer, t);
                viewer.Session.ClipboardImageReceived += p => Raise(ClipboardImageReceived, p);
                // Raise needs an argument, so parameterless events are adapted with an unused
                // null.
                viewer.Session.RestartRequested += () => Raise<object?>(_ => RestartRequested?.Invoke(), null);
                viewer.Session.UpdateSuggestedByPeer += () => Raise<object?>(_ => UpdateSuggestedByPeer?.Invoke(), null);
                // Media from any viewer but the first is dropped.
                viewer.Session.VoiceReceived += p => { if (IsFirst(viewer)) Raise(VoiceReceived, p); };
                viewer.Session.VoiceStateReceived += v => { if (IsFirst(viewer)) Raise(VoiceStateReceived, v); };
                viewer.Session.VideoReceived += p => { if (IsFirst(viewer)) Raise(VideoReceived, p); };
                viewer.Session.VideoStateReceived += v => { if (IsFirst(viewer)) Raise(VideoStateReceived, v); };

                // Added before the handshake counter drops, so the sum RunAsync tests never
                // undercounts the slots in use.
                lock (_gate) { _viewers.Add(viewer); }
                Interlocked.Decrement(ref _handshaking);
                SetState(HostState.Connected);
                Report("Baglanti kuruldu.");

                try
                {
                    await viewer.Session.RunAsync(viewer.Cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Taken before removal, because removing the head promotes the next viewer.
                    bool wasFirst = IsFirst(viewer);
                    lock (_gate) { _viewers.Remove(viewer); }
                    AccessLog.Append(viewer.Started, DateTimeOffset.UtcNow - viewer.Started, viewer.Name);
                    // When the first viewer leaves and another remains, that one becomes first, so
                    // the UI's voice and video state is reset to off.
                    if (wasFirst && ViewerCount > 0)
                    {
                        Raise(VoiceStateReceived, false);
                        Raise(VideoStateReceived, false);
                    }
                    // Recomputed only if the leaving viewer was recording, since otherwise the
                    // combined flag cannot change.
                    if (viewer.Recording) Raise(RecordingChanged, Viewers().Any(x => x.Recording));
                    PublishViewers();
                }
            }
            Report("Baglanti sona erdi.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (UnauthorizedAccessException ex)
        {
            // Authentication failures are reported with their own message, apart from other
            // connection errors.
            Report($"Kimlik dogrulama basarisiz: {ex.Message}");
        }
        catch (Exception ex)
        {
            Report($"Baglanti hatasi: {NetworkDefaults.Describe(ex)}");
        }
        finally
        {
            // Released on every exit path, failed handshakes included, so the accept loop always
            // rechecks capacity.
            _slotFreed.Release();
            // Falls back to Waiting only when no viewer or handshake remains; with two viewers and
            // one leaving, the count is 1 and State stays Connected.
            if (ViewerCount == 0 && Volatile.Read(in _handshaking) == 0
                && State is HostState.Connecting or HostState.Connected)
                SetState(HostState.Waiting);
        }
    }

    private void PublishViewers()
    {
        Viewer[] v = Viewers();
        // Unidentified viewers have empty names and are skipped; the UI event fires only if at
        // least one name is known.
        string names = string.Join(", ", v.Select(x => x.Name).Where(n => n.Length > 0));
        if (names.Length > 0) Raise(OperatorIdentified, names);
        foreach (var viewer in v)
        {
            // Each viewer is sent the other named operators, never itself.
            var other = v.Where(o => o != viewer && o.Name.Length > 0)
                         .Select(o => o.Name).ToArray();
            _ = SendCoOperatorsAsync(viewer.Session, other);
        }
    }

    private static async Task SendCoOperatorsAsync(HostSession session, string[] names)
    {
        // Errors are swallowed so a send to a closing session does not surface as an unobserved
        // fault.
        try { await session.SendCoOperatorsAsync(names, CancellationToken.None).ConfigureAwait(false); }
        catch { }
    }

    private void OnChat(Viewer from, string text)
    {
        Viewer[] v = Viewers();
        // With a single viewer the text passes through unchanged; with more, it is prefixed with
        // the sender name, so "hi" from A becomes "A: hi" (or "?: hi" if unnamed), and relayed to
        // every other viewer.
        if (v.Length <= 1) { Raise(ChatReceived, text); return; }
        string stamped = (from.Name.Length > 0 ? from.Name : "?") + ": " + text;
        Raise(ChatReceived, stamped);
        foreach (var other in v)
            if (!ReferenceEquals(other, from)) _ = other.Session.SendChatAsync(stamped, CancellationToken.None);
    }

    public void SendClipboard(string text)
    {
        // Each broadcast here is fire-and-forget on a snapshot, so a viewer joining mid-loop is
        // not included.
        foreach (var v in Viewers()) _ = v.Session.SendClipboardAsync(text, CancellationToken.None);
    }

    public void SendClipboardFiles(IReadOnlyList<string> paths)
    {
        // Empty input sends nothing.
        if (paths.Count == 0) return;
        foreach (var v in Viewers()) _ = v.Session.SendClipboardFilesAsync(paths, CancellationToken.None);
    }

    public void SendRestartFailed(string reason)
    {
        foreach (var v in Viewers()) _ = v.Session.SendPowerResultAsync(reason, CancellationToken.None);
    }

    public void SendClipboardImage(byte[] png)
    {
        if (png.Length == 0) return;
        foreach (var v in Viewers()) _ = v.Session.SendClipboardImageAsync(png, CancellationToken.None);
    }

    public void SendChat(string text)
    {
        foreach (var v in Viewers()) _ = v.Session.SendChatAsync(text, CancellationToken.None);
    }

    public void PushPermissions()
    {
        foreach (var v in Viewers()) _ = v.Session.SendPermissionsAsync(CancellationToken.None);
    }

    public void ReleaseHeldKeys()
    {
        // Runs synchronously on each session, unlike the async broadcasts above.
        foreach (var v in Viewers()) v.Session.ReleaseHeldKeys();
    }

    public int ViewerCount { get { lock (_gate) return _viewers.Count; } }

    private Viewer[] Viewers() { lock (_gate) return _viewers.ToArray(); }
    private bool IsFirst(Viewer viewer) { lock (_gate) return _viewers.Count > 0 && _viewers[0] == viewer; }
    private HostSession? First { get { lock (_gate) return _viewers.Count > 0 ? _viewers[0].Session : null; } }

    /// <summary>
    /// Reports 0.0.0 when no viewer is connected.
    /// </summary>
    public Version PeerVersion => First?.PeerVersion ?? new Version(0, 0, 0);

    /// <summary>
    /// Returns false with no viewer; otherwise it returns the first session's result.
    /// </summary>
    public bool SendVoice(byte[] packet) => First is { } f && f.SendVoice(packet);
    public bool SendVideo(byte[] jpeg) => First is { } f && f.SendVideo(jpeg);
    public void SendVideoState(bool enabled)
    {
        if (First is not { } f) return;
        _ = f.SendVideoStateAsync(enabled, CancellationToken.None);
    }
    public void SendVoiceState(bool enabled)
    {
        if (First is not { } f) return;
        _ = f.SendVoiceStateAsync(enabled, CancellationToken.None);
    }

    private void SetState(HostState state)
    {
        State = state;
        Raise(StateChanged, state);
    }

    private static void Raise<T>(Action<T>? handler, T value)
    {
        // Handler exceptions are swallowed so a UI subscriber cannot break the runner or a
        // session.
        try { handler?.Invoke(value); } catch { }
    }

    private void Report(string message) => Raise(Log, message);
}
