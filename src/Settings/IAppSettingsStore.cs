/*
 * Settings persistence interface: LoadOrCreate returns the app settings, and Save writes them
 * back.
 */
namespace RemoteDesktop.Core.Settings;

public interface IAppSettingsStore
{
    AppSettings LoadOrCreate();
    void Save(AppSettings settings);
}
