namespace RemoteDesktop.Core.Capture;

/// <summary>Дескриптор монитора: статические данные (индекс, разрешение) без захвата экрана.</summary>
public record MonitorDescriptor(int Index, int Width, int Height, bool IsPrimary);

/// <summary>Список мониторов и индекс текущего.</summary>
public record MonitorList(int Current, IReadOnlyList<MonitorDescriptor> Monitors)
{
    /// <summary>
    /// Current is stored separately and is not checked against this count.
    /// </summary>
    public int Count => Monitors.Count;
}
