/*
 * Listens on a local named pipe for text commands and raises CommandReceived once for each trimmed
 * line. A single background loop connects, reads lines until the stream ends or a blank line
 * arrives, then waits 250 ms and reconnects, repeating until Dispose cancels it.
 */
using System.IO;
using System.IO.Pipes;

namespace HyperLapsOverlay.Services;

public sealed class OverlayCommandClient : IDisposable
{
    /// <summary>
    /// The server side must create a pipe with this exact name for a connection to succeed.
    /// </summary>
    private const string PipeName = "HyperLapOverlayCommandPipe";

    private readonly CancellationTokenSource cancellation = new();

    private Task? workerTask;

    public event Action<string>? CommandReceived;

    public void Start()
    {
        if (workerTask != null)
        {
            return;
        }

        // The loop runs on the thread pool, so CommandReceived handlers are called off the UI
        // thread.
        workerTask = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.In,
                    PipeOptions.Asynchronous);

                // If no server appears within 1000 ms this throws a timeout, which the general
                // catch absorbs before the retry delay.
                await pipe.ConnectAsync(1000, cancellation.Token);

                using var reader = new StreamReader(pipe);

                while (pipe.IsConnected && !cancellation.IsCancellationRequested)
                {
                    var message = await reader.ReadLineAsync(cancellation.Token);

                    // A null return (end of stream) or a blank line ends the session and leads to
                    // a reconnect.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        break;
                    }

                    CommandReceived?.Invoke(message.Trim());
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // HLO is closed or not ready yet.
            }

            try
            {
                await Task.Delay(250, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();

        try
        {
            // Waits up to 500 ms for the loop to stop and ignores any exception from it, then
            // disposes the token source.
            workerTask?.Wait(500);
        }
        catch
        {
        }

        cancellation.Dispose();
    }
}
