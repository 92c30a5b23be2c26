using System.Net;
using System.Net.Sockets;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Oversight;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>The device sessions as the program joins them, against a terminal on a loopback port of this test's own.</summary>
public class ComSessionTests
{
    /// <summary>Answers the SDK's line protocol: AUTH, READ (all rows), REG; pushes EVENT lines to registered connections.</summary>
    private sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back from LocalEndpoint once Start
        /// has run.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Value tuples are copied out of the list, so REG marks a connection by replacing its
        /// whole entry; Punch writes only to entries whose flag is set.
        /// </summary>
        private readonly List<(TcpClient Client, StreamWriter Writer, bool Registered)> _connections = new();
        public readonly List<string> Rows = new();

        public Terminal()
        {
            _listener.Start();
            // Each accepted client is served on its own pool task, so one connection blocked in
            // ReadLine does not stop others being accepted.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void Serve(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream());
            // AutoFlush sends each reply without an explicit Flush, and the "\n" newline keeps
            // replies on the protocol's line ending whatever the platform.
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            lock (_connections) _connections.Add((client, writer, false));
            try
            {
                // ReadLine returns null when the peer closes, which ends the loop; a connection
                // torn down by DropConnections surfaces as the IOException caught below.
                while (reader.ReadLine() is { } line)
                    lock (_connections)
                    {
                        // Count line and rows go out in one write: with one row the client
                        // receives "OK 1", then the row on the next line; with none, just "OK 0".
                        if (line.StartsWith("READ")) writer.WriteLine(string.Join("\n", Rows.Prepend("OK " + Rows.Count)));
                        else if (line.StartsWith("AUTH")) writer.WriteLine("OK");
                        else if (line.StartsWith("REG"))
                        {
                            _connections[_connections.FindIndex(c => c.Writer == writer)] = (client, writer, true);
                            writer.WriteLine("OK");
                        }
                        else writer.WriteLine("ERR -10 unknown");
                    }
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Connections that never sent REG receive nothing, so a punch pushed before registration
        /// is lost.
        /// </summary>
        public void Punch(string row)
        {
            lock (_connections)
                foreach (var c in _connections.Where(c => c.Registered)) c.Writer.WriteLine("EVENT " + row);
        }

        /// <summary>
        /// Disposing the clients closes their sockets so a session's next request fails, while
        /// their entries stay in the list.
        /// </summary>
        public void DropConnections()
        {
            lock (_connections)
                foreach (var c in _connections) c.Client.Dispose();
        }

        public void Dispose()
        {
            _listener.Stop();
            DropConnections();
        }
    }

    /// <summary>
    /// Starts from the shared DeviceWorkerTests settings and swaps in a loopback endpoint at the
    /// terminal's port, with the device id made unique by the port.
    /// </summary>
    private static DeviceConfig Config(int port) => DeviceWorkerTests.Config("com-" + port) with
    {
        Device = new DeviceEndpoint("com-" + port, "t", "127.0.0.1", port, 1, 0),
        // The terminal answers from the thread pool, which a busy test run can keep waiting past a second.
        Session = new SessionConfig(10000, 10000),
        Supervisor = new SupervisorConfig(50, 60000, 60000, 60000, 2, 6, 15),
    };

    [Fact]
    public async Task Live_Punch_Reaches_The_Worker_Stamped_With_The_Live_Generation()
    {
        using var terminal = new Terminal();
        var runtime = DeviceRuntime.Create(Config(terminal.Port), NullLoggerFactory.Instance);
        await using var worker = new DeviceWorker(runtime.LiveSession, runtime.ReadSession, Config(terminal.Port));
        await worker.StartAsync();
        // The punch below reaches only registered connections, so the live session must already be
        // connected when StartAsync returns.
        Assert.True(runtime.LiveSession.IsConnected);

        // The SDK raises the event on its own receive thread; the session hands it to its owner.
        terminal.Punch("4711|2026-12-14 08:00:05|1|0|0");
        // The five-second limit makes a lost event fail the test instead of hanging it.
        using var wait = new CancellationTokenSource(5000);
        var punch = await worker.RealtimeReader.ReadAsync(wait.Token);

        Assert.Equal("4711", punch.PersonnelCode);
        Assert.Equal((2026, 12, 14, 8, 0, 5), (punch.Year, punch.Month, punch.Day, punch.Hour, punch.Minute, punch.Second));
        // The punch's MachineNumber carries the session generation it arrived on; the zero
        // StaleGenerationRejections below shows the worker took it as current.
        Assert.Equal(runtime.LiveSession.Generation, punch.MachineNumber);
        Assert.Equal(1, runtime.LiveSession.EventsHandedToOwner);
        Assert.Equal(0, worker.StaleGenerationRejections);
    }

    [Fact]
    public async Task Read_Keeps_No_Rows_Apart_From_Rows_And_From_A_Lost_Connection()
    {
        using var terminal = new Terminal();
        var runtime = DeviceRuntime.Create(Config(terminal.Port), NullLoggerFactory.Instance);
        await using var read = runtime.ReadSession;
        await read.InitializeAsync();
        Assert.True((await read.ConnectAsync()).Success);
        var request = new AttendanceReadRequest(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow, AttendanceReadMode.Auto, 10, true, false);

        var empty = await read.ReadAttendanceAsync(request);
        // With Rows empty the terminal answers "OK 0", which the session reports as TrueNoRows
        // rather than as a failure.
        Assert.Equal(AttendanceReadStatus.TrueNoRows, empty.Status);

        terminal.Rows.Add("42|2026-12-14 07:30:00|0|1|3");
        var rows = await read.ReadAttendanceAsync(request);
        Assert.Equal(AttendanceReadStatus.Success, rows.Status);
        var row = Assert.Single(rows.Events);
        // Traced from "42|2026-12-14 07:30:00|0|1|3": the third field 0 gives VerifyModeIsCode
        // true, the fourth gives Format 1, the fifth Workcode 3.
        Assert.Equal(("42", true, 1, 3, 7, 30), (row.Pin, row.VerifyModeIsCode, row.Format, row.Workcode, row.Hour, row.Minute));

        // After the drop the read must come back as TransportError with no events, and the session
        // must mark itself disconnected.
        terminal.DropConnections();
        var lost = await read.ReadAttendanceAsync(request);
        Assert.Equal(AttendanceReadStatus.TransportError, lost.Status);
        Assert.Empty(lost.Events);
        Assert.False(read.IsConnected);
    }
}
