/*
 * A plain kind-plus-payload message passed over the signaling channels.
 */
namespace RemoteDesktop.Core.Signaling;

public record SignalMessage(string Kind, string Payload);
