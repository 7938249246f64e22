using System;

namespace RemoteDesktop.Core.Diagnostics;

/// <summary>
/// Where logs are written: the shared program data folder for a
/// privileged process, the user's local app data otherwise.
/// </summary>
public static class LogFolder
{
    private const string FolderName = "Rallazo";

    /// <summary>
    /// The folder is chosen here without reading the environment. Example: privileged with
    /// "C:\ProgramData" gives "C:\ProgramData\Rallazo".
    /// </summary>
    public static string Resolve(bool privileged, string commonAppData, string localAppData) =>
        System.IO.Path.Combine(privileged ? commonAppData : localAppData, FolderName);

    /// <summary>
    /// This is evaluated once, when the type is first used, and stays fixed for the process.
    /// </summary>
    public static string Path { get; } = Resolve(Environment.IsPrivilegedProcess,
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
}
