using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Fensavik.Tests;

public sealed class InstallAndExitTests : IDisposable
{
  readonly string Root = Directory.CreateTempSubdirectory().FullName, Url;
  readonly string? Data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
  readonly HttpListener Listener = new();
  string App => Path.Combine(Root, "app");
  string State => InstallTransaction.GetStateDirectory(App);

  public InstallAndExitTests()
  {
    // LocalApplicationData, and so the jobs root, follows XDG_DATA_HOME here and in the example's process.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    // The old tree holds "old", so an assertion can tell which tree is in place.
    File.WriteAllText(Directory.CreateDirectory(App).FullName + "/a.txt", "old");
    var package = File.ReadAllBytes(TestPackage.Create(Root, "App", "2.0.0", null, new Dictionary<string, string> { ["a.txt"] = "new" }));
    // The release has no target, so it matches any target.
    var listing = Encoding.UTF8.GetBytes($$"""
      {"formatVersion":1,"releases":[{"applicationId":"App","releaseVersion":"2.0.0","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(package))}}","length":{{package.Length}}}]}
      """);
    File.WriteAllBytes(Path.Combine(Root, "releases.json"), listing);
    File.WriteAllBytes(Path.Combine(Root, "releases.json.sig"), TestPackage.Sign(listing));
    Url = TestPackage.Listen(Listener);
    // The loop ends when Dispose closes the listener and GetContextAsync throws.
    _ = Serve();
  }

  async Task Serve()
  {
    while (true)
    {
      var context = await Listener.GetContextAsync();
      // Only the last path segment is used to pick a file under Root.
      await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(Path.Combine(Root, Path.GetFileName(context.Request.Url!.AbsolutePath))));
      context.Response.Close();
    }
  }

  public void Dispose()
  {
    Listener.Close();
    // The variable is restored so other tests see the original jobs root.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    Directory.Delete(Root, true);
  }

  static void Until(Func<bool> done)
  {
    // Polls every 100 ms and fails after 30 seconds.
    for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(100)) Assert.True(watch.Elapsed.TotalSeconds < 30);
  }

  /// <summary>Clean up until the scripts of the jobs that should be removed have ended.</summary>
  static StartupCleanupReport Cleanup(int removed)
  {
    StartupCleanupReport report = new(0, 0);
    // The scripts outlive the example process, so cleanup is retried until the expected count is
    // removed.
    Until(() => (report = UpdateInstaller.CleanupCompletedJobs()).RemovedJobs == removed);
    return report;
  }

  [Fact]
  public void ExampleInstallsExitsAndRestarts()
  {
    string key = Path.Combine(Root, "key.pem"), restarted = Path.Combine(Root, "restarted");
    File.WriteAllText(key, TestPackage.PublicKeyPem);
    // The restart command writes its working directory to restarted, so that file proves the
    // supervisor launched it.
    using (var example = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Fensavik.AppUpdate.Example.dll"),
             Url, "App", "1.0.0", key, App, "/bin/sh", "-c", "pwd > " + restarted]))
    {
      Assert.True(example.WaitForExit(60_000));
      Assert.Equal(0, example.ExitCode);
    }
    Until(() => File.Exists(restarted));
    // The example's job is removed and none is deferred.
    Assert.Equal(new(1, 0), Cleanup(1));
    Assert.Equal("new", File.ReadAllText(Path.Combine(App, "a.txt")));
    Assert.Equal(new("App", "2.0.0"), InstallationPaths.Read<InstalledApplicationState>(Path.Combine(State, "installed.json")));
    Assert.True(InstallationPaths.Read<InstallResult>(Path.Combine(State, "result.json"))!.Success);
    Assert.False(Directory.Exists(Path.Combine(State, "active-script")));
    Assert.Empty(Directory.GetDirectories(UpdateInstaller.JobsRoot));
  }

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public async Task CancelledJobLeavesInstallation(bool leaseHeld)
  {
    // A job whose worker is this process still runs; when it holds the lease, the new worker fails before it is ready.
    var running = Directory.CreateDirectory(Path.Combine(UpdateInstaller.JobsRoot, "run")).FullName;
    using var self = Process.GetCurrentProcess();
    // Cleanup defers this job because its worker id and start time match this live process.
    InstallationPaths.Write(Path.Combine(running, "job.json"),
      new ScriptJob("run", App, 0, 0) { Version = "", WorkerId = self.Id, WorkerStart = UpdateInstaller.StartTime(self) });
    // With this lease present, the new script's mkdir of the lease fails.
    if (leaseHeld) File.WriteAllText(Directory.CreateDirectory(Path.Combine(State, "active-script")).FullName + "/run", "");
    var client = new UpdateClient(new() { ApplicationId = "App", CurrentVersion = "1.0.0", PublicKeyPem = TestPackage.PublicKeyPem }, null);
    using var prepared = await client.PrepareCandidateAsync((await client.DiscoverAsync(UpdateSource.HttpDirectory(new(Url))))!, null, default);
    // Without the lease conflict the script accepts the job, and BeforeExit fails instead.
    await Assert.ThrowsAsync(leaseHeld ? typeof(IOException) : typeof(TimeoutException), () => prepared.InstallAndExitAsync(new()
    {
      InstallDirectory = App,
      BeforeExit = _ => throw new TimeoutException()
    }, default));
    // The new job is removed and "run" is deferred.
    Assert.Equal(new(1, 1), Cleanup(1));
    Assert.Equal("old", File.ReadAllText(Path.Combine(App, "a.txt")));
    Assert.Null(InstallTransaction.ReadInstalledState(App));
    // The lease names "run", not the new job, so cleanup leaves it.
    Assert.Equal(leaseHeld ? ["active-script", "lock"] : ["lock"], Directory.GetFileSystemEntries(State).Select(Path.GetFileName).Order());
    // Only the deferred job's folder remains.
    Assert.Equal([running], Directory.GetDirectories(UpdateInstaller.JobsRoot));
  }
}
