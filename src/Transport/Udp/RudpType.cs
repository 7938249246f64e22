/*
 * Packet type tags for the UDP layer. Values start at 1, so a zero byte matches no type.
 */
namespace RemoteDesktop.Core.Transport.Udp;

public enum RudpType : byte
{
    Syn = 1, SynAck = 2, Data = 3, Ack = 4,
    Ping = 5, Pong = 6, Fin = 7, Reset = 8, Unreliable = 9,
    KeyframeRequest = 10
}
