namespace RemoteDesktop.Core.Session;

/// <summary>
/// Оценка «перегрузки» по истории задержек (RTT): за базу берётся минимальный RTT сеанса,
/// медленно дрейфующий вверх, а превышение над базой (за вычетом мёртвой зоны) даёт
/// давление от 0 до 1.
/// </summary>
public sealed class DelayPressureEstimator
{
    /// <summary>Доля превышения над базой, на которую база сдвигается вверх за каждый сэмпл
    /// выше базы.</summary>
    private const double BaselineDriftUp = 0.001;

    /// <summary>
    /// -1 marks "no sample yet"; any real RTT is 0 or more, so the first sample always becomes the
    /// base.
    /// </summary>
    private double _baselineMs = -1;
    private readonly double _excessForFullMs;
    private readonly double _deadbandMs;

    public DelayPressureEstimator(double excessForFullMs, double deadbandMs = 0)
    {
        _excessForFullMs = excessForFullMs;
        _deadbandMs = deadbandMs;
    }

    /// <summary>Текущая база — минимум сессии, смещающийся вверх только на дрейфе.</summary>
    public double BaselineMs => _baselineMs;

    /// <summary>
    /// Принять сырой RTT и вернуть давление от 0 до 1; отрицательное значение — нет измерения.
    /// <para>Мертвая зона (<c>deadbandMs</c>) — зазор выше базы, который не считается нагрузкой.
    /// </para>
    /// </summary>
    public double Update(double rttMs)
    {
        if (rttMs < 0) return 0;
        // Первый сэмпл и новый минимум переустанавливают базу.
        if (_baselineMs < 0 || rttMs < _baselineMs)
        {
            _baselineMs = rttMs;
            return 0;
        }
        var sample = rttMs - _baselineMs;
        // The base creeps up by 0.1% of the excess per sample, e.g. base 20 ms with RTT 120 ms
        // moves it to 20.1 ms, so a lasting higher path delay slowly becomes the new base.
        _baselineMs += sample * BaselineDriftUp;
        var pressure = sample - _deadbandMs;
        // Example: base 20, deadband 10, full at 100: an RTT of 80 gives (60-10)/100 = 0.5. The
        // excess is measured before the drift is applied.
        return pressure <= 0
            ? 0
            : Math.Min(1.0, pressure / _excessForFullMs);
    }
}
