namespace RemoteDesktop.Core.Identity;

/// <summary>The device's identity at the signalling server: its 9-digit id and its secret.</summary>
public sealed record DeviceIdentity(string Id, string Secret);
