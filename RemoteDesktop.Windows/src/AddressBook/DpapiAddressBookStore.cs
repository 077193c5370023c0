/*
 * Keeps address book entries, keyed by device ID, in a file read through DpapiFile with
 * current-user protection scope. Each call holds one lock, rereads the whole list, and rewrites
 * the whole list when it changes.
 */
using System.Security.Cryptography;
using RemoteDesktop.Core.AddressBook;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.AddressBook;

public sealed class DpapiAddressBookStore : IAddressBookStore
{
    private readonly string _path;
    private readonly object _lock = new();

    public DpapiAddressBookStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() => AppDataFolder.File("addressbook.bin");

    public IReadOnlyList<AddressBookEntry> LoadAll()
    {
        lock (_lock) return ReadEntries();
    }

    public void Upsert(AddressBookEntry entry)
    {
        lock (_lock)
        {
            var list = ReadEntries();
            // Any earlier entries with the same DeviceId are dropped, so the updated entry ends up
            // last in the list.
            list.RemoveAll(e => e.DeviceId == entry.DeviceId);
            list.Add(entry);
            DpapiFile.Write(_path, list);
        }
    }

    public void Remove(string deviceId)
    {
        lock (_lock)
        {
            var list = ReadEntries();
            // The file is rewritten only when an entry was actually removed.
            if (list.RemoveAll(e => e.DeviceId == deviceId) == 0) return;
            DpapiFile.Write(_path, list);
        }
    }

    /// <summary>
    /// A null read becomes an empty list.
    /// </summary>
    private List<AddressBookEntry> ReadEntries() =>
        DpapiFile.Read<List<AddressBookEntry>>(_path, DataProtectionScope.CurrentUser) ?? new();
}
