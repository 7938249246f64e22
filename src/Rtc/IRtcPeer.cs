using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Rtc;

/// <summary>
/// One path to the remote peer, negotiated by offer and answer over signaling: text and binary
/// messages both ways once Connected has fired.
/// </summary>
public interface IRtcPeer : IDisposable
{
    event Action<string>? IceCandidateGenerated;
    event Action? Connected;
    event Action? Closed;
    event Action<string>? DataMessageReceived;
    event Action<byte[]>? BinaryMessageReceived;
    event Action<CapturedFrame>? FrameReceived;

    Task<string> CreateOfferAsync();
    Task<string> CreateAnswerAsync(string remoteOfferSdp);
    Task ApplyAnswerAsync(string remoteAnswerSdp);
    void AddIceCandidate(string candidateJson);

    void SendData(string message);
    void SendBinary(byte[] payload);
    void SendFrame(CapturedFrame frame);

    /// <summary>Bytes queued but not yet on the wire; senders pace frames by it.</summary>
    long BufferedAmount { get; }

    void Close();

    /// <summary>Switches to the key agreed by authentication; a path that keeps its own key ignores it.</summary>
    void SetDataKey(byte[] key) { }

    /// <summary>Drops data still waiting to be sent; a path without its own buffer has nothing to drop.</summary>
    void AbandonBufferedData() { }

    /// <summary>Null where the path does not measure its round trip.</summary>
    double? SmoothedRttMs => null;

    /// <summary>True once per keyframe the remote side asked for; only lossy paths ask.</summary>
    bool ConsumeScreenKeyframeRequest() => false;
}
