using System.IO.Compression;
using System.Security.Cryptography;

namespace Fensavik;

/// <summary>
/// Each process ID is paired with a start time, since an ID alone can be reused by a later process.
/// </summary>
internal sealed record ScriptJob(
	string Id,
	string InstallDirectory,
	int ParentId,
	long ParentStart)
{
	/// Declares the script package format.
	public string Format { get; init; } = "dotnet-script-v1";
	/// Carries the exact script version.
	public string Version { get; init; }
	/// Records the worker PID.
	public int WorkerId { get; init; }
	/// Records the worker start time.
	public long WorkerStart { get; init; }
	/// Records the cleanup PID.
	public int CleanupId { get; init; }
	/// Records the cleanup start time.
	public long CleanupStart { get; init; }
	/// Records the supervisor PID.
	public int SupervisorId { get; init; }
	/// Records the supervisor start time.
	public long SupervisorStart { get; init; }
}

/// <summary>
/// FormatVersion defaults to 1, the only value PackageJson.Read accepts. Every initializer must set
/// the required members.
/// </summary>
public sealed record PackageMetadata
{
	/// Defaults to the only supported package format.
	public int FormatVersion { get; init; } = 1;
	/// Supplies the required application identifier.
	public required string ApplicationId { get; init; }
	/// Supplies the required exact release version.
	public required string ReleaseVersion { get; init; }
	/// Optionally names the release target.
	public string? Target { get; init; }
	/// Supplies required exact-size and hash identity.
	public required PayloadMetadata Payload { get; init; }
}

/// <summary>
/// PackageJson.Read enforces a nonnegative length and 64 lowercase hex characters. Building this
/// record directly skips those checks.
/// </summary>
public sealed record PayloadMetadata
{
	/// Supplies required exact payload size.
	public required long Length { get; init; }
	/// Supplies required lowercase SHA-256.
	public required string Sha256 { get; init; }
}
