using System.IO;
using System.Text.Json;

namespace ProjectOnline;

/// <summary>Persisted update checks: the source and time of the last check, and the versions declined or blocked.</summary>
internal sealed record UpdateHistory {
	/// <summary>
	/// 30 days is 2,592,000 seconds. A decline older than this no longer hides the version.
	/// </summary>
	private const long DeclineSeconds = 30 * TimeSpan.SecondsPerDay;
	public string? CheckedSource { get; init; }
	public long? LastCheck { get; init; }
	public IReadOnlyDictionary<string, long> Declined { get; init; } = new Dictionary<string, long>();
	public IReadOnlyList<string> Invalid { get; init; } = [];

	/// <summary>
	/// A missing file gives an empty history. A file holding JSON null throws instead.
	/// </summary>
	public static UpdateHistory Load(string path) => File.Exists(path) ? JsonSerializer.Deserialize<UpdateHistory>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("The update history is empty.") : new();
	public void Save(string path) => UpdateFiles.Write(path, JsonSerializer.SerializeToUtf8Bytes(this));

	/// <summary>
	/// Never due when automatic checks are off. Otherwise it is due after a source change, with no
	/// recorded check, or once the interval has passed. For example, IntervalDays 1 is due when now
	/// - last ≥ 86400.
	/// </summary>
	public bool IsDue(UpdateSettings settings, long now) => settings.Automatic && (CheckedSource != settings.Source || LastCheck is not long last || now - last >= settings.IntervalDays * TimeSpan.SecondsPerDay);
	public UpdateHistory Attempt(string source, long now) => this with { CheckedSource = source, LastCheck = now };

	public bool IsDeclined(string version, long now) => Declined.TryGetValue(version, out long declined) && now - declined < DeclineSeconds;
	public UpdateHistory Decline(string version, long now) => this with { Declined = new Dictionary<string, long>(Declined) { [version] = now } };

	public bool IsInvalid(string version) => Invalid.Contains(version);
	/// <summary>
	/// A version is stored at most once.
	/// </summary>
	public UpdateHistory Ban(string version) => IsInvalid(version) ? this : this with { Invalid = [.. Invalid, version] };
}
