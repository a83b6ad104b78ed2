/*
 * Streams telemetry JSON to one client over an outbound named pipe, sending only the most recent
 * packet. SendLatest accepts data only while a client is connected and replaces whatever is
 * queued. The background loop started by Start waits for a client, writes queued packets as lines,
 * and after a disconnect pauses and opens a new pipe instance. Dispose cancels the loop and
 * empties the queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

public sealed class OverlayPipeServer : IDisposable
{
    private const string PipeName = "HyperLapTelemetryPipe";

    private readonly ConcurrentQueue<string> outgoing =
        new ConcurrentQueue<string>();

    private readonly CancellationTokenSource cancellation =
        new CancellationTokenSource();

    private Task workerTask;

    public bool IsConnected { get; private set; }

    public void Start()
    {
        if (workerTask != null)
        {
            return;
        }

        workerTask = Task.Run(ServerLoop);
    }

    public void SendLatest(string json)
    {
        // Packets offered while no client is connected are discarded rather than buffered for
        // later.
        if (!IsConnected ||
            string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        // Keep only the freshest packet.
        while (outgoing.TryDequeue(out _))
        {
        }

        // If packets A and then B arrive before the loop dequeues, the queue holds only B, so the
        // client never sees A.
        outgoing.Enqueue(json);
    }

    private async Task ServerLoop()
    {
        while (!cancellation.IsCancellationRequested)
        {
            NamedPipeServerStream pipe = null;
            StreamWriter writer = null;

            try
            {
                pipe =
                    new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.Out,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                // Dispose cancels the token, which closes this pipe and ends a wait for a client by
                // throwing, so the pipe name is freed.
                using (cancellation.Token.Register(pipe.Dispose))
                {
                    await pipe.WaitForConnectionAsync();
                }

                // Cancellation can arrive just as a client connects; breaking here still closes
                // the pipe in the finally block.
                if (cancellation.IsCancellationRequested)
                {
                    break;
                }

                IsConnected = true;

                writer =
                    new StreamWriter(pipe)
                    {
                        AutoFlush = true
                    };

                while (pipe.IsConnected &&
                       !cancellation.IsCancellationRequested)
                {
                    // The packet is removed before it is written, so one whose write fails is not
                    // resent; the next SendLatest supplies a newer one.
                    if (outgoing.TryDequeue(
                            out string json))
                    {
                        await writer.WriteLineAsync(json);
                    }
                    else
                    {
                        // Polls every 5 ms while no packet is waiting.
                        await Task.Delay(5);
                    }
                }
            }
            catch
            {
                // Swallow transport exceptions.
            }
            finally
            {
                IsConnected = false;

                try
                {
                    writer?.Dispose();
                }
                catch
                {
                }

                try
                {
                    pipe?.Dispose();
                }
                catch
                {
                }
            }

            if (!cancellation.IsCancellationRequested)
            {
                // Pause before the pipe is recreated for the next client.
                await Task.Delay(250);
            }
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        IsConnected = false;

        // Clears any packet not yet written.
        while (outgoing.TryDequeue(out _))
        {
        }
    }
}
