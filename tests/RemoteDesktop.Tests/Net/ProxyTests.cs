/*
 * Follows proxy settings from form fields all the way to live requests. ProxyInputValidator joins
 * the settings form's fields into one address, ProxySettings normalizes a saved address, and
 * ProxyFactory builds HttpClient handlers and can set a process-wide default. Two tests run a
 * small HTTP proxy or server on a loopback TcpListener and read the request line to see which path
 * a request took. ConfigureProcess changes state that every client in the process shares, so the
 * class runs in a collection with parallel runs turned off and resets that state afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteDesktop.Core.Net;

namespace RemoteDesktop.Tests.Net;

/// <summary>Alone: one test sets the process-wide default proxy, which other tests' clients use.</summary>
[CollectionDefinition(nameof(ProxyTests), DisableParallelization = true)]
public sealed class ProcessProxyCollection;

[Collection(nameof(ProxyTests))]
public sealed class ProxyTests
{
    [Fact]
    public void Proxy_fields_are_checked_and_joined_into_a_normalized_address()
    {
        // Host and port are trimmed before they are joined; with authentication off, an empty user
        // name is accepted.
        Assert.True(ProxyInputValidator.TryBuildAddress("http", " proxy.local ", "8080 ", false, "", false, out var a, out _));
        Assert.Equal("http://proxy.local:8080", a);
        // An IPv6 host is put in brackets in the address.
        Assert.True(ProxyInputValidator.TryBuildAddress("socks5", "::1", "1080", true, "ali", false, out a, out _));
        Assert.Equal("socks5://[::1]:1080", a);
        // With the last flag set, an http proxy with authentication on accepts an empty user name;
        // the same on socks5 is refused below.
        Assert.True(ProxyInputValidator.TryBuildAddress("http", "10.0.0.5", "3128", true, "", true, out _, out _));

        // Each row breaks one rule: an unknown scheme, an empty host, a host with a space, a port
        // of 0, above 65535 or not a number, a blank user name, or the last flag on socks5.
        foreach (var (scheme, host, port, auth, user, win) in new[]
        {
            ("ftp", "h", "1", false, "", false), ("http", "", "80", false, "", false),
            ("http", "a b", "80", false, "", false), ("http", "h", "0", false, "", false),
            ("http", "h", "70000", false, "", false), ("http", "h", "x", false, "", false),
            ("http", "h", "80", true, " ", false), ("socks5", "h", "1080", true, "", true),
        })
        {
            // A refusal always comes with no address and a non-empty message.
            Assert.False(ProxyInputValidator.TryBuildAddress(scheme, host, port, auth, user, win, out var none, out var error));
            Assert.Null(none);
            Assert.False(string.IsNullOrEmpty(error));
        }

        // Case, surrounding spaces and a trailing slash are removed; the Uri may print its own
        // trailing slash, hence TrimEnd.
        Assert.True(ProxySettings.TryNormalizeAddress(" HTTP://Proxy.Local:8080/ ", out var uri, out _));
        Assert.Equal("http://proxy.local:8080", uri!.ToString().TrimEnd('/'));
        // An address with no scheme or port gets port 80.
        Assert.True(ProxySettings.TryNormalizeAddress("proxy.local", out uri, out _));
        Assert.Equal(80, uri!.Port);
        // Refused: null or empty input, an unknown scheme, user info in the address, a path, and a
        // socks5 address with no port.
        foreach (var bad in new[] { null, "", "ftp://h:21", "http://u:p@h:80", "http://h:80/path", "socks5://h" })
            Assert.False(ProxySettings.TryNormalizeAddress(bad, out _, out _), bad);
    }

    [Fact]
    public async Task Manual_http_proxy_with_credentials_carries_the_request()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var seen = new List<string>();
        var server = Task.Run(async () =>
        {
            // Answers 407 until the request carries the credentials, on as many connections as it takes.
            for (bool done = false; !done;)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                while (!done)
                {
                    var head = new List<string>();
                    // Reads header lines up to the blank line that ends a request head.
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        head.Add(line);
                    // An empty head means the client closed this connection, so the outer loop
                    // accepts the next one.
                    if (head.Count == 0) break;
                    seen.Add(head[0]);
                    // The request counts as authorized only with the exact Basic header for this
                    // user and password.
                    done = head.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ali:gizli")));
                    // Both replies carry Content-Length so the connection can be reused for the
                    // retry; the 407 carries the Basic challenge that makes the handler send
                    // credentials.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(done
                        ? "HTTP/1.1 200 OK\r\nContent-Length: 9\r\n\r\nvia-proxy"
                        : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"t\"\r\nContent-Length: 0\r\n\r\n"));
                }
            }
        });

        var settings = new ProxySettings(ProxyMode.Manual, $"http://127.0.0.1:{port}", "ali", "gizli", false, null);
        // The target host is under the reserved .invalid domain and cannot resolve, so a
        // successful body proves the request went through the proxy.
        var target = new Uri("http://rallazo.invalid/api/version/latest");
        using var http = new HttpClient(ProxyFactory.CreateHandler(settings)) { Timeout = TimeSpan.FromSeconds(10) };
        Assert.Equal("via-proxy", await http.GetStringAsync(target));
        await server;
        Assert.Equal(2, seen.Count);               // a 407 challenge, then the request with credentials
        // Through a proxy, the request line carries the absolute target URI rather than only the
        // path.
        Assert.All(seen, l => Assert.Equal("GET http://rallazo.invalid/api/version/latest HTTP/1.1", l));
        // IsActiveFor is true for a manual proxy, false in DirectOnly mode, and false with no
        // settings even when a WebProxy is passed.
        Assert.True(ProxyFactory.IsActiveFor(settings, target, null));
        Assert.False(ProxyFactory.IsActiveFor(settings with { Mode = ProxyMode.DirectOnly }, target, null));
        Assert.False(ProxyFactory.IsActiveFor(null, target, new WebProxy()));

        // Nothing listens any more: the failure is told in words.
        listener.Stop();
        using var dead = new HttpClient(ProxyFactory.CreateHandler(settings)) { Timeout = TimeSpan.FromSeconds(10) };
        var ex = await Assert.ThrowsAnyAsync<HttpRequestException>(() => dead.GetStringAsync(target));
        // DescribeFailure must give the proxy-specific message for a connection refused by the
        // proxy address.
        Assert.Contains("vekil", ProxyFactory.DescribeFailure(ex));
    }

    [Fact]
    public async Task System_mode_does_not_use_the_saved_proxy_that_the_process_default_carries()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Answers a single request and returns its first line, which shows whether the request
        // came directly or through a proxy.
        var requestLine = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            var first = await reader.ReadLineAsync();
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"u8.ToArray());
            return first;
        });
        var saved = new ProxySettings(ProxyMode.Manual, $"http://127.0.0.1:{port}", null, null, false, null);
        // The process default now points at this same listener, so any request sent through it
        // would arrive here in proxy form.
        ProxyFactory.ConfigureProcess(saved);
        // The default is reset in finally, so later tests' clients never go through this listener.
        try
        {
            // Mode None must build a handler that bypasses the process default that was just set.
            using var http = new HttpClient(ProxyFactory.CreateHandler(saved with { Mode = ProxyMode.None }));
            await http.GetStringAsync($"http://127.0.0.1:{port}/api/version/latest");
            // Straight to the server; through the saved proxy the line would carry the whole address.
            Assert.Equal("GET /api/version/latest HTTP/1.1", await requestLine);
        }
        finally { ProxyFactory.ConfigureProcess(null); }
    }
}
