/*
 * Tracks sequence numbers for reliable RUDP delivery without doing I/O or reading a clock. The
 * sender numbers each payload with Send and writes the returned datagram. It passes peer ACKs to
 * OnAck and calls Tick with the current time to collect retransmits. The receiver passes DATA
 * datagrams to OnReceive, sends back the ACK it produces and gets payloads in sequence order. On a
 * link reset, AbandonUnacked and ResetRx work as a pair: the sender's next seq becomes the
 * receiver's new expected seq.
 */
namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// Pure, time-free fragment-level selective-ACK reliability engine.
/// Caller supplies wall-clock timestamps; this class owns no I/O and no clock — only
/// knows which seqs are unacked, which are buffered out of order, and what to
/// retransmit when the RTO elapses.
/// </summary>
public sealed class RudpReliability
{
    /// <summary>Exponential-backoff cap: after this many consecutive retransmits of a
    /// seq, stop doubling (5 -> x32 of base RTO) so worst-case wall time stays bounded.</summary>
    private const int MaxBackoffShift = 5;
    /// <summary>Hard ceiling on the effective backoff interval regardless of base
    /// <see cref="_rtoMs"/>.</summary>
    private const int MaxBackoffRtoMs = 4000;

    private readonly int _rtoMs;
    /// <summary>
    /// _nextSeq is the next seq to assign; _rxNext is the lowest seq not yet delivered to the
    /// caller.
    /// </summary>
    private uint _nextSeq;
    private uint _rxNext;
    // seq -> (datagram, lastSentMs or null, retransmitCount) for unacked DATA
    private readonly Dictionary<uint, (RudpDatagram dg, long? sentMs, int retransmits)> _unacked = [];
    /// <summary>
    /// Holds received payloads that wait for earlier seqs; it only ever holds keys at or above
    /// _rxNext.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _rxBuffer = [];

    public RudpReliability(int rtoMs = 200) { _rtoMs = rtoMs; }

    /// <summary>Effective retransmit interval for a seq with <paramref name="retransmits"/>
    /// prior resends: <see cref="_rtoMs"/> doubled per retry, capped at
    /// <see cref="MaxBackoffShift"/>/<see cref="MaxBackoffRtoMs"/>.</summary>
    private long EffectiveRto(int retransmits)
    {
        var shift = Math.Min(retransmits, MaxBackoffShift);
        // With the default 200 ms, a seq waits 200 ms, then 400, 800, 1600 and 3200; the fifth and
        // later shifts give 6400, which is capped to 4000.
        return Math.Min((long)_rtoMs << shift, MaxBackoffRtoMs);
    }

    /// <summary>Bytes currently carried in flight (sum of payload bytes of unacked datagrams).</summary>
    public int InFlightBytes
    {
        get
        {
            var sum = 0;
            // Summed on every read, so the cost grows with the number of unacked datagrams.
            foreach (var entry in _unacked.Values)
                sum += entry.dg.Payload.Length;
            return sum;
        }
    }

    /// <summary>Assigns next seq to payload, registers the datagram (not yet timestamped) and returns it for the caller to write.</summary>
    public IReadOnlyList<RudpDatagram> Send(byte[] payload)
    {
        var seq = _nextSeq++;
        var dg = new RudpDatagram(RudpType.Data, seq, 0, payload);
        // The null timestamp means the retransmit clock starts at the next Tick, not at this call.
        _unacked[seq] = (dg, null, 0);
        return new[] { dg };
    }

    /// <summary>Handles an incoming DATA datagram, returns payloads now deliverable in order (may buffer a gap), and an ACK datagram to send back.</summary>
    public IReadOnlyList<byte[]> OnReceive(RudpDatagram d, out RudpDatagram? ackToSend)
    {
        // Always ACK what we received (so sender stops retransmitting it).
        ackToSend = new RudpDatagram(RudpType.Ack, 0, d.Seq, Array.Empty<byte>());

        if (d.Seq < _rxNext)
            return Array.Empty<byte[]>();    // stale duplicate: drop

        // A repeated out-of-order seq overwrites the stored payload, so that payload is still
        // delivered only once.
        _rxBuffer[d.Seq] = d.Payload;

        if (d.Seq != _rxNext)
            // Gap: hold for in-order delivery once we catch up.
            return Array.Empty<byte[]>();

        var delivered = new List<byte[]>();
        // For example, with _rxNext at 3 and seqs 4 and 5 buffered, the arrival of 3 delivers 3, 4
        // and 5 and leaves _rxNext at 6.
        while (_rxBuffer.Remove(_rxNext, out var next))
        {
            delivered.Add(next);
            _rxNext++;
        }
        return delivered;
    }

    /// <summary>Records peer's ACK for seq, removing it from the unacked-retransmit set (no-op if unknown).</summary>
    public void OnAck(uint ackSeq)
    {
        // Each ACK names a single seq, so a datagram leaves the set only through its own ACK.
        _unacked.Remove(ackSeq);
    }

    /// <summary>Drops every unacked DATA datagram (used on link reset) and returns the seq
    /// the next send will use, so the receiver can line up with <see cref="ResetRx"/>.</summary>
    public uint AbandonUnacked()
    {
        _unacked.Clear();
        // Seqs are not rewound; the value returned is the first seq sent after the reset.
        return _nextSeq;
    }

    /// <summary>Raises the next expected in-order seq (link reset) and discards all buffered out-of-order
    /// payloads. No-op if <paramref name="newRxNext"/> &lt;= current.</summary>
    public void ResetRx(uint newRxNext)
    {
        // Ignoring lower values stops a late or repeated reset from moving delivery backwards and
        // letting old seqs be delivered again.
        if (newRxNext <= _rxNext) return;
        _rxNext = newRxNext;
        _rxBuffer.Clear();
    }

    /// <summary>Time-driven step: returns datagrams to retransmit because they waited for >= their effective backoff RTO
    /// since last send without being acked (exponential per-seq backoff, capped — see <see cref="EffectiveRto"/>).
    /// Returned datagrams are counted and stay registered until acked.</summary>
    public IReadOnlyList<RudpDatagram> Tick(long nowMs)
    {
        List<RudpDatagram>? resend = null;
        // Snapshot keys; mutating dict during enumeration is illegal.
        foreach (var seq in _unacked.Keys.ToArray())
        {
            var (dg, sentMs, retransmits) = _unacked[seq];
            if (sentMs is null)
            {
                _unacked[seq] = (dg, nowMs, retransmits);   // first time seeing it: just record timestamp
                continue;
            }
            // Elapsed time is measured from the last send stamp; each resend raises the count, so
            // the next wait doubles.
            if (nowMs - sentMs.Value >= EffectiveRto(retransmits))
            {
                resend ??= [];
                resend.Add(dg);
                _unacked[seq] = (dg, nowMs, retransmits + 1);
            }
        }
        return resend ?? (IReadOnlyList<RudpDatagram>)Array.Empty<RudpDatagram>();
    }
}
