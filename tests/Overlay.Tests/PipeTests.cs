using System.Collections.Concurrent;

using HyperLapsOverlay.Models;
using HyperLapsOverlay.Services;
using Xunit;

namespace HyperLapsOverlay.Tests;

/// <summary>
/// 001's servers and the overlay's clients on the real pipe names (one class, so never two at
/// once).
/// </summary>
public sealed class PipeTests : IDisposable
{
    static PipeTests()
    {
        // The pipe names are the same for every process; .NET on Linux makes them sockets in the
        // temp folder, so a folder of their own keeps these tests apart from other runs.
        var folder = Directory.CreateTempSubdirectory("overlay-pipes-");
        Environment.SetEnvironmentVariable("TMPDIR", folder.FullName);
    }

    private static readonly string Line = (
        "{'overlayEnabled':true,'sessionActive':true,'gear':3,'gearText':'3','rpm':7250.5," +
        "'maxRpm':8000,'speedKmh':212.4,'throttle':0.75,'trackGeometryIncluded':true," +
        "'trackMainPoints':[{'x':1.5,'z':-2}],'frontTyreCompound':'Medium','trackVehicles':" +
        "[{'id':7,'x':1,'z':2,'position':4,'isPlayer':true,'vehicleClass':'GT3'}]}")
        .Replace('\'', '"');

    private readonly ConcurrentQueue<OverlayTelemetryData> received = new();
    private readonly ConcurrentQueue<bool> states = new();
    private readonly ConcurrentQueue<string> commands = new();

    [Fact]
    public async Task ALineFromTheAppArrivesAsTelemetryWithItsValues()
    {
        using var client = Telemetry();
        using var server = new OverlayPipeServer();
        server.Start();

        await Receive(server, 1);

        var data = received.First();
        var point = data.TrackMainPoints.Single();
        var car = data.TrackVehicles.Single();
        Assert.True(data.OverlayEnabled && data.SessionActive && data.TrackGeometryIncluded);
        Assert.Equal(
            (3, "3", 7250.5f, 8000, 212.4f, 0.75f, "Medium"),
            (data.Gear, data.GearText, data.Rpm, data.MaxRpm, data.SpeedKmh, data.Throttle, data.FrontTyreCompound));
        Assert.Equal((1.5f, -2f), (point.X, point.Z));
        Assert.Equal((7, 4, true, "GT3"), (car.Id, car.Position, car.IsPlayer, car.VehicleClass));
        Assert.Equal([true], states);
    }

    [Fact]
    public async Task CommandsArriveInOrderAlsoWhenQueuedBeforeTheOverlayConnected()
    {
        using var server = new OverlayCommandServer();
        server.Start();
        server.SendCommand("ENTER_EDIT_MODE");
        server.SendCommand(" EXIT_EDIT_MODE ");
        server.SendCommand("RESET_LAYOUT");

        using (var client = Commands())
        {
            await Until(() => commands.Count == 3);
            server.SendCommand("ENTER_EDIT_MODE");
            await Until(() => commands.Count == 4);
        }

        // The overlay restarts; a command sent before the server has seen the drop still arrives.
        // The closed client's worker may end just after Dispose, so its pipe is given time to close.
        await Task.Delay(300);
        server.SendCommand("RESET_LAYOUT");
        using var next = Commands();
        await Until(() => commands.Count == 5);

        Assert.Equal(["ENTER_EDIT_MODE", "EXIT_EDIT_MODE", "RESET_LAYOUT", "ENTER_EDIT_MODE", "RESET_LAYOUT"], commands);
    }

    [Fact]
    public async Task BlankLinesAreNotSentSinceTheyEndTheConnection()
    {
        using var client = Telemetry();
        using var server = new OverlayPipeServer();
        server.Start();
        await Until(() => server.IsConnected && states.Contains(true));

        server.SendLatest("   ");
        await Task.Delay(100);
        await Receive(server, 1);
        Assert.Equal([true], states);

        // A blank command would drop the line with the next command already written to it.
        using var commandServer = new OverlayCommandServer();
        commandServer.Start();
        commandServer.SendCommand("ENTER_EDIT_MODE");
        commandServer.SendCommand(" ");
        commandServer.SendCommand("EXIT_EDIT_MODE");
        using var commandClient = Commands();
        await Until(() => commands.Count == 2);
    }

    [Fact]
    public async Task ABrokenOrClosedLineIsReportedAndBothClientsReconnect()
    {
        using var client = Telemetry();
        using (var first = new OverlayPipeServer())
        {
            first.Start();
            await Receive(first, 1);

            // Malformed JSON drops the connection; the client reconnects to the same server.
            first.SendLatest("{broken");
            await Until(() => states.Count == 2);
            await Receive(first, 3);
        }

        // The app closes and starts again.
        await Until(() => !states.Last());
        using var second = new OverlayPipeServer();
        second.Start();
        await Receive(second, states.Count + 1);

        // Each connection and each drop is reported once. On Linux a retry can land in a closing
        // server's backlog and count one more drop.
        Assert.True(states.Count >= 5);
        Assert.Equal(states.Select((_, i) => i % 2 == 0), states);

        using var commandClient = Commands();

        foreach (var command in new[] { "ENTER_EDIT_MODE", "EXIT_EDIT_MODE" })
        {
            using var commandServer = new OverlayCommandServer();
            commandServer.Start();
            commandServer.SendCommand(command);
            await Until(() => commands.LastOrDefault() == command);
        }

        Assert.Equal(["ENTER_EDIT_MODE", "EXIT_EDIT_MODE"], commands);
    }

    [Fact]
    public async Task OnlyTheNewestPacketIsSent()
    {
        using var server = new OverlayPipeServer();
        server.Start();

        // Nothing is kept for an overlay that is not connected yet.
        server.SendLatest(Packet(1));
        using var client = Telemetry();
        await Until(() => server.IsConnected);
        await Task.Delay(100);
        Assert.Empty(received);

        // Packets queued faster than they are written replace each other.
        for (var gear = 2; gear <= 2000; gear++)
        {
            server.SendLatest(Packet(gear));
        }

        await Until(() => received.LastOrDefault()?.Gear == 2000);
        var gears = received.Select(data => data.Gear).ToArray();
        Assert.True(gears.Length < 1999, $"{gears.Length} packets");
        Assert.Equal(gears.Order(), gears);
    }

    private static string Packet(int gear) => $$"""{"overlayEnabled":true,"gear":{{gear}}}""";

    private TelemetryPipeClient Telemetry()
    {
        var client = new TelemetryPipeClient();
        client.TelemetryReceived += received.Enqueue;
        client.ConnectionChanged += states.Enqueue;
        client.Start();
        return client;
    }

    private OverlayCommandClient Commands()
    {
        var client = new OverlayCommandClient();
        client.CommandReceived += commands.Enqueue;
        client.Start();
        return client;
    }

    /// <summary>
    /// Sends the line until a packet arrives once the client has reported this many states; the
    /// server drops packets until it has seen the client connect.
    /// </summary>
    private async Task Receive(OverlayPipeServer server, int stateCount)
    {
        await Until(() => Sent(server) && states.Count >= stateCount);
        var count = received.Count;
        await Until(() => Sent(server) && received.Count > count);
    }

    private static bool Sent(OverlayPipeServer server)
    {
        server.SendLatest(Line);
        return true;
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);

        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Lets the disposed servers' loops close their pipes, so the next test's client cannot reach
    /// a closing one.
    /// </summary>
    public void Dispose() => Thread.Sleep(300);
}
