using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fensavik.Tests;

public sealed class UpdateClientTests : IDisposable
{
  readonly string Root = Directory.CreateTempSubdirectory().FullName, Cache = Directory.CreateTempSubdirectory().FullName, Url;
  readonly HttpListener Listener = new();
  readonly List<HttpTransport> Transports = [];
  readonly List<(string App, string Version, string? Target, string Path)> Releases = [];

  public UpdateClientTests()
  {
    Url = TestPackage.Listen(Listener);
    _ = Serve();
  }

  async Task Serve()
  {
    while (Listener.IsListening)
    {
      var context = await Listener.GetContextAsync();
      var (path, response) = (context.Request.Url!.AbsolutePath, context.Response);
      var file = Path.Combine(Root, Path.GetFileName(path));
      if (path.StartsWith("/moved/")) response.Redirect(Url + "private/" + Path.GetFileName(path));
      else if (File.Exists(file) && (!path.StartsWith("/private/") || context.Request.Headers["X-Key"] == "k"))
        await response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
      else response.StatusCode = 404;
      response.Close();
    }
  }

  string Publish(string app, string version, string? target = null, bool tamper = false)
  {
    var path = TestPackage.Create(Root, app, version, target, new Dictionary<string, string> { ["app.txt"] = version }, tamper: tamper);
    Releases.Add((app, version, target, path));
    return path;
  }

  void Sign(byte[]? signature = null, string? text = null)
  {
    var listing = text is not null ? Encoding.UTF8.GetBytes(text) : JsonSerializer.SerializeToUtf8Bytes(new
    {
      formatVersion = 1,
      releases = Releases.Select(r => new
      {
        applicationId = r.App, releaseVersion = r.Version, target = r.Target,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(r.Path))), length = new FileInfo(r.Path).Length
      })
    }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    File.WriteAllBytes(Path.Combine(Root, "releases.json"), listing);
    File.WriteAllBytes(Path.Combine(Root, "releases.json.sig"), signature ?? TestPackage.Sign(listing));
  }

  UpdateClient Client(string current = "1.0.0", bool prerelease = false, bool follow = false, int max = 4096)
  {
    var key = new Dictionary<string, string> { ["X-Key"] = "k" };
    var transport = new HttpTransport(new()
    {
      FollowRedirects = follow,
      RedirectHeaders = new Dictionary<Uri, IReadOnlyDictionary<string, string>>
        { [new(Url + "private/releases.json")] = key, [new(Url + "private/releases.json.sig")] = key }
    });
    Transports.Add(transport);
    return new(new()
    {
      ApplicationId = "App", CurrentVersion = current, PublicKeyPem = TestPackage.PublicKeyPem, Target = "test-a",
      AllowPrereleaseVersions = prerelease, CacheDirectory = Cache, MaxListingBytes = max
    }, transport.CreateClient());
  }

  Task<UpdateCandidate?> Discover(UpdateClient client, string path = "") =>
    client.DiscoverAsync(UpdateSource.HttpDirectory(new(Url + path)));

  [Theory]
  [InlineData("1.0.0", false, "App_1.3.0_test-a.zip")]
  [InlineData("1.0.0", true, "App_2.0.0-beta.zip")]
  [InlineData("2.0.0", true, null)]
  public async Task DiscoverPicksNewestFittingRelease(string current, bool prerelease, string? file)
  {
    foreach (var (app, version, target) in new (string, string, string?)[]
             { ("App", "0.9.0", null), ("App", "1.0.0", null), ("App", "1.1.0", null), ("App", "1.3.0", "test-a"),
               ("App", "1.4.0", "test-b"), ("Other", "9.0.0", null), ("App", "2.0.0-beta", null) })
      Publish(app, version, target);
    Sign();
    Assert.Equal(file is null ? null : new Uri(Url + file), (await Discover(Client(current, prerelease)))?.PackageUri);
  }

  [Fact]
  public async Task DiscoverRefusesBadListingsAndKeys()
  {
    Publish("App", "1.1.0");
    Sign();
    await Assert.ThrowsAsync<InvalidDataException>(() => Discover(Client(max: 100)));
    Sign(text: """{"formatVersion":2,"releases":[]}""");
    await Assert.ThrowsAsync<InvalidDataException>(() => Discover(Client()));
    Sign(new byte[64]);
    await Assert.ThrowsAsync<InvalidDataException>(() => Discover(Client()));
    Assert.Throws<ArgumentException>(() => new UpdateClient(new() { ApplicationId = "App", CurrentVersion = "1.0.0" }, null));
    using var rsa = RSA.Create();
    Assert.ThrowsAny<CryptographicException>(() =>
      new UpdateClient(new() { ApplicationId = "App", CurrentVersion = "1.0.0", PublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem() }, null));
  }

  [Fact]
  public async Task PrepareYieldsVerifiedTree()
  {
    Publish("App", "1.1.0");
    Sign();
    var client = Client();
    var phases = new Phases();
    using (var prepared = await client.PrepareCandidateAsync((await Discover(client))!, phases, default))
    {
      Assert.Equal("1.1.0", prepared.Metadata.ReleaseVersion);
      Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(prepared.TreeDirectory, "app.txt")));
    }
    Assert.Equal([UpdatePhase.Downloading, UpdatePhase.Verifying, UpdatePhase.Extracting, UpdatePhase.Ready], phases);
    Assert.Empty(Directory.GetFileSystemEntries(Cache));
  }

  [Theory]
  [InlineData(0)]
  [InlineData(1)]
  [InlineData(2)]
  public async Task PrepareRefusesTamperedPackage(int tamper)
  {
    var path = Publish("App", "1.1.0", tamper: tamper == 1);
    if (tamper == 2) File.Copy(path, Publish("App", "1.2.0"), true);
    Sign();
    if (tamper == 0) Publish("App", "1.1.0");
    var client = Client();
    var candidate = (await Discover(client))!;
    await Assert.ThrowsAsync<InvalidUpdatePackageException>(() => client.PrepareCandidateAsync(candidate, null, default));
    Assert.Empty(Directory.GetFileSystemEntries(Cache));
  }

  [Fact]
  public async Task RedirectIsFollowedOnlyWhenAllowed()
  {
    Publish("App", "1.1.0");
    Sign();
    Assert.Equal(HttpStatusCode.Found, (await Assert.ThrowsAsync<HttpRequestException>(() => Discover(Client(), "moved/"))).StatusCode);
    Assert.Equal(new Uri(Url + "moved/App_1.1.0.zip"), (await Discover(Client(follow: true), "moved/"))!.PackageUri);
  }

  public void Dispose()
  {
    Listener.Close();
    Transports.ForEach(transport => transport.Dispose());
    Directory.Delete(Root, true);
    Directory.Delete(Cache, true);
  }

  sealed class Phases : List<UpdatePhase>, IProgress<UpdateProgress>
  {
    public void Report(UpdateProgress value) => Add(value.Phase);
  }
}
