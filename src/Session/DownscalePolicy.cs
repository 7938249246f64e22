namespace RemoteDesktop.Core.Session;

/// <summary>
/// Выбор коэффициента уменьшения экрана для кодирования:
/// без уменьшения — 1, с уменьшением — обычный коэффициент,
/// в режиме потерь — коэффициент режима потерь.
/// </summary>
public static class DownscalePolicy
{
    public static int SelectFactor(
        bool downscaling, bool lossMode, int normalFactor, int lossFactor)
    {
        // Loss mode takes priority over the downscaling flag.
        if (lossMode)
            return lossFactor;
        return downscaling ? normalFactor : 1;
    }

    /// <summary>Множитель даунскейла в режиме потерь, растущий с длиной серии
    /// сброшенных без отправки кадров: без сбросов — base, дальше base удваивается
    /// с каждым сброшенным подряд кадром, но не превышает maxFactor.</summary>
    public static int LossFactor(int abandonStreak, int baseFactor, int maxFactor)
    {
        if (abandonStreak <= 0)
            return Math.Min(baseFactor, maxFactor);
        // The shift is capped at 30 and done in long so a long streak cannot overflow; e.g. base
        // 2, streak 3, max 8 gives min(16, 8) = 8.
        return (int)Math.Min((long)baseFactor << Math.Min(abandonStreak, 30), maxFactor);
    }
}
