/*
 * Local-network signaling channel that sends SignalMessage values and raises MessageReceived for
 * incoming ones.
 */
namespace RemoteDesktop.Core.Signaling;

public interface ILanSignalingChannel : IDisposable
{
    event Action<SignalMessage>? MessageReceived;
    System.Threading.Tasks.Task SendAsync(SignalMessage m);
}
