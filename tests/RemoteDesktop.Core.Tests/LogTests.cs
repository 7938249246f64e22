/*
 * Covers the access log and the choice of log folder. AccessLog.Folder is pointed at a fresh
 * temporary folder, two entries are appended along with two unreadable lines, and Read must return
 * only the valid entries, newest first, with the name trimmed and a negative duration stored as 0.
 * Read also honours its limit.
 */
using RemoteDesktop.Core.Diagnostics;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Tests;

public class LogTests
{
    [Fact]
    public void Access_log_reads_newest_first_and_formats_durations()
    {
        AccessLog.Folder = Path.Combine(Path.GetTempPath(), "rd-access-" + Guid.NewGuid().ToString("N"));
        var start = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

        AccessLog.Append(start, TimeSpan.FromSeconds(3725), " Ayşe ");
        AccessLog.Append(start.AddHours(1), TimeSpan.FromSeconds(-5), "Mehmet");
        File.AppendAllText(AccessLog.Path, "{}\nnot json\n");

        var entries = AccessLog.Read();
        Assert.Equal([new AccessEntry(start.AddHours(1), 0, "Mehmet"), new AccessEntry(start, 3725, "Ayşe")], entries);
        Assert.Single(AccessLog.Read(limit: 1));

        // FormatDuration drops partial units. 179 s shows as 2 minutes, and 3725 s (1 h 2 min 5 s)
        // shows as hours and minutes only.
        Assert.Equal("59 sn", AccessLog.FormatDuration(59));
        Assert.Equal("2 dk", AccessLog.FormatDuration(179));
        Assert.Equal("1 sa 2 dk", AccessLog.FormatDuration(entries[1].Seconds));
    }

    [Fact]
    public void Log_folder_depends_on_privilege()
    {
        // Resolve picks the first base folder when privileged and the second otherwise, and
        // appends the same application folder name to either.
        Assert.Equal(Path.Combine("common", "Rallazo"), LogFolder.Resolve(true, "common", "local"));
        Assert.Equal(Path.Combine("local", "Rallazo"), LogFolder.Resolve(false, "common", "local"));
        Assert.EndsWith("Rallazo", LogFolder.Path);
    }
}
