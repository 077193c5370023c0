/*
 * Runs device registration and sign-in against the signalling server fixture with an in-memory
 * identity store. It checks that a new identity is registered and saved, reused from the store
 * later, and replaced when a new registration is forced.
 */
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.SignalR;

namespace RemoteDesktop.Tests.App;

public sealed class DeviceRegistrationTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    private sealed class MemoryStore : IIdentityStore
    {
        /// <summary>
        /// Load returns this same instance, which lets the test check reuse with Assert.Same.
        /// </summary>
        public DeviceIdentity? Stored;
        public DeviceIdentity? Load() => Stored;
        public void Save(DeviceIdentity identity) => Stored = identity;
    }

    [Fact]
    public async Task First_start_registers_and_signs_in_later_starts_reuse_the_stored_identity()
    {
        var store = new MemoryStore();
        var identity = await DeviceRegistrationClient.EnsureRegisteredAsync(store, server.BaseUrl);
        Assert.Matches("^[0-9]{9}$", identity.Id);
        Assert.Same(identity, store.Stored);

        // Connecting with the new identity shows that the server accepts it; the client is
        // disposed before the next steps.
        await using (var client = new SignalRSignalingClient(server.HubUrl))
            await client.ConnectAsync(identity);

        // A stored identity is used without asking any server (nothing listens on port 1).
        Assert.Same(identity, await DeviceRegistrationClient.EnsureRegisteredAsync(store, "http://127.0.0.1:1"));
        // A rejected identity is replaced by a new registration.
        var renewed = await DeviceRegistrationClient.RegisterNewAsync(store, server.BaseUrl);
        Assert.NotEqual(identity.Id, renewed.Id);
        Assert.Same(renewed, store.Stored);
    }
}
