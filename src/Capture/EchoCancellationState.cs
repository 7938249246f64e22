namespace RemoteDesktop.Core.Capture;

/// <summary>Microphone echo cancellation state. The UI never implies cancellation unless Active;
/// Unavailable wording must use mute/push-to-talk.</summary>
public enum EchoCancellationState
{
    /// <summary>AEC could not be established; the UI uses mute/push-to-talk wording.</summary>
    Unavailable,
    /// <summary>Mic audio carries echo cancellation.</summary>
    Active,
    /// <summary>No local playback exists to echo, so cancellation is not needed.</summary>
    NotNeeded,
}
