using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ProjectOnline;

/// <summary>Sends one ICMP echo request to the target host.</summary>
internal sealed class PingProbe(TargetSettings settings) : ITargetProbe
{
	private readonly Ping Ping = new();

	public async Task<CheckResult> CheckAsync(CancellationToken cancellationToken)
	{
		try
		{
			// IdnHost passes international host names in their ASCII form.
			var reply = await Ping.SendPingAsync(settings.Url.IdnHost, settings.Check.Timeout, null, null, cancellationToken).ConfigureAwait(false);
			return reply.Status == IPStatus.Success ? new(true, $"Reply in {reply.RoundtripTime} ms") : new(false, $"Ping failed ({reply.Status})");
		}
		catch (PingException error) when (error.InnerException is SocketException socket)
		{
			// Socket errors, such as an unresolvable host, become a failed result. Any other
			// PingException propagates to the monitor.
			return new(false, $"Ping failed ({socket.SocketErrorCode})");
		}
	}

	public void Dispose() => Ping.Dispose();
}
