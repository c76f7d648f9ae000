using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace ProjectOnline.Tests;

public sealed class MonitoringTests
{
	sealed class Server : IDisposable
	{
		readonly HttpListener Listener = new();
		public int Requests;
		public string Url = $"http://127.0.0.1:{FreePort()}/";

		public Server()
		{
			Listener.Prefixes.Add(Url);
			Listener.Start();
			_ = Task.Run(async () =>
			{
				while (true) _ = Handle(await Listener.GetContextAsync());
			});
		}

		async Task Handle(HttpListenerContext context)
		{
			Interlocked.Increment(ref Requests);
			var query = context.Request.QueryString;
			if (query["slow"] != null) await Task.Delay(3000);
			context.Response.StatusCode = int.Parse(query["s"] ?? "200");
			await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Headers["X-Test"]}"));
			context.Response.Close();
		}

		public void Dispose() => Listener.Close();
	}

	static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		try { return Port(listener); }
		finally { listener.Stop(); }
	}

	static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

	static TargetSettings Load(string target)
	{
		var path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, "defaults\n\tinterval 100ms\n\ttimeout 2s\n\tfailureThreshold 2\n\tmethod GET\nt\n\t" + target.Replace("|", "\n\t"));
			return Configuration.Load(path).Single();
		}
		finally { File.Delete(path); }
	}

	static async Task<(List<TargetStatus?> Statuses, CheckResult Last)> Run(string target, int count = 1, TargetMonitor? monitor = null)
	{
		var settings = Load(target);
		using var own = monitor == null ? new TargetMonitor(settings, TimeProvider.System) : null;
		monitor ??= own!;
		var state = new TargetState(settings.Check);
		var results = Channel.CreateUnbounded<CheckResult>();
		using var stop = new CancellationTokenSource();
		var run = monitor.RunAsync(result => results.Writer.TryWrite(result), stop.Token);
		List<TargetStatus?> statuses = [];
		CheckResult last = null!;
		for (var i = 0; i < count; i++)
		{
			last = await results.Reader.ReadAsync();
			state.Apply(last, DateTime.Now, monitor.Control.Read().Paused);
			statuses.Add(state.Status);
		}
		stop.Cancel();
		try { await run; } catch (OperationCanceledException) { }
		return (statuses, last);
	}

	[Fact]
	public async Task HttpFailuresTurnWarningThenFailure()
	{
		using var server = new Server();
		Assert.Equal([TargetStatus.Warning, TargetStatus.Failure], (await Run($"url {server.Url}?s=500", 2)).Statuses);
	}

	[Theory]
	[InlineData("", true, "HTTP 200 OK")]
	[InlineData("?s=503", false, "HTTP 503 not in 200-299")]
	[InlineData("?s=503|successStatus 500-503", true, "HTTP 503")]
	[InlineData("|successRegex ^GET", true, "HTTP 200")]
	[InlineData("|successRegex ^POST", false, "does not match")]
	[InlineData("|method null|successRegex ^GET", false, "does not match")]
	[InlineData("|failureRegex GET", false, "body matches")]
	[InlineData("|method POST|successRegex ^POST yes$|headers|\tX-Test yes", true, "HTTP 200")]
	[InlineData("?slow=1|timeout 300ms", false, "Timed out")]
	public async Task HttpChecksDecideAsConfigured(string target, bool ok, string detail)
	{
		using var server = new Server();
		var (statuses, last) = await Run($"url {server.Url}{target}");
		Assert.Equal(ok ? TargetStatus.Ok : TargetStatus.Warning, statuses[0]);
		Assert.Contains(detail, last.Detail);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task PortTargetNeedsListener(bool listening)
	{
		var listener = new TcpListener(IPAddress.Loopback, listening ? 0 : FreePort());
		listener.Start();
		if (!listening) listener.Stop();
		try { Assert.Equal(listening ? TargetStatus.Ok : TargetStatus.Warning, (await Run($"url port://127.0.0.1:{Port(listener)}")).Statuses[0]); }
		finally { listener.Stop(); }
	}

	[Fact]
	public async Task PingLoopbackIsOk() => Assert.Equal(TargetStatus.Ok, (await Run("url ping://127.0.0.1")).Statuses[0]);

	[Theory]
	[InlineData("projectonline", true)]
	[InlineData("wrong", false)]
	public async Task MySqlNeedsRightPassword(string password, bool ok) =>
		Assert.Equal(ok ? TargetStatus.Ok : TargetStatus.Warning, (await Run($"url mysql://projectonline:{password}@127.0.0.1:3306")).Statuses[0]);

	[Fact]
	public async Task PausedOrMaintenanceRunsNoProbe()
	{
		using var server = new Server();
		using var monitor = new TargetMonitor(Load($"url {server.Url}"), TimeProvider.System);
		monitor.Control.SetPaused(true);
		var (statuses, last) = await Run($"url {server.Url}", 2, monitor);
		Assert.Equal(TargetStatus.Off, statuses[1]);
		Assert.True(last.Skipped);
		Assert.Equal(TargetStatus.Off, (await Run($"url {server.Url}|maintenance [|\t00:00-00:00")).Statuses[0]);
		Assert.Equal(0, server.Requests);
		Assert.True((await monitor.ForceCheckAsync(default)) is { IsManual: true, Success: true });
		monitor.Control.SetPaused(false);
		Assert.NotEqual(last.ControlVersion, monitor.Control.Read().Version);
	}

	[Theory]
	[InlineData("url http://127.0.0.1/|successStatus 99")]
	[InlineData("url http://127.0.0.1/|method G(T")]
	[InlineData("url http://127.0.0.1/|successRegex (")]
	[InlineData("url http://127.0.0.1/|headers|\tB(d x")]
	[InlineData("url http://127.0.0.1/|headers|\tContent-Type text/plain")]
	[InlineData("url mysql://127.0.0.1")]
	public async Task BadSettingsReportError(string target)
	{
		var (statuses, last) = await Run(target);
		Assert.True(last.IsError);
		Assert.Equal(TargetStatus.Error, statuses[0]);
	}
}
