using System.IO;
using System.IO.Pipes;

namespace ProjectOnline;

/// <summary>
/// Lets a new ProjectOnline process ask the running instance to exit: a named pipe for the current user that answers
/// an exit request with the process id to wait for.
/// </summary>
internal sealed class InstanceControl : IDisposable
{
    private readonly CancellationTokenSource Stop = new();
    private readonly Task Worker;

    public InstanceControl(string channel, Action onExit)
    {
        Worker = Task.Run(() => ListenAsync(channel, onExit, Stop.Token));
    }

    private static async Task ListenAsync(string channel, Action onExit, CancellationToken token)
    {
        while (true)
        {
            using var server = new NamedPipeServerStream(channel, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await server.WaitForConnectionAsync(token);
                await server.ReadExactlyAsync(new byte[1], token);
                onExit();
                await server.WriteAsync(BitConverter.GetBytes(Environment.ProcessId), token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The client went away or is another user: wait for the next one.
            }
        }
    }

    public static async Task<int> RequestExitAsync(string channel)
    {
        using var client = new NamedPipeClientStream(".", channel, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await client.ConnectAsync(timeout.Token);
            await client.WriteAsync(new byte[1], timeout.Token);
            var answer = new byte[4];
            await client.ReadExactlyAsync(answer, timeout.Token);
            return BitConverter.ToInt32(answer);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException("The running ProjectOnline instance did not answer.");
        }
    }

    public void Dispose()
    {
        Stop.Cancel();
        Task.WaitAny(Worker);
        Stop.Dispose();
    }
}
