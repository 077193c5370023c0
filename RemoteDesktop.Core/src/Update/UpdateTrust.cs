using System.Collections.ObjectModel;

namespace RemoteDesktop.Core.Update;

/// <summary>
/// The built-in trusted update keys (key id → SubjectPublicKeyInfo). It holds none: the publisher's
/// signing keys are not part of this source, so the shipped program refuses every update manifest.
/// </summary>
public static class UpdateTrust
{
    public static IReadOnlyDictionary<int, byte[]> Keys => ReadOnlyDictionary<int, byte[]>.Empty;
}
