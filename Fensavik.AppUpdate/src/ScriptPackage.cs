using System.Text.Json;
using System.Security.Cryptography;

namespace Fensavik;

public sealed record PackageIdentity(
	string ApplicationId,
	string ReleaseVersion,
	string? Target);

/// These upper bounds keep release-package reading bounded.
public sealed record PackageLimits
{
	/// Accept any practical installer size.
	public long MaxContainerBytes { get; init; } = 8L * 1024 * 1024 * 1024;
	/// Accept very capable but bounded application content.
	public long MaxPayloadBytes { get; init; } = 16L * 1024 * 1024 * 1024;
	/// Prevent decompression expansion attacks.
	public long MaxExtractedBytes { get; init; } = 16L * 1024 * 1024 * 1024;
	/// Bound the number of entries.
	public int MaxEntries { get; init; } = 100_000;
	/// Bound the metadata size.
	public int MaxMetadataBytes { get; init; } = 64 * 1024;

	/// <summary>
	/// Zero or negative limits throw. The defaults are 8 GiB container, 16 GiB payload and
	/// extraction, 100,000 entries and 64 KiB metadata.
	/// </summary>
	internal void Validate()
	{
		if (MaxContainerBytes <= 0 || MaxPayloadBytes <= 0 || MaxExtractedBytes <= 0 ||
			MaxEntries <= 0 || MaxMetadataBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(PackageLimits), "All package limits must be positive.");
		}
	}
}
