namespace RemoteDesktop.Core.AddressBook;

/// <summary>A remembered remote computer: its id, the name shown for it and when it was last reached.</summary>
public sealed record AddressBookEntry(string DeviceId, string DisplayName, DateTime LastConnectedAt, string? SavedPasswordKeyBase64);
