namespace RemoteDesktop.Core.Capture;

/// <summary>Один прямоугольник захвата в координатах экрана.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height);

/// <summary>Copy-rect: прямоугольник экрана, перенесённый из (SrcX, SrcY) в Dest.</summary>
public readonly record struct ScreenMove(int SrcX, int SrcY, ScreenRect Dest);

/// <summary>
/// Кадр экрана: BGRA-байты в управляемом массиве.
/// </summary>
public sealed class CapturedFrame
{
    /// <summary>
    /// Builds a frame with no region data, so Dirty and Moves stay null rather than empty.
    /// </summary>
    public CapturedFrame(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    /// <summary>
    /// Dirty and Moves are stored as given; null and an empty list are kept apart.
    /// </summary>
    public CapturedFrame(int width, int height, byte[] bgra,
        System.Collections.Generic.IReadOnlyList<ScreenRect>? dirty,
        System.Collections.Generic.IReadOnlyList<ScreenMove>? moves)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
        Dirty = dirty;
        Moves = moves;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Holds BGRA bytes, four per pixel, so a full frame is Width * Height * 4 bytes, e.g. 1920 x
    /// 1080 gives 8,294,400.
    /// </summary>
    public byte[] Bgra { get; }
    /// <summary>Грязные регионы кадра.</summary>
    public System.Collections.Generic.IReadOnlyList<ScreenRect>? Dirty { get; }
    /// <summary>Copy-rect-перемещения кадра.</summary>
    public System.Collections.Generic.IReadOnlyList<ScreenMove>? Moves { get; }
}

/// <summary>Реализация захвата экрана на клиенте.</summary>
public interface IScreenCapturer : IDisposable
{
    /// <summary>
    /// GetMonitors builds its default single monitor from these two sizes.
    /// </summary>
    int ScreenWidth { get; }
    int ScreenHeight { get; }

    /// <summary>Пытается получить новый кадр. null — нового кадра нет.</summary>
    CapturedFrame? TryCaptureFrame(int timeoutMs = 100);

    // --- Диагностика этапов захвата. По умолчанию 0 — данных нет. ---

    /// <summary>Время ожидания нового кадра, мкс.</summary>
    long LastWaitMicros => 0;

    /// <summary>Время копирования BGRA в управляемый массив, мкс.</summary>
    long LastCopyMicros => 0;

    /// <summary>Время работы с контекстом устройства, мкс.</summary>
    long LastDcMicros => 0;

    /// <summary>Время блита кадра, мкс.</summary>
    long LastBlitMicros => 0;

    /// <summary>Время чтения кадра обратно в память, мкс.</summary>
    long LastReadbackMicros => 0;

    /// <summary>Время постобработки кадра, мкс.</summary>
    long LastPostProcessMicros => 0;

    /// <summary>Число мониторов; по умолчанию один.</summary>
    int MonitorCount => 1;

    /// <summary>Индекс захватываемого монитора.</summary>
    int CurrentMonitor => 0;

    /// <summary>Выбирает монитор для захвата; по умолчанию ничего не делает.</summary>
    void SelectMonitor(int index) { }

    /// <summary>Список мониторов; по умолчанию — один основной с размером экрана.</summary>
    IReadOnlyList<MonitorDescriptor> GetMonitors()
        => new[] { new MonitorDescriptor(0, ScreenWidth, ScreenHeight, true) };

    /// <summary>Левый верхний угол текущего монитора.</summary>
    (int X, int Y) CurrentMonitorOrigin => (0, 0);
}
