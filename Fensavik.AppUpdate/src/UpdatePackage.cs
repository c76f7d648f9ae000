/*
 * Checks a package container in an order where each step trusts only what earlier steps proved:
 * size, exact entry set, metadata signature, application and target, payload length and hash, then
 * every payload entry name and the total expanded size. Only after that does a VerifiedPackage
 * hand out the metadata and extract its private payload copy, which it deletes on dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Fensavik;

/// <summary>Verifies a signed package container (metadata.json, metadata.sig, payload.zip) before anything is extracted.</summary>
internal static class UpdatePackage
{
  /// <summary>Verify the container and keep a private copy of its payload. Every package fault is InvalidDataException.</summary>
  public static async Task<VerifiedPackage> VerifyAsync(
    string packagePath,
    string publicKeyPem,
    string applicationId,
    string? expectedTarget,
    PackageLimits limits,
    CancellationToken token)
  {
    limits.Validate();
    // A bad trusted key is a configuration fault, not a fault of this package, so it is not turned into package data errors.
    using var key = ECDsa.Create();
    key.ImportFromPem(publicKeyPem);
    // The payload copy lets the hash and entry checks run on the same bytes that are later
    // extracted; it is deleted on any failure and otherwise owned by the returned VerifiedPackage.
    var payloadPath = Path.GetTempFileName();
    try
    {
      await using var container = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
      if (container.Length > limits.MaxContainerBytes) throw new InvalidDataException("The package container is too large.");
      await using var archive = await ZipArchive.CreateAsync(container, ZipArchiveMode.Read, false, null, token);
      // The sorted names must equal these three exactly, so a missing, extra or repeated entry is
      // refused.
      if (!archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal)
            .SequenceEqual(["metadata.json", "metadata.sig", "payload.zip"]))
        throw new InvalidDataException("The package must hold exactly metadata.json, metadata.sig and payload.zip.");
      var metadataBytes = await ReadAsync(archive.GetEntry("metadata.json")!, limits.MaxMetadataBytes, token);
      var signature = await ReadAsync(archive.GetEntry("metadata.sig")!, limits.MaxMetadataBytes, token);
      if (!key.VerifyData(metadataBytes, signature, HashAlgorithmName.SHA256))
        throw new InvalidDataException("The package metadata signature is invalid.");
      var metadata = PackageJson.Read(metadataBytes);
      if (!string.Equals(metadata.ApplicationId, applicationId, StringComparison.Ordinal))
        throw new InvalidDataException("The package is for another application.");
      // A target mismatch is refused only when both sides name one; a package without a target
      // fits any.
      if (expectedTarget is not null && metadata.Target is not null && metadata.Target != expectedTarget)
        throw new InvalidDataException("The package is for another target.");
      var payload = archive.GetEntry("payload.zip")!;
      // Compares the entry's recorded uncompressed length with the signed one before any payload
      // bytes are read.
      if (metadata.Payload.Length > limits.MaxPayloadBytes || payload.Length != metadata.Payload.Length)
        throw new InvalidDataException("The payload length differs from the metadata or exceeds its limit.");
      // Entry streams end at the entry's recorded length, which was just checked.
      await using (var copy = new FileStream(payloadPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
      {
        await using (var source = await payload.OpenAsync(token)) await source.CopyToAsync(copy, token);
        copy.Position = 0;
        if (copy.Length != metadata.Payload.Length
            || Convert.ToHexStringLower(await SHA256.HashDataAsync(copy, token)) != metadata.Payload.Sha256)
          throw new InvalidDataException("The payload differs from its signed length and SHA-256.");
      }
      await using (var tree = await ZipFile.OpenReadAsync(payloadPath, token))
      {
        // Uses the entries' declared lengths; a sum that overflows long throws OverflowException,
        // which the handler below turns into InvalidDataException.
        if (tree.Entries.Count > limits.MaxEntries || tree.Entries.Sum(entry => entry.Length) > limits.MaxExtractedBytes)
          throw new InvalidDataException("The payload has too many entries or expands beyond its limit.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in tree.Entries)
        {
          // Backslashes count as separators and trailing slashes are dropped, so a directory entry
          // dir/ and a file dir collide.
          var name = entry.FullName.Replace('\\', '/').TrimEnd('/');
          // Rejects absolute names, any colon, empty, . or .. segments, and names equal ignoring
          // case; a\..\b becomes a/../b and fails on its .. segment.
          if (name.Length == 0 || name[0] == '/' || name.Contains(':') || name.Split('/').Any(part => part is "" or "." or "..")
              || !names.Add(name))
            throw new InvalidDataException("Unsafe or duplicate payload entry: " + entry.FullName);
        }
      }
      return new(metadata, payloadPath);
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      File.Delete(payloadPath);
      // Cryptographic and overflow faults become package data errors; a corrupt archive already
      // surfaces as InvalidDataException from the zip reader.
      if (error is CryptographicException or OverflowException) throw new InvalidDataException("The package cannot be verified.", error);
      throw;
    }
  }

  private static async Task<byte[]> ReadAsync(ZipArchiveEntry entry, long limit, CancellationToken token)
  {
    if (entry.Length > limit) throw new InvalidDataException(entry.FullName + " exceeds its size limit.");
    await using var source = await entry.OpenAsync(token);
    using var buffer = new MemoryStream();
    await source.CopyToAsync(buffer, token);
    return buffer.ToArray();
  }
}

/// <summary>A verified package whose payload is held in a private temporary copy until disposed.</summary>
internal sealed class VerifiedPackage(PackageMetadata metadata, string payloadPath) : IDisposable
{
  public PackageMetadata Metadata { get; } = metadata;

  /// <summary>Create <paramref name="directory"/> and extract the payload tree into it.</summary>
  public Task ExtractAsync(string directory, CancellationToken token) =>
    ZipFile.ExtractToDirectoryAsync(payloadPath, directory, token);

  /// <summary>
  /// Deletes only the payload copy; a tree already extracted by ExtractAsync stays.
  /// </summary>
  public void Dispose() => File.Delete(payloadPath);
}
