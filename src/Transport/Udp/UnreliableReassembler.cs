/*
 * Rebuilds frames from fragments that may arrive late, more than once or not at all, and reports
 * loss instead of waiting for resends. Add records the highest frame id seen and flags a gap when
 * an id jumps by more than one. It stores each fragment in a per-frame Partial and returns the
 * joined bytes once every index is present. Each call then evicts partial frames that lag the
 * newest id by the window or more, which also flags loss.
 */
namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// Reassembles UNRELIABLE frame fragments without retransmit, and DETECTS loss instead.
/// Fragments come tagged with a sender frame id (incrementing per frame). A frame is delivered
/// complete when all its fragments arrive. Fragments within/across frames may be lost or arrive out of order.
/// A frame-id gap or an incomplete frame lagging the newest by >= window means "we lost a frame" ->
/// <c>lossDetected = true</c> and the lagging incomplete frames are abandoned (caller may then request a keyframe).
/// </summary>
public sealed class UnreliableReassembler
{
    private sealed class Partial
    {
        public readonly byte[][] Frags;     // index -> fragment bytes (null = not yet arrived)
        /// <summary>
        /// Have counts distinct filled slots, so a duplicate fragment cannot complete a frame
        /// early.
        /// </summary>
        public int Have;
        public int Count => Frags.Length;
        public Partial(int count) { Frags = new byte[count][]; }
    }

    private const int MaxFrags = 8192;            // upper bound on fragments per frame
    private readonly int _window;     // how far behind (by id) a partial frame may lag before it's declared lost
    private readonly Dictionary<uint, Partial> _inProgress = new();
    /// <summary>
    /// -1 means no frame has been seen yet, so the first id never counts as a gap; a long holds
    /// every uint id as well as this marker.
    /// </summary>
    private long _highestFrameId = -1;

    /// <summary>
    /// Window values below 1 are raised to 1.
    /// </summary>
    public UnreliableReassembler(int window = 8) { _window = window < 1 ? 1 : window; }

    /// <summary>
    /// Feed one fragment. Returns the assembled payload when a frame completes, else null.
    /// <paramref name="lossDetected"/> is set when a fragment arrived from a frame id beyond the
    /// previous highest + 1 (id gap) or an incomplete frame was evicted for lagging the window;
    /// the caller should request a keyframe.
    /// </summary>
    public byte[]? Add(uint frameId, int fragIndex, int fragCount, byte[] data, out bool lossDetected)
    {
        lossDetected = false;

        // Frame-id gap => at least one earlier frame was lost.
        if (_highestFrameId >= 0 && frameId > _highestFrameId + 1) lossDetected = true;
        // If the highest id is 5 and id 8 arrives, 8 > 6 flags loss and the highest becomes 8; a
        // late id 3 neither flags a gap nor lowers it.
        if (frameId > _highestFrameId) _highestFrameId = frameId;

        // A fragment with an index outside 0 to count-1, or a count above 8192, is not stored, yet
        // it still advances the highest id and triggers eviction.
        byte[]? complete = null;
        // A fragCount of 0 or 1 returns data as-is and drops any partial frame held under this id.
        if (fragCount <= 1)
        {
            // Single-fragment frame: complete immediately.
            complete = data;
            _inProgress.Remove(frameId);
        }
        else if (fragCount <= MaxFrags && fragIndex >= 0 && fragIndex < fragCount)
        {
            // A fragment whose count differs from the stored Partial starts that frame over and
            // discards the fragments already held.
            if (!_inProgress.TryGetValue(frameId, out var p) || p.Count != fragCount)
            {
                p = new Partial(fragCount);
                _inProgress[frameId] = p;
            }
            if (p.Frags[fragIndex] == null)
            {
                p.Frags[fragIndex] = data;
                p.Have++;
            }
            if (p.Have == p.Count)
            {
                complete = Concat(p);
                _inProgress.Remove(frameId);
            }
        }

        // Evict partial frames that have fallen out of the window (lost fragments that will never arrive).
        EvictOld(ref lossDetected);
        return complete;
    }

    /// <summary>Drop partial frames whose id lags the newest frame by >= window: declared lost.</summary>
    private void EvictOld(ref bool lossDetected)
    {
        if (_highestFrameId < 0 || _inProgress.Count == 0) return;
        List<uint>? dead = null;
        foreach (var id in _inProgress.Keys)
            if (_highestFrameId - id >= _window) (dead ??= []).Add(id);
        if (dead == null) return;
        foreach (var id in dead) _inProgress.Remove(id);
        lossDetected = true;
    }

    private static byte[] Concat(Partial p)
    {
        var len = 0;
        // Every slot is filled here because Have equals Count, so no entry is null.
        for (var i = 0; i < p.Count; i++) len += p.Frags[i].Length;
        var outB = new byte[len];
        var o = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var f = p.Frags[i];
            Buffer.BlockCopy(f, 0, outB, o, f.Length);
            o += f.Length;
        }
        return outB;
    }
}
