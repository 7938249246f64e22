/*
 * A saved remote device record, plus a store interface that loads all records, upserts one and
 * removes one by device id.
 */
namespace RemoteDesktop.Core.AddressBook;

public record AddressBookEntry(
    string DeviceId,
    string DisplayName,
    DateTime LastConnectedAt,
    string? SavedPasswordKeyBase64 = null);

public interface IAddressBookStore
{
    IReadOnlyList<AddressBookEntry> LoadAll();
    void Upsert(AddressBookEntry entry);
    void Remove(string deviceId);
}
