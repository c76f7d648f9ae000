namespace ProjectOnline.Tests;

public class DesktopTests
{
    [Fact]
    public async Task RequestExitReachesRunningInstanceUntilDisposed()
    {
        // A unique channel keeps this test apart from other runs and a running instance.
        var channel = "po-" + Guid.NewGuid().ToString("N");
        var exits = 0;
        using (new InstanceControl(channel, () => Interlocked.Increment(ref exits)))
        {
            // The reply is the id of the answering process. The instance keeps listening, so two
            // requests give two exits.
            Assert.Equal(Environment.ProcessId, await InstanceControl.RequestExitAsync(channel));
            Assert.Equal(Environment.ProcessId, await InstanceControl.RequestExitAsync(channel));
        }
        Assert.Equal(2, exits);
        // After disposal nothing answers, so the request times out.
        await Assert.ThrowsAsync<TimeoutException>(() => InstanceControl.RequestExitAsync(channel));
    }

    [Fact]
    public void HelpAndVersionReturnInformation()
    {
        var help = CommandLineOptions.Parse(["--help"]).Information;
        Assert.Contains("--uninstall", help);
        // --wait-for-exit is accepted but not listed in the help.
        Assert.DoesNotContain("--wait-for-exit", help);
        Assert.False(string.IsNullOrWhiteSpace(CommandLineOptions.Parse(["--version"]).Information));
    }

    /// <summary>
    /// Unknown switches, a zero wait, and mixed or repeated modes are refused.
    /// </summary>
    [Theory]
    [InlineData("--unknown")]
    [InlineData("-i", "--install")]
    [InlineData("--wait-for-exit", "0")]
    [InlineData("-u", "-ToastActivated")]
    [InlineData("--install-files", "-i")]
    [InlineData("-i", "--wait-for-exit", "1")]
    [InlineData("-Embedding", "--install-files")]
    public void ForbiddenArgumentsAreRefused(params string[] args)
    {
        Assert.Throws<ArgumentException>(() => CommandLineOptions.Parse(args));
    }

    [Theory]
    [InlineData("-i")]
    [InlineData("-u")]
    [InlineData("--install-files")]
    [InlineData("-ToastActivated", "-Embedding")]
    [InlineData("--wait-for-exit", "2147483647")]
    public void ToArgumentsRepeatsParsedOptions(params string[] args)
    {
        // Parsing then ToArguments gives back the same arguments in the same order.
        Assert.Equal(args, CommandLineOptions.Parse(args).ToArguments());
    }
}
