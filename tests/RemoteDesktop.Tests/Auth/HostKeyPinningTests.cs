/*
 * Checks KnownHostStore's trust-on-first-use pinning against an in-memory persistence. It also
 * checks HostKey's short security codes, how typed input is normalised, and the fingerprint
 * length.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Tests.Auth;

public sealed class HostKeyPinningTests
{
    private sealed class MemoryPersistence : IKnownHostPersistence
    {
        public List<KnownHost> Saved = [];
        /// <summary>
        /// Load and Save both copy the list, so the store cannot change what the test holds except
        /// through Save.
        /// </summary>
        public IReadOnlyList<KnownHost> Load() => Saved.ToList();
        public void Save(IReadOnlyList<KnownHost> hosts) => Saved = hosts.ToList();
    }

    private static readonly DateTime Now = new(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    private static readonly byte[] KeyA = [1, 2, 3, 4], KeyB = [9, 8, 7, 6];

    [Fact]
    public void First_key_is_pinned_then_a_changed_or_missing_key_is_reported_until_trusted()
    {
        var persistence = new MemoryPersistence();
        var store = new KnownHostStore(persistence);

        Assert.Equal(PinCheck.Ok, store.Check("111222333", KeyA, Now));          // first use pins
        Assert.Equal(KeyA, Assert.Single(persistence.Saved).PublicKey);
        // A new array with the same bytes passes, so keys are compared by content.
        Assert.Equal(PinCheck.Ok, store.Check("111222333", [1, 2, 3, 4], Now));
        Assert.Equal(PinCheck.HostKeyMismatch, store.Check("111222333", KeyB, Now));
        Assert.Equal(PinCheck.HostKeyMissing, store.Check("111222333", null, Now));
        Assert.Equal(KeyA, store.PinnedKey("111222333"));                        // a report changes no pin

        store.Trust("111222333", KeyB, Now);
        Assert.Equal(PinCheck.Ok, store.Check("111222333", KeyB, Now));
        Assert.Equal(PinCheck.HostKeyMismatch, store.Check("111222333", KeyA, Now));
        // Trust replaces the pin rather than adding a second entry, and stamps it with the time
        // given.
        Assert.Equal(Now, Assert.Single(persistence.Saved).PinnedAtUtc);

        Assert.Equal(PinCheck.Ok, store.Check("444555666", null, Now));          // nothing to pin
        Assert.Null(store.PinnedKey("444555666"));
    }

    [Fact]
    public void Security_codes_are_stable_and_typed_codes_are_normalized()
    {
        var code = HostKey.ShortCode(KeyA);
        // Four groups of four characters from the Crockford Base32 alphabet: digits and capitals
        // without I, L, O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){3}$", code);
        Assert.Equal(code, HostKey.ShortCode([1, 2, 3, 4]));
        Assert.NotEqual(code, HostKey.ShortCode(KeyB));
        Assert.Equal(32, HostKey.Fingerprint(KeyA).Length);

        Assert.True(HostKey.CodesMatch(" " + code.Replace("-", " ").ToLowerInvariant(), code));
        Assert.False(HostKey.CodesMatch(HostKey.ShortCode(KeyB), code));
        Assert.Null(HostKey.NormalizeCode(code[..^1]));                          // not complete yet
        // Typed look-alikes are mapped: o and O become 0, and I, i, l and L become 1, so oIl1
        // gives 0111. Spaces and dashes both separate groups.
        Assert.Equal("0111-0111-0111-0111", HostKey.NormalizeCode("oIl1 OiL1-o1l1 0111"));
    }
}
