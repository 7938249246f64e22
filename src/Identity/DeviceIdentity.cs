/*
 * Holds a device's Id together with its Secret in an immutable record.
 */
namespace RemoteDesktop.Core.Identity;

public record DeviceIdentity(string Id, string Secret);
