using System.Globalization;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Stream-quality preferences.
///
/// Viewer-owned and per-session: the user's Fast/Balanced/Best intent and the
/// soft rate ceilings travel as one message. Everything defaults to
/// Balanced & uncapped, so a peer that never sends the message keeps the
/// default behaviour.
/// </summary>
public readonly record struct QualityPrefs(
    QualityPreset Preset,
    int TargetFps,
    int BandwidthKBps,
    bool Lossless)
{
    /// <summary>FPS cap range.</summary>
    public const int MinFps = 5;
    public const int MaxFps = 60;

    /// <summary>
    /// Outbound byte cap range in KB/s.
    /// </summary>
    public const int MinBandwidthKBps = 50;
    public const int MaxBandwidthKBps = 100_000;

    /// <summary>
    /// A 0 fps or 0 KB/s value means no cap.
    /// </summary>
    public static QualityPrefs Default => new(QualityPreset.Balanced, 0, 0, false);

    /// <summary>
    /// Clamp a received value to the allowed ranges. An unknown preset falls
    /// back to Balanced; the lossless flag passes through as sent.
    /// </summary>
    public QualityPrefs Sanitize() => new(
        Enum.IsDefined(Preset) ? Preset : QualityPreset.Balanced,
        TargetFps <= 0 ? 0 : Math.Clamp(TargetFps, MinFps, MaxFps),
        BandwidthKBps <= 0 ? 0 : Math.Clamp(BandwidthKBps, MinBandwidthKBps, MaxBandwidthKBps),
        Lossless);

    /// <summary>
    /// The encoder's average-bitrate ceiling for this session, topped by the
    /// viewer's soft cap. The fallback value is Balanced's.
    /// </summary>
    public int BitrateCeilingBps
    {
        get
        {
            var preset = Preset switch
            {
                QualityPreset.Best => 16_000_000,
                QualityPreset.Fast => 3_000_000,
                _ => 12_000_000,
            };
            if (BandwidthKBps > 0)
            {
                // 85%: the encoder is aimed below the cap.
                preset = (int)Math.Min(preset, (long)BandwidthBytesPerSec * 8 * 85 / 100);
            }
            return Math.Max(preset, MaxBandwidthKBps);
        }
    }

    /// <summary>Where the ABR's floor sits; never above the ceiling itself.</summary>
    public int BitrateFloorBps =>
        Math.Min(Preset == QualityPreset.Best ? 1_500_000 : 600_000, BitrateCeilingBps);

    /// <summary>
    /// Fast with no viewer cap runs at 30 fps. The other presets return 0, which means no cap.
    /// </summary>
    public int EffectiveMaxFps => TargetFps > 0
        ? TargetFps
        : Preset == QualityPreset.Fast ? 30 : 0;

    /// <summary>
    /// Minimum spacing between two captured frames; 0 = unthrottled.
    /// </summary>
    public int MinFrameIntervalMs => EffectiveMaxFps <= 0 ? 0 : 1000 / EffectiveMaxFps;

    /// <summary>
    /// The outbound byte rate cap; 0 means uncapped.
    /// </summary>
    public long BandwidthBytesPerSec => BandwidthKBps <= 0 ? 0L : BandwidthKBps * 1024L;

    // ----------------------------------------------------------------- wire

    /// <summary>
    /// `preset;fps;kbps;lossless`, invariant-culture integers and a `0`/`1`
    /// flag.
    /// </summary>
    public string ToWire() =>
        string.Create(CultureInfo.InvariantCulture, $"{(int)Preset};{TargetFps};{BandwidthKBps};{(Lossless ? 1 : 0)}");

    public static bool TryParse(string? payload, out QualityPrefs prefs)
    {
        prefs = Default;
        // The length limit bounds the Split and parse work done on a peer's input.
        if (string.IsNullOrEmpty(payload) || payload.Length > 64)
        {
            return false;
        }

        var parts = payload.Split(';');
        // The message needs exactly four fields, and the flag must be exactly "0" or "1". An empty
        // field fails its int parse.
        if (parts.Length != 4
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var preset)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fps)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kbps)
            || parts[3] is not ("0" or "1"))
        {
            return false;
        }

        // Out-of-range values are clamped here rather than refused.
        prefs = new QualityPrefs((QualityPreset)preset, fps, kbps, parts[3] == "1").Sanitize();
        return true;
    }
}

