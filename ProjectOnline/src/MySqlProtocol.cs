using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace ProjectOnline;

internal sealed class MySqlProtocol : ITargetProtocol
{
	public IReadOnlySet<string> SettingKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public void ValidateUrl(Uri url)
	{
		if (!url.IsAbsoluteUri || url.Scheme != "mysql" || string.IsNullOrEmpty(url.Host) || url.UserInfo.Split(':')[0].Length == 0)
			throw new FormatException("url must be mysql://user:password@host[:port][/database].");
	}

	public CheckSettings ReadSettings(IConfigurationSection section, CheckSettings inherited, string configurationDirectory) => inherited;
	public ITargetProbe CreateProbe(TargetSettings settings) => new MySqlProbe(settings);
}

/// <summary>Opens a MySQL connection with the URL's credentials, through a SOCKS tunnel when a proxy applies.</summary>
internal sealed class MySqlProbe(TargetSettings settings) : ITargetProbe
{
	public async Task<CheckResult> CheckAsync(CancellationToken cancellationToken)
	{
		var url = settings.Url;
		var port = url.Port < 0 ? 3306 : url.Port;
		var user = url.UserInfo.Split(':', 2);
		var proxy = ProxyConnection.Resolve(url, settings.Check.Proxy);
		await using var tunnel = proxy is null ? null : new SocksTunnel(url.IdnHost, port, proxy, cancellationToken);
		var builder = new MySqlConnectionStringBuilder
		{
			Server = tunnel is null ? url.IdnHost : "127.0.0.1",
			Port = (uint)(tunnel?.Port ?? port),
			UserID = Uri.UnescapeDataString(user[0]),
			Password = user.Length > 1 ? Uri.UnescapeDataString(user[1]) : "",
			Database = Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/')),
			Pooling = false
		};
		try
		{
			await using var connection = new MySqlConnection(builder.ConnectionString);
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
			return new(true, $"MySQL {connection.ServerVersion} connected");
		}
		catch (MySqlException error) when (!cancellationToken.IsCancellationRequested)
		{
			return new(false, $"MySQL error {error.Number}: {error.Message}");
		}
	}

	public void Dispose() { }
}
