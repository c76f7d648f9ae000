namespace Fensavik;

/// <summary>A signed HTTP update directory holding releases.json, releases.json.sig and the packages.</summary>
public sealed class UpdateSource
{
  private UpdateSource(Uri directory) => Directory = directory;

  /// <summary>The directory URL, ending with a slash.</summary>
  public Uri Directory { get; }

  public static UpdateSource HttpDirectory(Uri directory) =>
    new(directory.AbsoluteUri.EndsWith('/') ? directory : new(directory.AbsoluteUri + "/"));
}

/// <summary>The newest fitting release of a signed listing, with the container's listed SHA-256 and length.</summary>
public sealed record UpdateCandidate(PackageIdentity Identity, Uri PackageUri, string Sha256, long Length);
