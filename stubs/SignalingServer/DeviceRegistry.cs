// Part of the stand-in signalling server: registered devices, kept across restarts.
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>Registered devices (9-digit id → secret), saved to <c>devices.json</c> in the data folder.</summary>
public sealed class DeviceRegistry
{
    private readonly string _file;
    private readonly Dictionary<string, string> _devices;
    private readonly object _gate = new();

    public DeviceRegistry(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "devices.json");
        _devices = File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? new()
            : new();
    }

    /// <summary>Issues a new unique 9-digit id and a random secret, and saves them.</summary>
    public (string Id, string Secret) Register()
    {
        lock (_gate)
        {
            string id;
            do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (_devices.ContainsKey(id));
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            _devices[id] = secret;
            File.WriteAllText(_file, JsonSerializer.Serialize(_devices));
            return (id, secret);
        }
    }

    public bool Verify(string id, string secret)
    {
        lock (_gate)
            return _devices.TryGetValue(id, out var known)
                && CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(known), System.Text.Encoding.UTF8.GetBytes(secret));
    }
}