public static class ReconnectPolicy
{
    /// <summary>How many transport drops are retried within the window.</summary>
    public const int MaxAttempts = 5;

    /// <summary>
    /// How many "busy" replies one call may follow, separately from the
    /// transport drops it gets. Both limits are per call, not per process.
    /// </summary>
    public const int MaxBusyRetries = 10;

    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Together with the two values above: at most 5 retries, 3 s apart, within a 2-minute window.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long to wait for the host's first credential challenge.
    /// </summary>
    public static readonly TimeSpan HostResponseWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The shorter wait for the first host response on round 0.
    /// </summary>
    public static readonly TimeSpan FirstHostResponseWait = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The wait for a host that said "busy", between attempts.
    /// </summary>
    public static readonly TimeSpan BusyRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long to wait after sending the restarted host its resume handoff
    /// before closing this side.
    /// </summary>
    public static readonly TimeSpan HandoffFlushDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Has the host had its chance to answer this connection and stayed
    /// silent? True when no challenge arrived and either the socket closed
    /// or the wait elapsed.
    /// </summary>
    public static bool HostIgnoredUs(
        bool challengeReceived,
        bool sessionClosed,
        TimeSpan waited,
        TimeSpan? limit = null) =>
        !challengeReceived && (sessionClosed || waited >= (limit ?? HostResponseWait));

    /// <summary>
    /// The wait for the first host response on this connection round. Round 0
    /// gets the shorter first wait; every later round the full one.
    /// </summary>
    public static TimeSpan ResponseWaitFor(int round) =>
        round == 0 ? FirstHostResponseWait : HostResponseWait;

    /// <summary>
    /// Should this host refuse an incoming connection? Only when the session
    /// is locked AND the lock service is running.
    /// </summary>
    public static bool ShouldRefuseIncoming(bool sessionLocked, bool lockServiceRunning) =>
        sessionLocked && lockServiceRunning;

    /// <summary>
    /// Did a session that had really connected lose its transport?
    /// </summary>
    public static bool IsUnexpectedLoss(bool stoppedByUs, bool authenticated, bool endedByHost) =>
        !stoppedByUs && authenticated && !endedByHost;

    /// <summary>
    /// Decide the next reconnect attempt. Returns whether to retry and the
    /// updated (count, firstAttempt). Once the window has passed since the
    /// first attempt, the count starts over.
    /// </summary>
    public static (bool Retry, int Count, DateTime FirstAttempt) NextAttempt(
        int count, DateTime since, DateTime now)
    {
        // The window is measured from the first attempt, not the last. With a first attempt at
        // 0:00, a call at 2:01 resets the count, and this attempt then counts as 1.
        if (now - since > Window)
        {
            count = 0;
            since = now;
        }

        // A sixth attempt inside one window is refused.
        if (count >= MaxAttempts)
        {
            return (false, count, since);
        }

        return (true, count + 1, since);
    }

    // -------------------------------------------------- per-call machine

    /// <summary>
    /// Should an outgoing connection accept the host's handoff?
    ///
    /// All required: authenticated, the host offered v2 and is not a legacy
    /// host, the socket is still open, the user did not stop the session, and
    /// no handoff was accepted already.
    /// </summary>
    public static bool AcceptHandoff(
        bool authenticated, bool v2, bool legacyHost, bool outboundOpen, bool stopped,
        bool alreadyAccepted) =>
        authenticated && v2 && !legacyHost && outboundOpen && !stopped && !alreadyAccepted;

    /// <summary>
    /// Should this busy reply cause a retry?
    ///
    /// Only before the host has challenged this connection, before
    /// authentication, and while the session has not been stopped.
    /// </summary>
    public static bool AcceptBusy(bool challengeReceived, bool authenticated, bool stopped) =>
        !challengeReceived && !authenticated && !stopped;

