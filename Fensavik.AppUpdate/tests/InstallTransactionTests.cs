using System.Security.Cryptography;

namespace Fensavik.Tests;

public sealed class InstallTransactionTests : IDisposable
{
  private readonly string Root = Directory.CreateTempSubdirectory().FullName;
  private string App => Path.Combine(Root, "app");

  public InstallTransactionTests() => File.WriteAllText(Directory.CreateDirectory(App).FullName + "/a.txt", "old");

  public void Dispose() => Directory.Delete(Root, true);

  private string Package(string app = "App", string version = "2.0.0", ECDsa? signer = null, bool tamper = false, string file = "b/c.txt") =>
    TestPackage.Create(Root, app, version, null, new Dictionary<string, string> { ["a.txt"] = "new", [file] = "c" }, signer, tamper);

  private static InstallRequest Request(string package, string? sha = null) => new()
  {
    ApplicationId = "App",
    CurrentVersion = "1.0.0",
    PackagePath = package,
    PackageSha256 = sha ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))),
    PublicKeyPem = TestPackage.PublicKeyPem
  };

  private string Tree() => string.Join("|", Directory.EnumerateFiles(App, "*", SearchOption.AllDirectories).Order()
    .Select(file => Path.GetRelativePath(App, file) + "=" + File.ReadAllText(file)));

  [Fact]
  public async Task ApplyReplacesTreeAndRecordsState()
  {
    File.WriteAllText(Path.Combine(App, "gone.txt"), "x");
    var result = await InstallTransaction.ApplyAsync(Request(Package()), App);
    Assert.True(result is { Success: true, InstalledVersion: "2.0.0" });
    Assert.Equal("a.txt=new|b/c.txt=c", Tree());
    Assert.Equal(new("App", "2.0.0"), InstallTransaction.ReadInstalledState(App));
    var state = InstallTransaction.GetStateDirectory(App);
    Assert.Equal(result, InstallationPaths.Read<InstallResult>(Path.Combine(state, "result.json")));
    Assert.Equal(["installed.json", "lock", "result.json"], Directory.GetFileSystemEntries(state).Select(Path.GetFileName).Order());
  }

  [Theory]
  [InlineData("old")]
  [InlineData("app")]
  [InlineData("sha")]
  [InlineData("sig")]
  [InlineData("payload")]
  [InlineData("path")]
  [InlineData("duplicate")]
  public async Task RefusesBadPackageWithTreeUntouched(string fault)
  {
    using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var package = fault switch
    {
      "old" => Package(version: "1.0.0"),
      "app" => Package(app: "Other"),
      "sig" => Package(signer: other),
      "payload" => Package(tamper: true),
      "path" => Package(file: "../c.txt"),
      "duplicate" => Package(file: "A.TXT"),
      _ => Package()
    };
    var error = await Record.ExceptionAsync(() => InstallTransaction.ApplyAsync(Request(package, fault == "sha" ? new('0', 64) : null), App));
    Assert.IsType(fault == "old" ? typeof(InvalidOperationException) : typeof(InvalidDataException), error);
    Assert.Equal("a.txt=old", Tree());
    Assert.Null(InstallTransaction.ReadInstalledState(App));
  }

  [Fact]
  public async Task FailedSwitchRollsBack()
  {
    // Blocking installed.json's temporary file fails the switch after the trees were swapped.
    Directory.CreateDirectory(Path.Combine(InstallTransaction.GetStateDirectory(App), "installed.tmp"));
    var result = await InstallTransaction.ApplyAsync(Request(Package()), App);
    Assert.True(result is { Success: false, RolledBack: true, InstalledVersion: "1.0.0" });
    Assert.Equal("a.txt=old", Tree());
    Assert.Null(InstallTransaction.ReadInstalledState(App));
  }

  [Fact]
  public async Task RecoverRestoresInterruptedSwitch()
  {
    var paths = new InstallationPaths(App);
    Directory.CreateDirectory(paths.StateDirectory);
    Directory.Move(App, paths.Backup("t"));
    File.WriteAllText(Directory.CreateDirectory(App).FullName + "/a.txt", "new");
    var old = new InstalledApplicationState("App", "1.0.0");
    InstallationPaths.Write(paths.StatePath, old with { ReleaseVersion = "2.0.0" });
    InstallationPaths.Write(paths.JournalPath, new InstallJournal { TransactionId = "t", Phase = "switching", PreviousState = old, NewState = old with { ReleaseVersion = "2.0.0" } });
    Assert.True((await InstallTransaction.RecoverAsync(App))!.RolledBack);
    Assert.Equal("a.txt=old", Tree());
    Assert.Equal(old, InstallTransaction.ReadInstalledState(App));
  }
}
