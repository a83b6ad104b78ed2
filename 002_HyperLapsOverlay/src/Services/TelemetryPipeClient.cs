/*
 * Connects to a local named pipe, reads one JSON object per line into OverlayTelemetryData and
 * raises TelemetryReceived for each one, reconnecting 500 ms after any session ends until Dispose
 * cancels the loop. ConnectionChanged reports true on every successful connect and false once when
 * that session ends. Both events fire on a thread-pool thread.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

using HyperLapsOverlay.Models;

namespace HyperLapsOverlay.Services;

public sealed class TelemetryPipeClient : IDisposable
{
    private const string PipeName = "HyperLapTelemetryPipe";

    private readonly CancellationTokenSource cancellation = new();

    private Task? workerTask;

    public event Action<OverlayTelemetryData>? TelemetryReceived;

    public event Action<bool>? ConnectionChanged;

    public void Start()
    {
        if (workerTask != null)
        {
            return;
        }

        workerTask = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        // Tracks whether the current session connected, so false is raised only after a matching
        // true and never for a connect attempt that failed.
        var wasConnected = false;

        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.In,
                    PipeOptions.Asynchronous);

                await pipe.ConnectAsync(1000, cancellation.Token);

                wasConnected = true;

                ConnectionChanged?.Invoke(true);

                using var reader = new StreamReader(pipe);

                while (pipe.IsConnected && !cancellation.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(cancellation.Token);

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        break;
                    }

                    // A malformed line throws a JsonException, which the general catch absorbs,
                    // ending the session; the JSON literal null returns null and is skipped.
                    var telemetry = JsonSerializer.Deserialize<OverlayTelemetryData>(line);

                    if (telemetry != null)
                    {
                        TelemetryReceived?.Invoke(telemetry);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Leaving through cancellation skips the false notification below, so subscribers
                // receive no disconnect event on Dispose.
                break;
            }
            catch
            {
                // HLO is closed, starting, or pipe is temporarily unavailable.
            }

            if (wasConnected)
            {
                wasConnected = false;
                ConnectionChanged?.Invoke(false);
            }

            try
            {
                await Task.Delay(500, cancellation.Token);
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
