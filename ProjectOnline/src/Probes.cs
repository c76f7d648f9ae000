/*
 * Provides the ping and TCP port protocols, proxy resolution and SOCKS5 connection code, a
 * loopback relay, and the factory that picks a protocol by URL scheme. A caller gets a protocol
 * from TargetProbeFactory by the URL scheme, has it validate the URL and read settings, then asks
 * it for a probe whose CheckAsync performs one check. PortProbe resolves its proxy once and opens
 * a new connection per check through ProxyConnection.ConnectAsync, which connects directly or
 * performs a SOCKS5 handshake. SocksTunnel accepts loopback connections and relays each one
 * through ProxyConnection.ConnectAsync to a fixed host and port until it is disposed.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace ProjectOnline;

internal sealed class PingProtocol : ITargetProtocol
{
	/// <summary>
	/// Empty, so ping adds nothing to TargetProbeFactory.IsKnownSetting.
	/// </summary>
	public IReadOnlySet<string> SettingKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public void ValidateUrl(Uri url)
	{
		// Port must be -1, meaning no port was written in the URL; a path of "" or "/" is the only
		// one allowed.
		if (!url.IsAbsoluteUri || url.Scheme != "ping" || url.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6) || url.Port != -1 ||
			url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 || url.AbsolutePath is not ("" or "/"))
			throw new FormatException("url must be ping://host, ping://IPv4 or ping://[IPv6], without a port, credentials, path, query or fragment.");
		// Rejects the unspecified addresses, which name no remote host.
		if (IPAddress.TryParse(url.IdnHost, out var address) && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)))
			throw new FormatException("ping requires a destination address; 0.0.0.0 and :: are not destinations.");
	}

	/// <summary>
	/// The section is ignored; inherited settings pass through unchanged.
	/// </summary>
	public CheckSettings ReadSettings(IConfigurationSection section, CheckSettings inherited, string configurationDirectory) => inherited;
	public ITargetProbe CreateProbe(TargetSettings settings) => new PingProbe(settings);
}

internal sealed class PortProbe : ITargetProbe
{
	/// <summary>
	/// Taken from the URL once; a null Proxy means a direct connection.
	/// </summary>
	private readonly string Host; private readonly int Port;
	private readonly string? Proxy;
	public PortProbe(TargetSettings settings)
	{
		Host = settings.Url.IdnHost;
		Port = settings.Url.Port;
		Proxy = ProxyConnection.Resolve(settings.Url, settings.Check.Proxy);
	}

	public async Task<CheckResult> CheckAsync(CancellationToken cancellationToken)
	{
		// Cancellation is rethrown rather than reported, including when it arrives just after a
		// connect succeeds or fails, so a cancelled check never yields a result.
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			using var _ = await ProxyConnection.ConnectAsync(Host, Port, Proxy, cancellationToken).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
			return new(true, "TCP connection succeeded");
		}
		catch (SocketException exception)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return new(false, $"TCP connection failed ({exception.SocketErrorCode})");
		}
		catch (IOException)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// IOException comes from a failed SOCKS handshake or stream I/O; an HTTP proxy makes
			// ConnectAsync throw FormatException, which is not caught here.
			return new(false, "TCP proxy connection failed");
		}
	}

	/// <summary>
	/// Nothing to release; each check disposes its own connection.
	/// </summary>
	public void Dispose() { }
}

internal sealed class PortProtocol : ITargetProtocol
{
	public IReadOnlySet<string> SettingKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public void ValidateUrl(Uri url)
	{
		// Port < 1 rejects both 0 and -1, so a URL without an explicit port fails.
		if (!url.IsAbsoluteUri || url.Scheme != "port" || url.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6) || url.Port < 1 ||
			url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 || url.AbsolutePath is not ("" or "/"))
			throw new FormatException("url must be port://host:port or port://[IPv6]:port, with an explicit port from 1 to 65535 and without credentials, path, query or fragment.");
		if (IPAddress.TryParse(url.IdnHost, out var address) && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)))
			throw new FormatException("port requires a destination address; 0.0.0.0 and :: are not destinations.");
	}

	/// <summary>
	/// The section is ignored; inherited settings pass through unchanged.
	/// </summary>
	public CheckSettings ReadSettings(IConfigurationSection section, CheckSettings inherited, string configurationDirectory) => inherited;
	public ITargetProbe CreateProbe(TargetSettings settings) => new PortProbe(settings);
}

internal static class ProxyConnection
{
	/// <summary>
	/// An explicit proxy string wins and is returned as given; otherwise the system default proxy
	/// is asked, and a bypass or a proxy equal to the destination yields null, a direct connection.
	/// </summary>
	public static string? Resolve(Uri destination, string? explicitProxy)
	{
		if (explicitProxy != null) return explicitProxy;
		var defaultProxy = HttpClient.DefaultProxy;
		if (defaultProxy.IsBypassed(destination)) return null;
		var uri = defaultProxy.GetProxy(destination);
		if (uri == null || uri == destination) return null;
		// Credentials stored for Basic authentication are written into the proxy URL only when it
		// carries none of its own.
		var credential = defaultProxy.Credentials?.GetCredential(uri, "Basic");
		if (uri.UserInfo.Length == 0 && credential != null && !string.IsNullOrEmpty(credential.UserName))
			uri = new UriBuilder(uri) { UserName = Uri.EscapeDataString(credential.UserName), Password = Uri.EscapeDataString(credential.Password) }.Uri;
		// Runs the system proxy through Read, so it must meet the same rules and can throw
		// FormatException.
		return Read(uri.AbsoluteUri, null);
	}

	/// <summary>
	/// Null text keeps the inherited proxy, "direct" in any case gives null, and any other text is
	/// returned unchanged once it passes validation.
	/// </summary>
	public static string? Read(string? text, string? inherited)
	{
		if (text == null) return inherited;
		if (text.Equals("direct", StringComparison.OrdinalIgnoreCase)) return null;
		// For socks5 and socks5h the URL must name a port explicitly, since Port is below 1 when
		// none is given; credentials must be in user:password form.
		if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "socks5" or "socks5h") || string.IsNullOrEmpty(uri.Host) ||
			uri.Port == 0 || (uri.Scheme is "socks5" or "socks5h" && uri.Port < 1) || uri.AbsolutePath is not ("" or "/") ||
			uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0 && !uri.UserInfo.Contains(':'))
			throw new FormatException("proxy must be null or an HTTP/HTTPS/SOCKS5 URL, with user:password for authentication.");
		// Each part must fit a one-byte length field of the SOCKS username/password exchange;
		// "user:" has an empty password, 0 bytes, and is rejected.
		if (uri.Scheme is "socks5" or "socks5h" && uri.UserInfo.Length > 0 && uri.UserInfo.Split(':', 2).Any(part =>
		{
			var length = Encoding.UTF8.GetByteCount(Uri.UnescapeDataString(part));
			return length < 1 || length > 255;
		})) throw new FormatException("SOCKS credentials must contain 1 to 255 UTF-8 bytes each.");
		return text;
	}

	/// <summary>
	/// No proxy, or an HTTP/HTTPS target, always passes; ping accepts no proxy at all; every other
	/// scheme needs a SOCKS5 proxy.
	/// </summary>
	public static void Validate(string? proxy, string scheme)
	{
		if (proxy == null || scheme is "http" or "https") return;
		if (scheme == "ping") throw new FormatException("ICMP ping cannot use the selected proxy; a system bypass rule is required.");
		if (new Uri(proxy).Scheme is not ("socks5" or "socks5h"))
			throw new FormatException("HTTP proxies are supported only for HTTP/HTTPS targets; use SOCKS5 or a system bypass rule.");
	}

	public static async Task<TcpClient> ConnectAsync(string host, int port, string? proxy, CancellationToken token)
	{
		// The catch below disposes the client on any failure, so only a fully connected client is
		// returned.
		var client = new TcpClient();
		try
		{
			if (proxy == null) await client.ConnectAsync(host, port, token).ConfigureAwait(false);
			else
			{
				Validate(proxy, "port");
				var uri = new Uri(proxy);
				await client.ConnectAsync(uri.IdnHost, uri.Port, token).ConfigureAwait(false);
				var stream = client.GetStream();
				var hasAuth = uri.UserInfo.Length > 0;
				// Greeting: version 5, one method, either 0x02 username/password or 0x00 no
				// authentication.
				await stream.WriteAsync(new byte[] { 5, 1, hasAuth ? (byte)0x02 : (byte)0x00 }, token).ConfigureAwait(false);
				var method = new byte[2];
				await stream.ReadExactlyAsync(method, token).ConfigureAwait(false);
				// The server must select the exact method that was offered.
				if (method[0] != 5 || method[1] != (hasAuth ? 0x02 : 0x00)) throw new IOException("SOCKS authentication negotiation failed.");
				if (hasAuth)
				{
					var credentials = uri.UserInfo.Split(':', 2).Select(part => Encoding.UTF8.GetBytes(Uri.UnescapeDataString(part))).ToArray();
					// Sub-negotiation: version 1, then a length-prefixed user name and password;
					// the two-byte reply reuses the method buffer and needs status 0.
					byte[] auth = [1, (byte)credentials[0].Length, .. credentials[0], (byte)credentials[1].Length, .. credentials[1]];
					await stream.WriteAsync(auth, token).ConfigureAwait(false);
					await stream.ReadExactlyAsync(method, token).ConfigureAwait(false);
					if (method[0] != 1 || method[1] != 0) throw new IOException("SOCKS authentication failed.");
				}

				byte[] destination;
				// IPv4 uses address type 1 with 4 bytes, IPv6 type 4 with 16 bytes; names use type
				// 3 with a length byte, so "example.com" becomes 0x03, 11, then 11 bytes.
				if (IPAddress.TryParse(host, out var ip))
				{
					destination = [ip.AddressFamily == AddressFamily.InterNetwork ? (byte)0x01 : (byte)0x04, .. ip.GetAddressBytes()];
				}
				else
				{
					var name = Encoding.ASCII.GetBytes(host);
					if (name.Length is < 1 or > 255) throw new IOException("SOCKS destination name is too long.");
					destination = [0x03, (byte)name.Length, .. name];
				}
				// CONNECT command 1, reserved 0, then the port big-endian: 443 becomes 0x01, 0xBB.
				byte[] request = [5, 1, 0, .. destination, (byte)(port >> 8), (byte)port];
				await stream.WriteAsync(request, token).ConfigureAwait(false);
				var head = new byte[4];
				// Reply header: version, status, reserved, address type; status 0 means the
				// connection was made.
				await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
				if (head[0] != 5 || head[1] != 0 || head[2] != 0) throw new IOException("SOCKS connection failed.");
				// The bound address that follows is skipped: 4 or 16 bytes, or a length byte then
				// the name, plus a 2-byte port, so an IPv4 reply needs 6 more bytes; afterwards
				// the stream carries target data only.
				var address = head[3] switch { 0x01 => 4, 0x04 => 16, 0x03 => 0, _ => throw new IOException("Invalid SOCKS address.") };
				if (address == 0)
				{
					await stream.ReadExactlyAsync(head.AsMemory(0, 1), token).ConfigureAwait(false);
					address = head[0];
				}
				await stream.ReadExactlyAsync(new byte[address + 2], token).ConfigureAwait(false);
			}
			return client;
		}
		catch { client.Dispose(); throw; }
	}
}

internal sealed class SocksTunnel : IAsyncDisposable
{
	/// <summary>
	/// Port 0 lets the system pick a free port; the Port property reads the one chosen.
	/// </summary>
	private readonly TcpListener Listener = new(IPAddress.Loopback, 0);
	private readonly CancellationTokenSource Stop;
	private readonly List<Task> Connections = [];
	private readonly Task Worker;
	public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

	public SocksTunnel(string host, int port, string proxy, CancellationToken token)
	{
		// Linked so that either the caller's token or DisposeAsync stops the accept loop and every
		// relay.
		Stop = CancellationTokenSource.CreateLinkedTokenSource(token);
		Listener.Start();
		Worker = AcceptAsync();
		async Task AcceptAsync()
		{
			try
			{
				while (true)
				{
					var client = await Listener.AcceptTcpClientAsync(Stop.Token).ConfigureAwait(false);
					// Kept so DisposeAsync can await every relay; only this loop adds, and
					// disposal reads the list after the loop has ended.
					Connections.Add(ConnectAsync(client));
				}
			}
			catch (OperationCanceledException) when (Stop.IsCancellationRequested) { }
		}
		async Task ConnectAsync(TcpClient client)
		{
			using (client)
			{
				try
				{
					using var upstream = await ProxyConnection.ConnectAsync(host, port, proxy, Stop.Token).ConfigureAwait(false);
					using var connection = CancellationTokenSource.CreateLinkedTokenSource(Stop.Token);
					var send = client.GetStream().CopyToAsync(upstream.GetStream(), connection.Token);
					var receive = upstream.GetStream().CopyToAsync(client.GetStream(), connection.Token);
					// When either direction ends, the other is cancelled and both are awaited;
					// I/O, socket and cancellation errors end the relay silently.
					await Task.WhenAny(send, receive).ConfigureAwait(false);
					await connection.CancelAsync().ConfigureAwait(false);
					await Task.WhenAll(send, receive).ConfigureAwait(false);
				}
				catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException) { }
			}
		}
	}

	/// <summary>
	/// Order matters: stop accepting, wait for the accept loop, close the listener, wait for
	/// relays, and dispose Stop last because relays still use its token.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await Stop.CancelAsync().ConfigureAwait(false);
		await Worker.ConfigureAwait(false);
		Listener.Stop();
		await Task.WhenAll(Connections).ConfigureAwait(false);
		Stop.Dispose();
	}
}
internal sealed class TargetProbeFactory
{
	/// <summary>
	/// Schemes match case-insensitively.
	/// </summary>
	private readonly Dictionary<string, ITargetProtocol> Protocols;
	/// <summary>
	/// One instance serves both http and https.
	/// </summary>
	private static readonly HttpProtocol Http = new();
	public static TargetProbeFactory Default { get; } = new(new Dictionary<string, ITargetProtocol>
	{
		[Uri.UriSchemeHttp] = Http,
		[Uri.UriSchemeHttps] = Http,
		["ping"] = new PingProtocol(),
		["port"] = new PortProtocol(),
		["mysql"] = new MySqlProtocol()
	});

	public TargetProbeFactory(IEnumerable<KeyValuePair<string, ITargetProtocol>> protocols)
		=> Protocols = new(protocols, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// A key is known if any protocol lists it; ping and port list none.
	/// </summary>
	public bool IsKnownSetting(string key) => Protocols.Values.Any(protocol => protocol.SettingKeys.Contains(key));

	public ITargetProtocol GetProtocol(Uri url)
	{
		if (!url.IsAbsoluteUri) throw new ArgumentException("Target URL must be absolute.", nameof(url));
		// An unregistered scheme throws NotSupportedException rather than returning null.
		return Protocols.TryGetValue(url.Scheme, out var protocol) ? protocol : throw new NotSupportedException($"Unsupported target URL scheme '{url.Scheme}'.");
	}

	public ITargetProbe Create(TargetSettings settings) => GetProtocol(settings.Url).CreateProbe(settings);
}