    /// <summary>
    /// Should this side send its durable credential to the restarted host?
    ///
    /// Needs all of: v2, authenticated, not stopping, a persistent
    /// credential, and a running lock service.
    /// </summary>
    public static bool ShouldSendHandoff(
        bool v2, bool authenticated, bool stopping, RemoteDesktop.Core.Auth.AuthCredential credential,
        bool lockServiceRunning) =>
        v2 && authenticated && !stopping
        && credential == RemoteDesktop.Core.Auth.AuthCredential.Persistent
        && lockServiceRunning;
}

/// <summary>
/// The per-call half of the reconnect contract: <c>NextAttempt</c> owns
/// the attempt window, this owns the rounds and busy retries of one call.
///
/// CALL-SCOPED. Create one per reconnect call and drop it.
/// </summary>
public sealed class ReconnectCall
{
    private int _round;
    private int _busyRetries;

    /// <summary>
    /// True while the next round exists only to follow a busy cooldown.
    /// Cleared the moment a round fails, so a transport failure is charged
    /// to the transport ladder.
    /// </summary>
    private bool _continuing;

    public int Round => _round;
    public int BusyRetries => _busyRetries;

    /// <summary>
    /// How long the next accept waits for the host's first response, for the
    /// round this call is on.
    /// </summary>
    public TimeSpan WaitLimit => ReconnectPolicy.ResponseWaitFor(_round);

    // ---------------------------------------------------------- transitions

    /// <summary>
    /// Gate: may this turn connect at all? A busy continuation always may;
    /// otherwise it is refused past <c>MaxAttempts</c> rounds or when
    /// <c>NextAttempt</c> declines.
    /// </summary>
    public ReconnectStep BeginTurn(ref (int Count, DateTime First) attempts, DateTime now)
    {
        // _continuing stays set until FailTurn, so back-to-back busy replies keep passing here.
        // MaxBusyRetries in EndTurn bounds them instead.
        if (_continuing)
        {
            // This round follows a busy reply; its budget was already spent.
            return ReconnectStep.Attempt;
        }

        // This per-call round cap applies even when the shared window count would still allow
        // another attempt.
        if (_round >= ReconnectPolicy.MaxAttempts)
        {
            return ReconnectStep.GiveUpExhausted;
        }

        var (retry, count, first) = ReconnectPolicy.NextAttempt(attempts.Count, attempts.First, now);
        if (!retry)
        {
            return ReconnectStep.GiveUpExhausted;
        }

        // attempts is only updated when an attempt goes ahead. It is passed by ref so the count
        // carries across calls.
        attempts = (count, first);
        return ReconnectStep.Attempt;
    }

    /// <summary>
    /// Classify one round's outcome and say what to do about it.
    /// </summary>
    public (ReconnectStep Step, TimeSpan Delay) EndTurn(HostReply reply)
    {
        switch (reply)
        {
            case HostReply.Responded:
                return (ReconnectStep.Done, TimeSpan.Zero);

            case HostReply.Busy:
                // Busy replies have their own budget, MaxBusyRetries.
                if (++_busyRetries > ReconnectPolicy.MaxBusyRetries)
                {
                    return (ReconnectStep.GiveUpBusy, TimeSpan.Zero);
                }

                _continuing = true;
                return (ReconnectStep.Attempt, ReconnectPolicy.BusyRetryDelay);

            default:
                // The ordinary "host not there": a ladder round is charged here.
                return FailTurn();
        }
    }

    /// <summary>
    /// The "host not there" leg: charges one round and retries after
    /// <see cref="ReconnectPolicy.RetryDelay"/>.
    ///
    /// A caller that also reaches the ordinary path after this must not call
    /// again: the round would be charged twice.
    /// </summary>
    public (ReconnectStep Step, TimeSpan Delay) FailTurn()
    {
        // This clears the busy continuation, so the next BeginTurn goes through the round cap and
        // NextAttempt again.
        _continuing = false;
        _round++;
        return (ReconnectStep.Attempt, ReconnectPolicy.RetryDelay);
    }
}
