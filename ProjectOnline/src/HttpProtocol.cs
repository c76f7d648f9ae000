using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace ProjectOnline;

internal sealed class HttpProtocol : ITargetProtocol
{
	public IReadOnlySet<string> SettingKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"method", "headers", "successStatus", "successRegex", "failureRegex", "followRedirects", "ignoreCert"
	};

	public void ValidateUrl(Uri url)
	{
		if (!url.IsAbsoluteUri || url.Scheme is not ("http" or "https") || string.IsNullOrEmpty(url.Host))
			throw new FormatException("url must be an absolute HTTP/HTTPS URL.");
	}

	public CheckSettings ReadSettings(IConfigurationSection section, CheckSettings inherited, string configurationDirectory)
	{
		var defaults = new CheckSettings();
		T Read<T>(string key, T value, T reset, Func<string, T> parse) =>
			ConfigurationValues.Text(section, key) is { } text ? parse(text) : ConfigurationValues.Reset(section, key, value, reset);
		bool ReadBoolean(string key, bool value, bool reset) => ConfigurationValues.ReadBoolean(section, key, ConfigurationValues.Reset(section, key, value, reset));
		return inherited with
		{
			Method = Read("method", inherited.Method, defaults.Method, text => HttpMethod.Parse(text)),
			Headers = ConfigurationValues.IsNull(section, "headers") ? defaults.Headers : ReadHeaders(section) ?? inherited.Headers,
			SuccessStatus = Read("successStatus", inherited.SuccessStatus, defaults.SuccessStatus, StatusCodes.Parse),
			SuccessRegex = Read<Regex?>("successRegex", inherited.SuccessRegex, null, text => ReadRegex(text, "successRegex")),
			FailureRegex = Read<Regex?>("failureRegex", inherited.FailureRegex, null, text => ReadRegex(text, "failureRegex")),
			FollowRedirects = ReadBoolean("followRedirects", inherited.FollowRedirects, defaults.FollowRedirects),
			IgnoreCert = ReadBoolean("ignoreCert", inherited.IgnoreCert, defaults.IgnoreCert)
		};
	}

	private static Dictionary<string, string>? ReadHeaders(IConfigurationSection section)
	{
		var property = section.GetChildren().FirstOrDefault(property => property.Key.Equals("headers", StringComparison.OrdinalIgnoreCase));
		if (property is null)
			return null;
		var items = property.GetChildren().ToArray();
		if (property.Value is not null || items.Length == 0 || items.Any(item => item.Value is null))
			throw new FormatException("headers must be a section of indented 'Name value' lines.");
		using var request = new HttpRequestMessage();
		try
		{
			foreach (var item in items)
				request.Headers.Add(item.Key, item.Value);
		}
		catch (InvalidOperationException error)
		{
			throw new FormatException($"headers: {error.Message}", error);
		}
		return items.ToDictionary(item => item.Key, item => item.Value!, StringComparer.OrdinalIgnoreCase);
	}

	private static Regex ReadRegex(string text, string key)
	{
		try { return new(text, RegexOptions.None, TimeSpan.FromSeconds(1)); }
		catch (ArgumentException error) { throw new FormatException($"{key} is not a valid regular expression: {error.Message}", error); }
	}

	public ITargetProbe CreateProbe(TargetSettings settings) => new HttpProbe(settings);
}

/// <summary>Sends the configured request and judges the status code and, when a pattern is set, the body.</summary>
internal sealed class HttpProbe : ITargetProbe
{
	private readonly TargetSettings Settings;
	private readonly HttpClient Client;

	public HttpProbe(TargetSettings settings)
	{
		Settings = settings;
		var handler = CreateHandler(settings.Url, settings.Check);
		handler.AllowAutoRedirect = settings.Check.FollowRedirects;
		Client = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
	}

	/// <summary>A handler that reaches <paramref name="url"/> through the target's proxy and certificate settings.</summary>
	internal static SocketsHttpHandler CreateHandler(Uri url, CheckSettings check)
	{
		var proxy = ProxyConnection.Resolve(url, check.Proxy) is { } text ? new Uri(text) : null;
		var handler = new SocketsHttpHandler { UseProxy = proxy is not null };
		if (proxy is not null)
		{
			var credentials = proxy.UserInfo.Split(':', 2);
			// SocketsHttpHandler resolves names through socks5 proxies itself and knows no socks5h scheme.
			handler.Proxy = new WebProxy(proxy.Scheme == "socks5h" ? new UriBuilder(proxy) { Scheme = "socks5" }.Uri : proxy)
			{
				Credentials = proxy.UserInfo.Length > 0 ? new NetworkCredential(Uri.UnescapeDataString(credentials[0]), Uri.UnescapeDataString(credentials[1])) : null
			};
		}
		if (check.IgnoreCert)
			handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
		return handler;
	}

	public async Task<CheckResult> CheckAsync(CancellationToken cancellationToken)
	{
		var check = Settings.Check;
		using var request = new HttpRequestMessage(check.Method, Settings.Url);
		foreach (var header in check.Headers)
			request.Headers.TryAddWithoutValidation(header.Key, header.Value);
		HttpResponseMessage response;
		try { response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); }
		catch (HttpRequestException error) when (!cancellationToken.IsCancellationRequested)
		{
			return new(false, $"request failed ({(error.InnerException is SocketException socket ? socket.SocketErrorCode.ToString() : error.HttpRequestError.ToString())})");
		}
		using (response)
		{
			var status = $"HTTP {(int)response.StatusCode}";
			if (!check.SuccessStatus.Contains((int)response.StatusCode))
				return new(false, $"{status} not in {check.SuccessStatus}");
			if (check.SuccessRegex is not null || check.FailureRegex is not null)
			{
				var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
				if (check.SuccessRegex?.IsMatch(body) == false)
					return new(false, $"{status}, body does not match {check.SuccessRegex}");
				if (check.FailureRegex?.IsMatch(body) == true)
					return new(false, $"{status}, body matches {check.FailureRegex}");
			}
			return new(true, $"{status} {response.ReasonPhrase}".TrimEnd());
		}
	}

	public void Dispose() => Client.Dispose();
}
