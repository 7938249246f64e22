/*
 * Persistence interface for the device identity: Load reads it, Save writes it.
 */
namespace RemoteDesktop.Core.Identity;

public interface IIdentityStore
{
    DeviceIdentity Load();
    void Save(DeviceIdentity identity);
}
