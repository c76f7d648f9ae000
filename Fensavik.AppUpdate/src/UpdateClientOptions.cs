namespace Fensavik;

/// <summary>Configures the high-level update client.</summary>
public sealed record UpdateClientOptions
{
    /// <summary>Gets the stable application identifier expected in update metadata.</summary>
    public required string ApplicationId { get; init; }
    /// <summary>Gets the currently installed application version.</summary>
    public required string CurrentVersion { get; init; }
    /// <summary>Gets the path to the trusted public key file.</summary>
    public string? PublicKeyFile { get; init; }
    /// <summary>Gets the PEM public key used to verify signed listings.</summary>
    public string? PublicKeyPem { get; init; }
    /// <summary>Gets the local runtime target used to select an update artifact.</summary>
    public string Target { get; init; } = RuntimeTarget.Current;
    /// <summary>True allows update policy to consider prerelease versions.</summary>
    public bool AllowPrereleaseVersions { get; init; }
    /// <summary>Gets the directory where verified packages and extraction workspaces are cached.</summary>
    public string? CacheDirectory { get; init; }
    /// <summary>Gets safety limits applied when importing update packages.</summary>
    public PackageLimits Limits { get; init; } = new();
    /// <summary>Gets the maximum metadata size in bytes.</summary>
    public int MaxListingBytes { get; init; } = 8 * 1024 * 1024;
}
