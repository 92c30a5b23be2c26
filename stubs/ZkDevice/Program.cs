// STAND-IN for a ZK attendance terminal, which is hardware. A console program that listens on
// 127.0.0.1 (port from the command line, 4370 by default; comm key second, 0 by default) and keeps
// punches in memory. Each line typed on standard input, "PIN" or "PIN yyyy-MM-dd HH:mm:ss", adds a
// punch (its clock reads UTC) and pushes it to the connections that registered for events. It speaks
// the plain text line protocol of the SDK stand-in (stubs/zkemkeeper):
//   AUTH <key>                 -> OK | ERR -201 comm key refused
//   INFO                       -> OK serial|mac|platform|firmware|product|ip
//   STATUS                     -> OK <users> <records>
//   READ [<from>|<to>]         -> OK <n>, then n lines pin|yyyy-MM-dd HH:mm:ss|verify|state|workcode
//   REG <mask>                 -> OK, then "EVENT pin|time|verify|state|workcode" for each new punch
// Start: dotnet run --project stubs/ZkDevice -- [port] [commKey]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
var port = args.Length > 0 ? int.Parse(args[0]) : 4370;
var commKey = args.Length > 1 ? int.Parse(args[1]) : 0;
var punches = new List<string>();
var registered = new List<StreamWriter>();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Terminal stand-in on 127.0.0.1:{port}. Type a PIN (optionally with yyyy-MM-dd HH:mm:ss) to punch.");
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => Serve(client));
    }
});

while (Console.ReadLine() is { } input)
{
    var parts = input.Trim().Split(' ', 2);
    if (parts[0].Length == 0) continue;
    var time = DateTime.UtcNow;
    if (parts.Length == 2 && !DateTime.TryParseExact(parts[1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
    {
        Console.WriteLine($"Not a time: {parts[1]} (use {TimeFormat})");
        continue;
    }
    var record = $"{parts[0]}|{time.ToString(TimeFormat, CultureInfo.InvariantCulture)}|1|0|0";
    StreamWriter[] listeners;
    lock (punches)
    {
        punches.Add(record);
        listeners = registered.ToArray();
    }
    foreach (var writer in listeners) Send(writer, "EVENT " + record);
    Console.WriteLine($"Punch {record} stored; pushed to {listeners.Length} registered connection(s)");
}
await Task.Delay(Timeout.Infinite); // standard input closed: go on serving until stopped

void Serve(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.UTF8);
    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    var authorized = false;
    try
    {
        while (reader.ReadLine() is { } line)
        {
            var command = line.Split(' ', 2);
            if (command[0] == "AUTH")
            {
                authorized = command.Length == 2 && command[1] == commKey.ToString(CultureInfo.InvariantCulture);
                Send(writer, authorized ? "OK" : "ERR -201 comm key refused");
            }
            else if (!authorized) Send(writer, "ERR -201 not authorized");
            else if (command[0] == "INFO") Send(writer, $"OK STANDIN{port}|02:00:00:00:{port >> 8:x2}:{port & 0xff:x2}|STANDIN|Ver stand-in|STANDIN|127.0.0.1");
            else if (command[0] == "STATUS")
                lock (punches) Send(writer, $"OK {punches.Select(p => p.Split('|')[0]).Distinct().Count()} {punches.Count}");
            else if (command[0] == "READ")
            {
                var window = command.Length == 2 ? command[1].Split('|') : null;
                lock (punches)
                {
                    var rows = punches.Where(p => window is null || InWindow(p.Split('|')[1], window[0], window[1])).ToList();
                    Send(writer, string.Join("\n", rows.Prepend("OK " + rows.Count)));
                }
                Console.WriteLine($"Log read{(window is null ? "" : $" {window[0]} .. {window[1]}")}");
            }
            else if (command[0] == "REG")
            {
                lock (punches) registered.Add(writer);
                Send(writer, "OK");
                Console.WriteLine("A connection registered for events");
            }
            else Send(writer, "ERR -10 unknown command");
        }
    }
    catch (IOException) { }
    finally
    {
        lock (punches) registered.Remove(writer);
    }
}

// The times are all yyyy-MM-dd HH:mm:ss, so they compare as text.
static bool InWindow(string time, string from, string to)
    => string.CompareOrdinal(time, from) >= 0 && string.CompareOrdinal(time, to) <= 0;

static void Send(StreamWriter writer, string text)
{
    try { lock (writer) writer.WriteLine(text); }
    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
}
