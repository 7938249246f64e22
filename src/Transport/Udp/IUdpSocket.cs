namespace RemoteDesktop.Core.Transport.Udp;

public interface IUdpSocket : IDisposable
{
    int LocalPort { get; }
    void SendTo(byte[] data, string host, int port);
    /// <summary>handler signature: (byte[] data, string senderHost, int senderPort)</summary>
    void OnReceived(Action<byte[], string, int> handler);
    void Listen();
}
