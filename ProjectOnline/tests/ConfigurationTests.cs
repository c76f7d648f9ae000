using System.Net.Http;

namespace ProjectOnline.Tests;

public sealed class ConfigurationTests : IDisposable
{
    private readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    private IReadOnlyList<TargetSettings> Load(string text)
    {
        var path = Path.Combine(Folder, "ProjectOnline.conf");
        File.WriteAllText(path, text);
        return Configuration.Load(path);
    }

    [Fact]
    public void TargetsInheritDefaultsAndOverrideOrResetThem()
    {
        // Properties are tab-indented under their section. "maintenance [" opens a list of
        // windows. The autoupdates section is not a target.
        var targets = Load("defaults\n\tinterval 5m\n\tfailureThreshold 5\n\tmethod GET\n\tmaintenance [\n\t\t02:00-03:00\n" +
            "autoupdates\n\turl https://updates.test/\n\tintervalDays 1\n" +
            "a\n\turl port://127.0.0.1:80\n\ticon a.ico\n" +
            "b\n\turl ping://127.0.0.1\n\tmaintenance [\n\tinterval 90\n\tfailureThreshold null\n" +
            "web\n\turl http://127.0.0.1/\n\tmaintenance []\n\theaders\n\t\tAccept text/html\n");
        // Only targets are returned, in file order.
        Assert.Equal(["a", "b", "web"], targets.Select(target => target.Id));
        var (a, b, web) = (targets[0].Check, targets[1].Check, targets[2].Check);
        // 02:30 today falls in the 02:00-03:00 window inherited from defaults.
        var night = DateTime.Today.AddHours(2.5);
        Assert.Equal((TimeSpan.FromMinutes(5), 5, true), (a.Interval, a.FailureThreshold, a.Maintenance.IsActive(night)));
        // "90" is seconds. "null" drops the inherited threshold of 5, giving 3. An empty
        // maintenance list turns the window off.
        Assert.Equal((TimeSpan.FromSeconds(90), 3, false), (b.Interval, b.FailureThreshold, b.Maintenance.IsActive(night)));
        // Header names are looked up case-insensitively.
        Assert.Equal((HttpMethod.Get, "text/html", TimeSpan.FromMinutes(5), false), (web.Method, web.Headers["accept"], web.Interval, web.Maintenance.IsActive(night)));
        // A relative icon path resolves against the configuration file's folder.
        Assert.Equal(new Uri(Path.Combine(Folder, "a.ico")), targets[0].IconSource);
        Assert.Null(targets[1].IconSource);
        Assert.All(targets, target => Assert.Null(target.Check.ConfigurationError));
    }

    [Theory]
    [InlineData("90", 90)]
    [InlineData("1m30s", 90)]
    [InlineData("1.5min", 90)]
    [InlineData("250ms", 0.25)]
    [InlineData("01:30:00", 5400)]
    public void DurationsAreSecondsUnitsOrClockTimes(string text, double seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), Load($"t\n\turl port://127.0.0.1:80\n\ttimeout {text}\n")[0].Check.Timeout);

    [Theory]
    [InlineData("bad 1")]
    [InlineData("bad\n\turl ftp://127.0.0.1/")]
    [InlineData("bad\n\turl port://127.0.0.1")]
    [InlineData("bad\n\turl port://127.0.0.1:80\n\tmethod GET")]
    [InlineData("bad\n\turl port://127.0.0.1:80\n\ttimeout soon")]
    [InlineData("bad\n\turl ping://127.0.0.1\n\tproxy socks5://127.0.0.1:1080")]
    public void AWrongTargetKeepsItsErrorWhileTheOthersLoad(string text)
    {
        // Every bad case is followed by a valid target, so the test checks that loading carries on
        // after an error.
        var targets = Load($"defaults\n\tinterval 2m\n{text}\ngood\n\turl port://127.0.0.1:80\n");
        Assert.Equal(["bad", "good"], targets.Select(target => target.Id));
        Assert.NotNull(targets[0].Url);
        Assert.NotEmpty(targets[0].Check.ConfigurationError!);
        // A failed target still keeps its id, its url and the inherited defaults.
        Assert.Equal(TimeSpan.FromMinutes(2), targets[0].Check.Interval);
        Assert.Null(targets[1].Check.ConfigurationError);
    }

    /// <summary>
    /// Indentation faults are reported by line number. So is a second target whose id differs only
    /// in case. Faults in defaults fail the whole load.
    /// </summary>
    [Theory]
    [InlineData("t\n\t\turl port://127.0.0.1:80", "line 2")]
    [InlineData("t\n  url port://127.0.0.1:80", "line 2")]
    [InlineData("t\n\turl port://127.0.0.1:80\n\t\tx 1", "line 3")]
    [InlineData("t\n\turl port://127.0.0.1:80\n# note\nT\n\turl ping://127.0.0.1", "line 4")]
    [InlineData("defaults\n\tinterval 0", "interval")]
    [InlineData("defaults\n\tcolor red", "color")]
    public void AMalformedFileOrWrongDefaultsFailsTheLoad(string text, string message)
        => Assert.Contains(message, Assert.Throws<FormatException>(() => Load(text)).Message);

    [Fact]
    public void TheEmbeddedConfigurationLoadsWithoutTargets()
    {
        using var reader = new StreamReader(typeof(Configuration).Assembly.GetManifestResourceStream("ProjectOnline.ProjectOnline.conf")!);
        // The embedded sample file defines no targets.
        Assert.Empty(Load(reader.ReadToEnd()));
    }

    [Fact]
    public void AMissingFileFailsTheLoad()
        => Assert.Throws<FileNotFoundException>(() => Configuration.Load(Path.Combine(Folder, "missing.conf")));
}
