/*
 * Keeps a size-limited log of finished sessions in a file under Folder, with one JSON object per
 * line. Append serializes an AccessEntry and, under the shared Gate lock, appends it and then
 * calls Trim. Read takes the same lock, returns entries newest first and skips lines it cannot
 * parse. File errors are swallowed throughout, so logging never reaches callers.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Erişim kaydı — kimin, ne zaman, ne kadar bağlandığı.
/// Boyut sınırlı.
/// </summary>
public readonly record struct AccessEntry(DateTimeOffset StartedUtc, int Seconds, string PeerName);

public static class AccessLog
{
    /// <summary>
    /// Trim lets the file grow to MaxLines plus a tenth (2200 lines) before rewriting it to the
    /// newest 2000.
    /// </summary>
    private const int MaxLines = 2000;
    private static readonly object Gate = new();

    public static string Folder { get; set; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeskWarp");

    /// <summary>
    /// Path is recomputed on each access, so setting Folder redirects every later Append and Read.
    /// </summary>
    public static string Path => System.IO.Path.Combine(Folder, "erisim.log");

    /// <summary>
    /// Bittiği anda yazılır (oturum düşse de süre ölçülmüş olur). Sessizce
    /// yutar — bu dosyanın varlığı bağlantıyı aksatmayı hak etmiyor.
    /// </summary>
    public static void Append(DateTimeOffset startedUtc, TimeSpan duration, string peerName)
    {
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (directory != null) Directory.CreateDirectory(directory);

            // Negative durations are stored as 0 and the cast drops fractions, so 90.9 s becomes
            // 90. A null peer name becomes empty.
            var entry = new AccessEntry(
                startedUtc,
                (int)Math.Max(0, duration.TotalSeconds),
                (peerName ?? string.Empty).Trim());
            var line = JsonSerializer.Serialize(entry);

            lock (Gate)
            {
                File.AppendAllText(Path, line + Environment.NewLine, Encoding.UTF8);
                // Trim runs inside the lock so no Read or Append sees the file while it is being
                // rewritten.
                Trim();
            }
        }
        catch { }
    }

    private static void Trim()
    {
        try
        {
            var lines = File.ReadAllLines(Path);
            // Her yazımda diski yeniden yazmaması için yalnızca pay aşıldığında,
            // sınıra düşürerek.
            if (lines.Length <= MaxLines + MaxLines / 10) return;
            File.WriteAllLines(Path, lines[^MaxLines..], Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>Yeniden eskiye; dosya yoksa ya da okuma hatayla kesilirse boş.</summary>
    public static IReadOnlyList<AccessEntry> Read(int limit = 500)
    {
        var list = new List<AccessEntry>();
        try
        {
            if (!File.Exists(Path)) return list;

            lock (Gate)
            {
                foreach (var line in File.ReadLines(Path))
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        var entry = JsonSerializer.Deserialize<AccessEntry>(line);
                        // Entries whose StartedUtc is the default value are treated as unusable
                        // and skipped.
                        if (entry.StartedUtc != default)
                            list.Add(entry);
                    }
                    catch { }
                }
            }
        }
        catch { }

        list.Reverse();
        return list.Count <= limit ? list : list.GetRange(0, limit);
    }

    /// <summary>
    /// For example, 45 gives "45 sn", 125 gives "2 dk" and 3725 gives "1 sa 2 dk". Seconds beyond
    /// whole minutes are dropped once the value reaches 60.
    /// </summary>
    public static string FormatDuration(int seconds) =>
        seconds < 60 ? string.Format(CultureInfo.CurrentCulture, "{0} sn", seconds)
        : seconds < 3600 ? string.Format(CultureInfo.CurrentCulture, "{0} dk", seconds / 60)
        : string.Format(CultureInfo.CurrentCulture, "{0} sa {1} dk", seconds / 3600, seconds % 3600 / 60);
}
