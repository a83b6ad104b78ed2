/*
 * Queues text commands and delivers them, one per line, over an outbound named pipe to one
 * connected client. Start launches a background loop that creates a pipe instance, waits for a
 * client and then drains the shared queue. It reads each command before removing it, so unsent
 * commands wait for the next connection. After a disconnect the loop pauses and creates a new
 * instance. Dispose cancels the loop, closes the current pipe under a lock shared with the loop,
 * and discards queued commands.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Named-pipe channel that sends commands to the overlay process.
/// </summary>
public sealed class OverlayCommandServer : IDisposable
{
    private const string PipeName = "HyperLapOverlayCommandPipe";

    private readonly ConcurrentQueue<string> outgoing =
        new ConcurrentQueue<string>();

    private readonly CancellationTokenSource cancellation =
        new CancellationTokenSource();

    /// <summary>
    /// Guards activePipe, which the loop sets and Dispose closes from another thread.
    /// </summary>
    private readonly object pipeLock = new object();

    private Task workerTask;

    private NamedPipeServerStream activePipe;

    public bool IsConnected { get; private set; }

    public void Start()
    {
        // Repeated calls keep the first loop, so only one worker runs.
        if (workerTask != null)
        {
            return;
        }

        workerTask = Task.Run(ServerLoop);
    }

    public void SendCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // Commands are queued whether or not a client is connected, and are sent in enqueue order
        // once one is.
        outgoing.Enqueue(command.Trim());
    }

    private async Task ServerLoop()
    {
        while (!cancellation.IsCancellationRequested)
        {
            NamedPipeServerStream pipe = null;
            StreamWriter writer = null;

            try
            {
                pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.Out,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                lock (pipeLock)
                {
                    activePipe = pipe;
                }

                await pipe.WaitForConnectionAsync();

                // Dispose may cancel while a client is connecting; leaving here still runs the
                // finally block, which closes the pipe.
                if (cancellation.IsCancellationRequested)
                {
                    break;
                }

                IsConnected = true;
                writer = new StreamWriter(pipe) { AutoFlush = true };

                while (pipe.IsConnected && !cancellation.IsCancellationRequested)
                {
                    // A command leaves the queue only once written, so one that meets a dropped
                    // overlay goes to the next connection.
                    if (outgoing.TryPeek(out string command))
                    {
                        await writer.WriteLineAsync(command);
                        outgoing.TryDequeue(out _);
                    }
                    else
                    {
                        // Polls the queue every 10 ms while idle. A dropped client is noticed at
                        // the next IsConnected check or failed write.
                        await Task.Delay(10);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                IsConnected = false;

                lock (pipeLock)
                {
                    // Dispose may already have cleared the field, so it is reset only while it
                    // still refers to this pipe.
                    if (activePipe == pipe)
                    {
                        activePipe = null;
                    }
                }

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
                try
                {
                    // Short pause before a new pipe instance is created for the next client.
                    await Task.Delay(150);
                }
                catch
                {
                }
            }
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        IsConnected = false;

        lock (pipeLock)
        {
            try
            {
                // Closing the pipe makes a pending wait or write throw inside the loop, whose
                // catch absorbs it so the loop sees the cancellation and stops.
                activePipe?.Dispose();
            }
            catch
            {
            }

            activePipe = null;
        }

        // Drops commands that no client received.
        while (outgoing.TryDequeue(out _))
        {
        }

        cancellation.Dispose();
    }
}
