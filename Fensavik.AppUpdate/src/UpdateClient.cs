/*
 * Fetches a signed release listing, checks its signature with the configured ECDSA public key and
 * picks the highest newer release for this application and target. Preparing then downloads that
 * package into a fresh cache folder, checks it against the listing's length and SHA-256, verifies
 * it again through UpdatePackage and extracts it into a tree, returning a PreparedUpdate that
 * carries the key, target, limits and current version for the installer.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Fensavik;

/// <summary>
/// Discovers signed releases in an HTTP update directory and prepares verified packages. The constructor throws
/// ArgumentException or CryptographicException when the public key is missing or invalid. A release listing that is
/// too large, badly signed or malformed throws InvalidDataException; a package that fails verification or does not
/// match the listing throws InvalidUpdatePackageException; a failed request throws HttpRequestException.
/// </summary>
public sealed class UpdateClient(UpdateClientOptions options, HttpClient? http)
{
  /// <summary>
  /// A missing required property or a null in a non-nullable one becomes a JsonException, which
  /// DiscoverAsync turns into InvalidDataException.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web)
  {
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true
  };

  /// <summary>
  /// An inline PEM is preferred over the key file; Check imports it once so a bad key fails in the
  /// constructor rather than at first use.
  /// </summary>
  private readonly string PublicKeyPem = Check(options.PublicKeyPem
    ?? File.ReadAllText(options.PublicKeyFile ?? throw new ArgumentException("An update public key is required.")));

  private HttpClient Http => http ??= new();

  public async Task<UpdateCandidate?> DiscoverAsync(UpdateSource source, CancellationToken cancellationToken = default)
  {
    using var listing = new MemoryStream();
    using var signature = new MemoryStream();
    await DownloadAsync(new(source.Directory, "releases.json"), listing, options.MaxListingBytes, cancellationToken);
    await DownloadAsync(new(source.Directory, "releases.json.sig"), signature, options.MaxListingBytes, cancellationToken);
    using (var key = Import(PublicKeyPem))
    {
      // The signature covers the raw listing bytes, each capped at MaxListingBytes, and is checked
      // before any JSON is parsed.
      if (!key.VerifyData(listing.ToArray(), signature.ToArray(), HashAlgorithmName.SHA256))
        throw new InvalidDataException("The release listing signature is invalid.");
    }
    try
    {
      var releases = JsonSerializer.Deserialize<Listing>(listing.ToArray(), Json);
      if (releases?.FormatVersion != 1) throw new FormatException("Unsupported release listing format.");
      var current = ReleaseVersion.Parse(options.CurrentVersion);
      // OrderByDescending reads the whole list, so one malformed release anywhere, even one for
      // another application, makes the whole listing invalid.
      return releases.Releases
        .Select(release =>
        {
          var identity = new PackageIdentity(release.ApplicationId, release.ReleaseVersion, release.Target);
          var name = PackageFileName.Create(identity);
          // The SHA-256 must be 64 lowercase hexadecimal digits, matching the lowercase hash
          // computed in PrepareCandidateAsync.
          if (release.Length < 0 || release.Sha256.Length != 64 || release.Sha256.Any(c => !char.IsAsciiDigit(c) && c is < 'a' or > 'f'))
            throw new FormatException("Release length or SHA-256 is invalid.");
          return (Version: ReleaseVersion.Parse(release.ReleaseVersion),
            Candidate: new UpdateCandidate(identity, new(source.Directory, Uri.EscapeDataString(name)), release.Sha256, release.Length));
        })
        .Where(release => release.Candidate.Identity.ApplicationId == options.ApplicationId
                          && (release.Candidate.Identity.Target is null || release.Candidate.Identity.Target == options.Target)
                          && release.Version.CompareTo(current) > 0
                          && (options.AllowPrereleaseVersions || !release.Version.IsPrerelease))
        .OrderByDescending(release => release.Version)
        .Select(release => release.Candidate)
        .FirstOrDefault();
    }
    catch (Exception error) when (error is JsonException or FormatException or ArgumentException)
    {
      throw new InvalidDataException("Invalid release listing.", error);
    }
  }

  public async Task<PreparedUpdate> PrepareCandidateAsync(UpdateCandidate candidate, IProgress<UpdateProgress>? progress, CancellationToken token)
  {
    // Each preparation gets its own folder named by a new GUID under the cache directory, or under
    // the temporary folder when none is set.
    var prepared = new PreparedUpdate(
      Path.GetFullPath(Path.Combine(options.CacheDirectory ?? Path.GetTempPath(), Guid.NewGuid().ToString("N"))),
      candidate.Sha256, PublicKeyPem, options.Target, options.Limits, options.CurrentVersion);
    try
    {
      Directory.CreateDirectory(prepared.WorkDirectory);
      progress?.Report(new(UpdatePhase.Downloading));
      await using (var file = new FileStream(prepared.PackagePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
      {
        // The download may not exceed the listed length or the container limit, whichever is
        // smaller; with a listed length of 1000 and a limit of 500, a body over 500 bytes throws.
        await DownloadAsync(candidate.PackageUri, file, Math.Min(candidate.Length, options.Limits.MaxContainerBytes), token);
        progress?.Report(new(UpdatePhase.Verifying));
        file.Position = 0;
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token)) != candidate.Sha256)
          throw new InvalidDataException("The package does not match the signed listing.");
      }
      // Verifies the signed metadata and payload with the same key, application id and target; the
      // verified package's temporary payload copy is removed when this using ends, after
      // extraction.
      using var verified = await UpdatePackage.VerifyAsync(prepared.PackagePath, PublicKeyPem, options.ApplicationId, options.Target, options.Limits, token);
      var metadata = verified.Metadata;
      // Record equality: the signed metadata must name the same application, version and target as
      // the listing entry.
      if (new PackageIdentity(metadata.ApplicationId, metadata.ReleaseVersion, metadata.Target) != candidate.Identity)
        throw new InvalidDataException("The package identity does not match the signed listing.");
      progress?.Report(new(UpdatePhase.Extracting));
      await verified.ExtractAsync(prepared.TreeDirectory, token);
      progress?.Report(new(UpdatePhase.Ready));
      // Metadata is set only after extraction, once every check has passed.
      prepared.Metadata = metadata;
      return prepared;
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      // Deletes the whole work folder; verification failures, including an oversized download,
      // become InvalidUpdatePackageException, while other errors such as a failed request are
      // rethrown as they are.
      prepared.Dispose();
      if (error is InvalidDataException) throw new InvalidUpdatePackageException("The update package failed verification.", error);
      throw;
    }
  }

  /// <summary>Copy a successful response body to <paramref name="target"/>; a body over the limit is InvalidDataException.</summary>
  private async Task DownloadAsync(Uri uri, Stream target, long limit, CancellationToken token)
  {
    using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
    response.EnsureSuccessStatusCode();
    await using var body = await response.Content.ReadAsStreamAsync(token);
    var buffer = new byte[81920];
    for (int read; (read = await body.ReadAsync(buffer, token)) > 0;)
    {
      // The limit is checked before writing, so the target never grows past it; with 90 bytes
      // written, a limit of 100 and a 20-byte read, that read throws.
      if (target.Length + read > limit) throw new InvalidDataException("The response is larger than allowed: " + uri);
      await target.WriteAsync(buffer.AsMemory(0, read), token);
    }
  }

  private static ECDsa Import(string pem)
  {
    var key = ECDsa.Create();
    key.ImportFromPem(pem);
    return key;
  }

  private static string Check(string pem)
  {
    using var _ = Import(pem);
    return pem;
  }

  private sealed record Listing(int FormatVersion, Release[] Releases);

  /// <summary>
  /// A release without a target matches any target in DiscoverAsync.
  /// </summary>
  private sealed record Release(string ApplicationId, string ReleaseVersion, string Sha256, long Length, string? Target = null);
}
