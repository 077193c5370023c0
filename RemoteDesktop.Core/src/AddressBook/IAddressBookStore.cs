namespace RemoteDesktop.Core.AddressBook;

/// <summary>The address book: at most one entry per device id.</summary>
public interface IAddressBookStore
{
    IReadOnlyList<AddressBookEntry> LoadAll();
    /// <summary>Replaces any entry with the same device id.</summary>
    void Upsert(AddressBookEntry entry);
    void Remove(string deviceId);
}
