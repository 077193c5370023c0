namespace RemoteDesktop.Windows.Storage;

using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;

/// <summary>
/// Tüm Windows oturumlarında ortak olan makine geneli kimlik bilgileri; <see cref="MachineCredentialStore"/>
/// ile DPAPI korumalı bir dosyada saklanır. Servisin kimliğini ve anahtarlarını süreç yeniden
/// başlatmaları arasında korur.
/// </summary>
public sealed record MachineCredentials(
	DeviceIdentity Identity,
	byte[] AuthSalt,
	byte[] PersistentPasswordKey,
	byte[]? HostSigningKey = null,
	ProxySettings? Proxy = null,
	bool AllowRemoteRestart = false);
