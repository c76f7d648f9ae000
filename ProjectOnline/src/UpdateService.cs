/*
 * Checks an HTTP release directory for a newer version, asks the user, then downloads, verifies
 * and installs it. A 30-second dispatcher timer calls Tick, which starts RunAsync only when no run
 * is active, no retry delay is pending and the history says a check is due. RunAsync records the
 * attempt, discovers a candidate, skips banned or declined versions, asks for confirmation,
 * prepares the package and passes it to the injected Install callback. Settings, History, Proxy
 * and the Cancellation source are shared between Tick, ReloadConfiguration and the running
 * operation. UpdateSettings parses the autoupdates section of the configuration, and UpdateFiles
 * writes files through a temporary file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Fensavik;

namespace ProjectOnline;

/// <summary>Automatically checks, verifies and installs ProjectOnline's maintained HTTP release channel.</summary>
internal sealed class UpdateService : IAsyncDisposable {
	private readonly string HistoryPath; private readonly string ConfigurationPath; private readonly string CacheDirectory; private readonly string PublicKey; private readonly Func<string, bool> Confirm; private readonly Action<string, bool> ShowMessage; private readonly Action<string> Log; private readonly Func<PreparedUpdate, CancellationToken, Task> Install; private readonly System.Windows.Threading.DispatcherTimer Timer; private readonly TimeProvider Clock;
	/// <summary>
	/// Cancellation is non-null while a run is in flight, and Tick uses it to prevent overlapping
	/// runs. RetryAfter is a Unix time in seconds before which Tick does nothing.
	/// </summary>
	private UpdateSettings Settings; private UpdateHistory History; private Task Operation = Task.CompletedTask; private CancellationTokenSource? Cancellation; private bool Stopping; private long RetryAfter; private string? Proxy;

	/// <summary>
	/// Null arguments fall back to the system clock, application storage and message boxes. A
	/// malformed configuration throws here, because only ReloadConfiguration catches load failures.
	/// </summary>
	public UpdateService(System.Windows.Threading.Dispatcher dispatcher, Func<PreparedUpdate, CancellationToken, Task> install, TimeProvider? clock = null, string? dataDirectory = null, string? publicKey = null, Func<string, bool>? confirm = null, Action<string, bool>? showMessage = null, Action<string>? log = null) {
		Clock = clock ?? TimeProvider.System;
		Log = log ?? ApplicationStorage.Log;
		Install = install;
		dataDirectory ??= ApplicationStorage.DataDirectory;
		HistoryPath = Path.Combine(dataDirectory, "update-state.json");
		ConfigurationPath = Path.Combine(dataDirectory, "ProjectOnline.conf");
		CacheDirectory = Path.Combine(dataDirectory, "updates");
		// No is the default result, so dismissing the dialog counts as declining.
		Confirm = confirm ?? (text => System.Windows.MessageBox.Show(text, "ProjectOnline updates", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes);
		ShowMessage = showMessage ?? ((text, error) => System.Windows.MessageBox.Show(text, "ProjectOnline updates", System.Windows.MessageBoxButton.OK, error ? System.Windows.MessageBoxImage.Error : System.Windows.MessageBoxImage.Information));
		Settings = UpdateSettings.Load(ConfigurationPath); History = UpdateHistory.Load(HistoryPath); Proxy = UpdateSettings.ReadSharedProxy(ConfigurationPath);
		if (publicKey is null) {
			using Stream key = typeof(UpdateService).Assembly.GetManifestResourceStream("ProjectOnline.update_public.key") ?? throw new InvalidOperationException("The embedded update public key is missing.");
			using StreamReader reader = new(key);
			publicKey = reader.ReadToEnd();
		}
		PublicKey = publicKey; CreateClient(null);
		Timer = new(TimeSpan.FromSeconds(30), System.Windows.Threading.DispatcherPriority.Background, (_, _) => Tick(), dispatcher);
	}

	public void Start() => Tick();
	private long Now => Clock.GetUtcNow().ToUnixTimeSeconds();
	private void Tick() {
		// Each condition makes Tick return without work, so the timer can call it freely.
		if (Stopping || Cancellation is not null || Now < RetryAfter || !History.IsDue(Settings, Now)) return;
		Cancellation = new();
		// Source and proxy are captured now, so a later reload cannot change the run in progress.
		Operation = RunAsync(Settings.Source, Proxy, Cancellation);
	}

	internal Task PendingOperation => Operation;

	public void ReloadConfiguration() {
		try {
			UpdateSettings next = UpdateSettings.Load(ConfigurationPath);
			string? nextProxy = UpdateSettings.ReadSharedProxy(ConfigurationPath);
			// Record equality compares Source and IntervalDays by value. An unchanged file
			// therefore keeps any running operation alive.
			if (next != Settings || nextProxy != Proxy) {
				CancelPending();
				// A proxy change clears the recorded source and time of the last check, so the old
				// check does not count for the new route.
				if (nextProxy != Proxy) Persist(History with { CheckedSource = null, LastCheck = null });
				Settings = next; Proxy = nextProxy; RetryAfter = 0;
			}
			Tick();
		} catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) {
			// Any failure, including a failed Persist above, cancels the run and sets IntervalDays
			// to 0, which makes Automatic false.
			CancelPending(); Settings = Settings with { IntervalDays = 0 };
			ShowError("Could not load update settings. Automatic checks are disabled until a successful reload.", ex);
		}
	}

	private async Task RunAsync(string source, string? proxy, CancellationTokenSource cancellation) {
		CancellationToken token = cancellation.Token;
		try {
			token.ThrowIfCancellationRequested();
			// The attempt is saved before any request. If saving fails, RetryAfter holds Tick off
			// for 60 seconds, for example until 1060 when Now is 1000.
			try { Persist(History.Attempt(source, Now)); }
			catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) {
				RetryAfter = Now + 60; throw new IOException("Could not save update history. No network request was started.", ex);
			}
			Log($"Updates: discovering {source}, installed {UpdateSettings.CurrentVersion}.");
			using HttpTransport transport = new(new() { Proxy = proxy, FollowRedirects = false, Timeout = TimeSpan.FromMinutes(5) });
			using HttpClient http = transport.CreateClient();
			UpdateClient client = CreateClient(http);
			// Discovery runs off the dispatcher thread. The await resumes on the caller's context,
			// so later field updates and dialogs happen there.
			UpdateCandidate? candidate = await Task.Run(() => client.DiscoverAsync(UpdateSource.HttpDirectory(new(source)), cancellationToken: token), token);
			token.ThrowIfCancellationRequested();
			if (candidate is null) return;
			string version = candidate.Identity.ReleaseVersion;
			Log($"Updates: candidate {version}, {candidate.PackageUri}.");
			if (History.IsInvalid(version)) { Log($"Updates: skipped invalid version {version}."); return; } if (History.IsDeclined(version, Now)) { Log($"Updates: skipped declined version {version}."); return; }
			bool approved = Confirm($"Installed: {UpdateSettings.CurrentVersion}\nAvailable: {version}\n\nDownload, verify and install this update? ProjectOnline will restart automatically.\nChoosing No hides this version for 30 days.");
			// The run may have been cancelled while the modal dialog was open, so the answer is
			// discarded in that case.
			token.ThrowIfCancellationRequested();
			if (!approved) { Persist(History.Decline(version, Now)); Log($"Updates: declined {version} for 30 days."); return; }
			Log($"Updates: approved {version}.");
			// Only phase changes are logged. Reports arriving after cancellation, or after another
			// run replaced this one, are ignored.
			UpdatePhase? phase = null; Progress<UpdateProgress> progress = new(value => {
				if (!token.IsCancellationRequested && ReferenceEquals(Cancellation, cancellation) && value.Phase != phase) { phase = value.Phase; Log($"Updates: {value.Phase}."); }
			});
			PreparedUpdate prepared; try { prepared = await Task.Run(() => client.PrepareCandidateAsync(candidate, progress, token), token); }
			catch (InvalidUpdatePackageException ex) {
				// A cancelled run throws here instead, so it is logged as a cancellation and the
				// version is not banned.
				token.ThrowIfCancellationRequested(); UpdateHistory banned = History.Ban(version);
				try { Persist(banned); }
				catch (Exception saveError) when (saveError is not OutOfMemoryException and not StackOverflowException) { History = banned; ShowError($"Version {version} failed verification. Its block could not be saved and applies only to this session.", saveError); return; }
				ShowError($"Version {version} failed verification and has been blocked.", ex); return;
			}
			// The prepared update is disposed whether Install returns or throws.
			using (prepared) { token.ThrowIfCancellationRequested(); await Install(prepared, token); }
		} catch (OperationCanceledException) when (token.IsCancellationRequested) { Log("Updates: cancelled obsolete or stopped operation."); }
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { if (!token.IsCancellationRequested) ShowError("The update could not be completed.", ex); }
		finally { if (ReferenceEquals(Cancellation, cancellation)) Cancellation = null; cancellation.Dispose(); }
	}

	/// <summary>
	/// The file is saved first, so a failed save leaves the in-memory history unchanged.
	/// </summary>
	private void Persist(UpdateHistory state) { state.Save(HistoryPath); History = state; }
	private UpdateClient CreateClient(HttpClient? http) => new(new() { ApplicationId = UpdateSettings.ApplicationId, CurrentVersion = UpdateSettings.CurrentVersion, PublicKeyPem = PublicKey, CacheDirectory = CacheDirectory }, http);

	public void BeforeExit(CancellationToken token) {
		token.ThrowIfCancellationRequested();
		History.Save(HistoryPath);
		Log("Updates: before_exit flushed history.");
	}

	private void ShowError(string message, Exception error, bool notify = true) {
		Log($"Updates: {message} {error.GetType().Name}, HRESULT 0x{error.HResult:X8}.");
		if (!notify) return;
		// The detail shows only the exception type, a FormatException message, or the HTTP error
		// kind with its status, for example "..., HTTP 404".
		string detail = error switch { FormatException => error.Message, HttpRequestException http => $"{http.HttpRequestError}{(http.StatusCode is null ? "" : $", HTTP {(int)http.StatusCode}")}", _ => error.GetType().Name };
		ShowMessage(message + "\n\n" + detail, true);
	}

	/// <summary>
	/// Setting Stopping makes every later Tick return immediately, including direct calls to Start.
	/// </summary>
	public void StopForInstallation() { Timer.Stop(); Stopping = true; }
	/// <summary>
	/// Awaiting Operation waits for the cancelled run to finish its finally block before disposal
	/// completes.
	/// </summary>
	public async ValueTask DisposeAsync() { StopForInstallation(); CancelPending(); await Operation; }
	public void CancelPending() => Cancellation?.Cancel();
}

internal sealed record UpdateSettings(string Source, int IntervalDays) {
	public const string DefaultSource = "https://downloads.example/updates";
	public const string ApplicationId = "ProjectOnline";
	/// <summary>
	/// Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3".
	/// </summary>
	public static string CurrentVersion => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
	/// <summary>
	/// Checks run automatically only when there is a source and a positive interval. Zero days or
	/// an empty URL turns them off.
	/// </summary>
	public bool Automatic => IntervalDays > 0 && Source.Length > 0;

	public static UpdateSettings Parse(string source, string days) {
		// NumberStyles.None rejects signs, whitespace and separators, so "7" parses but " 7" and
		// "+7" throw.
		if (!int.TryParse(days, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int interval) || interval is < 0 or > 3650)
			throw new FormatException("Update interval must be a whole number of days from 0 to 3650.");
		return new(NormalizeSource(source), interval);
	}

	public static string NormalizeSource(string source) {
		source = source.Trim();
		// An empty source is allowed and disables automatic checks through Automatic.
		if (source.Length == 0) return "";
		if (source.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\') || !Uri.TryCreate(source, UriKind.Absolute, out Uri? url) || url.Scheme is not ("http" or "https") || string.IsNullOrEmpty(url.Host) || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0)
			throw new FormatException("Update URL must be an HTTP(S) directory without credentials, query, fragment, spaces or backslashes.");
		return url.AbsoluteUri.TrimEnd('/') + "/";
	}

	public static UpdateSettings Load(string path) {
		// A missing file yields the default source with a one-day interval.
		if (!File.Exists(path)) return new(NormalizeSource(DefaultSource), 1);
		using Microsoft.Extensions.Configuration.ConfigurationManager config = new();
		config.Sources.Add(new EconfigConfigurationSource(path));
		Microsoft.Extensions.Configuration.IConfigurationSection section = config.GetSection("autoupdates");
		// GetSection never returns null, so the children are searched case-insensitively to tell
		// an absent section from an empty one.
		if (!config.GetChildren().Any(child => child.Key.Equals("autoupdates", StringComparison.OrdinalIgnoreCase))) return new(NormalizeSource(DefaultSource), 1);
		string? url = section["url"], days = section["intervalDays"];
		// The section must not carry a scalar value. It must have both keys and nothing else, and
		// neither key may have nested children.
		if (section.Value is not null || url is null || days is null || section.GetChildren().Any(property => (!property.Key.Equals("url", StringComparison.OrdinalIgnoreCase) && !property.Key.Equals("intervalDays", StringComparison.OrdinalIgnoreCase)) || property.GetChildren().Any()))
			throw new FormatException("autoupdates must contain url and intervalDays.");
		// The literal text null is read as an empty source, which turns automatic checks off.
		return Parse(url == "null" ? "" : url, days);
	}

	public static string? ReadSharedProxy(string configurationPath) {
		if (!File.Exists(configurationPath)) return null;
		using Microsoft.Extensions.Configuration.ConfigurationManager config = new();
		config.Sources.Add(new EconfigConfigurationSource(configurationPath));
		// The proxy comes from the shared defaults section, and a missing file means no proxy.
		return ProxyConnection.Read(ConfigurationValues.Text(config.GetSection("defaults"), "proxy"), null);
	}
}

internal static class UpdateFiles {
	/// <summary>
	/// The bytes are written to a uniquely named temporary file beside the target, flushed to disk
	/// and moved over the target. If any step fails, the finally block removes the temporary file
	/// and leaves the old target in place.
	/// </summary>
	public static void Write(string path, byte[] bytes) {
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
			File.Move(temporary, path, true);
		} finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}
}
