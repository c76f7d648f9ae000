using System;
using System.Collections.Generic;

namespace Fensavik;

/// <summary>Configures the HTTPS update metadata and retrieval client.</summary>
public sealed record HttpUpdateOptions
{
    /// <summary>Gets HTTP headers added to every update request.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    /// <summary>Gets additional redirect locations and their request headers.</summary>
    public IReadOnlyDictionary<Uri, IReadOnlyDictionary<string, string>> RedirectHeaders { get; init; } =
        new Dictionary<Uri, IReadOnlyDictionary<string, string>>();
    /// <summary>Gets the request timeout.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>Gets the maximum number of permitted redirects.</summary>
    public int MaxRedirects { get; init; } = 5;
    /// <summary>Gets the http, https or socks5 proxy URL; null uses the system proxy.</summary>
    public string? Proxy { get; init; }
    /// <summary>True follows redirects; otherwise a redirect response is returned as is.</summary>
    public bool FollowRedirects { get; init; }
}
