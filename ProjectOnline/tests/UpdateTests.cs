namespace ProjectOnline.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    private string Config(string text)
    {
        var path = Path.Combine(Folder, "ProjectOnline.conf");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SettingsReadAutoupdatesAndTheSharedProxy()
    {
        var path = Config("defaults\n\tproxy socks5://127.0.0.1:1080\nautoupdates\n\turl https://updates.test/channel\n\tintervalDays 7\n");
        Assert.Equal(new UpdateSettings("https://updates.test/channel/", 7), UpdateSettings.Load(path));
        Assert.Equal("socks5://127.0.0.1:1080", UpdateSettings.ReadSharedProxy(path));
        Assert.False(UpdateSettings.Load(Config("autoupdates\n\turl null\n\tintervalDays 1\n")).Automatic);
    }

    [Theory]
    [InlineData("https://updates.test/", "1.5")]
    [InlineData("https://updates.test/", "3651")]
    [InlineData("ftp://updates.test/", "1")]
    [InlineData("https://updates.test/?channel=beta", "1")]
    public void SettingsRefuseABadIntervalOrUrl(string url, string days)
        => Assert.Throws<FormatException>(() => UpdateSettings.Load(Config($"autoupdates\n\turl {url}\n\tintervalDays {days}\n")));

    [Fact]
    public void TheEmbeddedReleaseKeyLoads()
    {
        using var key = new StreamReader(typeof(UpdateService).Assembly.GetManifestResourceStream("ProjectOnline.update_public.key")!);
        _ = new Fensavik.UpdateClient(new() { ApplicationId = UpdateSettings.ApplicationId, CurrentVersion = UpdateSettings.CurrentVersion, PublicKeyPem = key.ReadToEnd() }, null);
    }

    [Fact]
    public void HistoryKeepsChecksDeclinesAndBansAcrossSaveAndLoad()
    {
        var path = Path.Combine(Folder, "update-state.json");
        var settings = new UpdateSettings("https://updates.test/", 2);
        Assert.True(UpdateHistory.Load(path).IsDue(settings, 1000));
        UpdateHistory.Load(path).Attempt(settings.Source, 1000).Decline("1.1.0", 1000).Ban("1.2.0").Save(path);
        var history = UpdateHistory.Load(path);
        Assert.False(history.IsDue(settings, 1000 + 2 * 86400 - 1));
        Assert.True(history.IsDue(settings, 1000 + 2 * 86400));
        Assert.True(history.IsDue(settings with { Source = "https://other.test/" }, 1001));
        Assert.True(history.IsDeclined("1.1.0", 1000 + 30 * 86400 - 1));
        Assert.False(history.IsDeclined("1.1.0", 1000 + 30 * 86400));
        Assert.True(history.IsInvalid("1.2.0"));
        Assert.False(history.IsInvalid("1.1.0") || history.IsDeclined("1.2.0", 1000));
    }
}
