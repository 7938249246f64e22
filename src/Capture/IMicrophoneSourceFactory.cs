namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Creates a microphone source each time the operator turns the microphone on, so the owner never
/// holds one failed instance across retries.
/// </summary>
public interface IMicrophoneSourceFactory
{
    /// <returns>A fresh source, or null if the microphone is unavailable.</returns>
    IMicrophoneSource? TryCreate();
}
