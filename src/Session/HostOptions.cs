/*
 * Holds per-session host settings. Input, file transfer, clipboard and cursor drawing default on
 * at 15 fps, running programs defaults off, and callbacks let the host elevate, run a RunRequest
 * or resolve the desktop path.
 */
using RemoteDesktop.Core.Files;

namespace RemoteDesktop.Core.Session;

public sealed class HostOptions
{
    public bool AllowInput { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public int TargetFps { get; set; } = 15;
    public bool DrawCursor { get; set; } = true;
    public bool PermanentInstall { get; init; }
    public Action? ElevateRequested { get; set; }

    // Uygulama açma/komut çalıştırma — varsayılan KAPALI.
    public bool AllowRun { get; set; }
    public Func<RunRequest, RunOutcome>? RunProgram { get; set; }

    public Func<string>? ResolveDesktopPath { get; set; }
}
