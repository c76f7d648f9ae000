using System.Net;

namespace Fensavik;

/// <summary>
/// Creates update HTTP clients that use the configured proxy, timeout and headers. Redirects are followed only when
/// <see cref="HttpUpdateOptions.FollowRedirects"/> is set; otherwise the redirect response is returned as is.
/// </summary>
public sealed class HttpTransport(HttpUpdateOptions options) : IDisposable
{
  /// <summary>
  /// Automatic redirects are off so RedirectHandler alone decides which redirects to follow and
  /// which headers each hop gets.
  /// </summary>
  private readonly RedirectHandler Handler = new(options, new SocketsHttpHandler
  {
    AllowAutoRedirect = false,
    Proxy = options.Proxy is null ? null : CreateProxy(new Uri(options.Proxy))
  });

  /// <summary>
  /// The client does not own the shared handler, so disposing one client leaves it usable; only
  /// this transport's Dispose releases it.
  /// </summary>
  public HttpClient CreateClient() => new(Handler, false) { Timeout = options.Timeout };

  public void Dispose() => Handler.Dispose();

  private static WebProxy CreateProxy(Uri uri)
  {
    // Splits at the first colon only, so "a:b:c" gives user "a" and password "b:c"; user info
    // without a colon adds no credentials.
    var user = uri.UserInfo.Split(':', 2);
    // SocketsHttpHandler resolves names at a SOCKS5 proxy, so socks5h is the same protocol.
    return new(new UriBuilder(uri) { Scheme = uri.Scheme == "socks5h" ? "socks5" : uri.Scheme, UserName = "", Password = "" }.Uri)
    {
      Credentials = user.Length == 2 ? new NetworkCredential(Uri.UnescapeDataString(user[0]), Uri.UnescapeDataString(user[1])) : null
    };
  }

  private sealed class RedirectHandler(HttpUpdateOptions options, HttpMessageHandler inner) : DelegatingHandler(inner)
  {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      AddHeaders(request, options.Headers);
      var response = await base.SendAsync(request, cancellationToken);
      // After MaxRedirects hops, or on a redirect without Location, the last response is returned
      // as is.
      for (var count = 0;
           options.FollowRedirects && count < options.MaxRedirects && (int)response.StatusCode is 301 or 302 or 303 or 307 or 308
           && response.Headers.Location is { } location;
           count++)
      {
        // A relative Location resolves against the current request URI.
        request = new(request.Method, new Uri(request.RequestUri!, location));
        AddHeaders(request, options.Headers);
        // Extra headers are added only when the resolved absolute URI equals a key exactly.
        if (options.RedirectHeaders.TryGetValue(request.RequestUri!, out var headers)) AddHeaders(request, headers);
        response.Dispose();
        response = await base.SendAsync(request, cancellationToken);
      }
      return response;
    }

    private static void AddHeaders(HttpRequestMessage request, IReadOnlyDictionary<string, string> headers)
    {
      foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
    }
  }
}
