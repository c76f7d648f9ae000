using System.Diagnostics;

namespace Fensavik;

/// <summary>A downloaded, verified and extracted update; Dispose removes it from the cache.</summary>
public sealed class PreparedUpdate : IDisposable
{
  internal PreparedUpdate(string workDirectory, string packageSha256, string publicKeyPem, string? expectedTarget, PackageLimits limits,
    string currentVersion)
  {
    WorkDirectory = workDirectory;
    PackageSha256 = packageSha256;
    PublicKeyPem = publicKeyPem;
    ExpectedTarget = expectedTarget;
    Limits = limits;
    CurrentVersion = currentVersion;
  }

  public PackageMetadata Metadata { get; internal set; } = null!;
  internal string WorkDirectory { get; }
  internal string PackagePath => Path.Combine(WorkDirectory, "package.zip");
  internal string PackageSha256 { get; }
  internal string TreeDirectory => Path.Combine(WorkDirectory, "tree");
  internal string PublicKeyPem { get; }
  internal string? ExpectedTarget { get; }
  internal PackageLimits Limits { get; }
  /// <summary>The version the application reported when the update was discovered.</summary>
  internal string CurrentVersion { get; }

  public void Dispose() => InstallationPaths.DeleteTree(WorkDirectory);

  /// <summary>
  /// Check the installation and the package again under the installation lock, hand them to the install script in a
  /// job folder, and once the script has accepted the job run <see cref="InstallationOptions.BeforeExit"/> and end this
  /// process; the script switches the trees after this process has exited and the supervisor restarts the application.
  /// Any failure before the exit cancels the job and is thrown; the installation stays as it was.
  /// </summary>
  public async Task InstallAndExitAsync(InstallationOptions options, CancellationToken token)
  {
    string? directory = null;
    try
    {
      // The cached package is hashed and verified again under the lock, since it could change
      // after download.
      using var installation = await InstallTransaction.PrepareAsync(new()
      {
        ApplicationId = Metadata.ApplicationId,
        CurrentVersion = CurrentVersion,
        PackagePath = PackagePath,
        PackageSha256 = PackageSha256,
        PublicKeyPem = PublicKeyPem,
        ExpectedTarget = ExpectedTarget,
        Limits = Limits
      }, options.InstallDirectory, token);
      // After WriteJob the stage belongs to the script, and disposing the installation only
      // releases the lock.
      directory = installation.WriteJob(UpdateInstaller.JobsRoot);
      var paths = new InstallationPaths(options.InstallDirectory);
      using var parent = Process.GetCurrentProcess();
      // Id and start time together let the script tell this process from a later one reusing its
      // id.
      var job = new ScriptJob(Path.GetFileName(directory), paths.DirectoryPath, parent.Id, UpdateInstaller.StartTime(parent))
      {
        Version = typeof(ScriptJob).Assembly.GetName().Version!.ToString()
      };
      ScriptProgram.Write(directory, paths, job, options, options.Restart);
      var worker = Start(directory, "install", null);
      var supervisor = Start(directory, "supervisor", options.Restart);
      job = job with { WorkerId = worker.Id, WorkerStart = worker.Start, SupervisorId = supervisor.Id, SupervisorStart = supervisor.Start };
      foreach (var name in new[] { "job", "owner-source" }) InstallationPaths.Write(Path.Combine(directory, name + ".json"), job);
      // The empty commit file is written only after the script reports ready; ack confirms it took
      // the job.
      await Wait(directory, "ready", options.ScriptStartupTimeout, token);
      File.WriteAllBytes(Path.Combine(directory, "commit"), []);
      await Wait(directory, "ack", options.ScriptStartupTimeout, token);
      if (options.BeforeExit is not null) await options.BeforeExit(token);
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      // Any failure once the job folder exists, BeforeExit included, leaves a cancel marker for
      // the script.
      if (directory is not null) File.WriteAllBytes(Path.Combine(directory, "cancel"), []);
      throw;
    }
    // Environment.Exit skips callers' finally blocks and using disposals, so the work directory is
    // removed here first.
    Dispose();
    Environment.Exit(0);
  }

  /// <summary>Start a script of the job detached (sh, or cmd on Windows) and return its id and start time.</summary>
  private static (int Id, long Start) Start(string directory, string name, RestartOptions? restart)
  {
    // /d skips CMD AutoRun commands; /s /c runs the quoted script name.
    var info = OperatingSystem.IsWindows()
      ? new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"" + name + ".cmd\"") { CreateNoWindow = true }
      : new ProcessStartInfo("/bin/sh", name + ".sh");
    info.WorkingDirectory = directory;
    // The Windows supervisor expands this variable late, so CMD does not parse the arguments' special characters.
    if (OperatingSystem.IsWindows() && restart is not null)
      info.Environment["FENSAVIK_RESTART"] = string.Join(" ", restart.Arguments.Prepend(restart.ExecutablePath).Select(ScriptProgram.WindowsArgument));
    using var process = Process.Start(info)!;
    try
    {
      return (process.Id, UpdateInstaller.StartTime(process));
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      // A script that failed at once has ended already; no running process matches start time 0.
      return (process.Id, 0);
    }
  }

  /// <summary>Wait for the script's <paramref name="marker"/> file; its `failed` marker or the timeout is an IOException.</summary>
  private static async Task Wait(string directory, string marker, TimeSpan timeout, CancellationToken token)
  {
    // Polls every 50 ms; cancelling the token throws from Task.Delay, which the caller turns into
    // a cancel marker.
    for (var watch = Stopwatch.StartNew(); !File.Exists(Path.Combine(directory, marker)); await Task.Delay(50, token))
    {
      // The failed marker and the timeout are checked only while the awaited marker is absent.
      if (File.Exists(Path.Combine(directory, "failed")) || watch.Elapsed > timeout)
        throw new IOException("The install script did not report " + marker + ".");
    }
  }
}
