// STAND-IN for the ZK SDK's COM object zkemkeeper.CZKEM, which exists only on Windows. It has just
// the members AttendanceHub.Sync calls and does their work for real against the terminal stand-in
// (stubs/ZkDevice) over TCP, in plain text lines: AUTH, INFO, STATUS, READ and REG, with the
// terminal pushing "EVENT ..." lines to a connection that registered for events. Those events are
// raised as OnAttTransactionEx on this object's own receive thread. Error codes (GetLastError):
// 0 no data, -2 not connected or connection lost, -4 unknown status item, -10 unreadable reply,
// -201 connection refused or comm key refused.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace zkemkeeper;

public delegate void _IZKEMEvents_OnDisConnectedEventHandler();

public delegate void _IZKEMEvents_OnAttTransactionExEventHandler(string EnrollNumber, int IsInValid, int AttState,
    int VerifyMethod, int Year, int Month, int Day, int Hour, int Minute, int Second, int WorkCode);

public class CZKEM
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    private readonly object _sendLock = new();
    private TcpClient? _tcp;
    private StreamWriter? _writer;
    private BlockingCollection<string> _replies = new();
    private readonly Queue<string[]> _buffer = new();
    private string[]? _info;
    private int _commKey;
    private int _lastError;

    public event _IZKEMEvents_OnAttTransactionExEventHandler? OnAttTransactionEx;

    /// <summary>Raised on the receive thread when the terminal drops a connection this object did not close.</summary>
    public event _IZKEMEvents_OnDisConnectedEventHandler? OnDisConnected;

    /// <summary>
    /// Returns a fixed string in this stub, whereas the SDK reports the version of its installed
    /// library.
    /// </summary>
    public bool GetSDKVersion(ref string strVersion)
    {
        strVersion = "stand-in 1.0";
        return true;
    }

    public bool SetCommPassword(int CommKey)
    {
        _commKey = CommKey;
        return true;
    }

    public bool Connect_Net(string IPAdd, int Portl)
    {
        Disconnect();
        var tcp = new TcpClient();
        try
        {
            if (!tcp.ConnectAsync(IPAdd, Portl).Wait(ReplyTimeout)) throw new SocketException((int)SocketError.TimedOut);
        }
        catch (Exception e) when (e is SocketException or AggregateException)
        {
            tcp.Dispose();
            return Fail(-201);
        }
        _tcp = tcp;
        var stream = tcp.GetStream();
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var replies = _replies = new BlockingCollection<string>();
        new Thread(() => Receive(tcp, new StreamReader(stream, Encoding.UTF8), replies)) { IsBackground = true, Name = "CZKEM receive" }.Start();
        if (Call("AUTH " + _commKey) is not null) return true;
        Disconnect();
        return Fail(-201);
    }

    public void Disconnect()
    {
        _tcp?.Dispose();
        _tcp = null;
        _writer = null;
        _info = null;
    }

    public bool GetLastError(ref int dwErrorCode)
    {
        dwErrorCode = _lastError;
        return true;
    }

    /// <summary>
    /// dwMachineNumber is ignored here and in every other call of this stub, whereas the SDK passes
    /// it to address the terminal.
    /// </summary>
    public bool RegEvent(int dwMachineNumber, int EventMask) => Call("REG " + EventMask) is not null;

    public bool ReadGeneralLogData(int dwMachineNumber) => Fetch("READ");

    public bool ReadTimeGLogData(int dwMachineNumber, string sTime, string eTime) => Fetch($"READ {sTime}|{eTime}");

    public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode,
        out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
    {
        (dwEnrollNumber, dwVerifyMode, dwInOutMode, dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) = ("", 0, 0, 0, 0, 0, 0, 0, 0);
        if (!_buffer.TryDequeue(out var row)) return Fail(0);
        var time = DateTime.ParseExact(row[1], TimeFormat, CultureInfo.InvariantCulture);
        (dwEnrollNumber, dwVerifyMode, dwInOutMode, dwWorkCode) = (row[0], int.Parse(row[2]), int.Parse(row[3]), int.Parse(row[4]));
        (dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) = (time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
        return true;
    }

    /// <summary>dwStatus 2 is the user count, 6 the attendance record count.</summary>
    public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
    {
        // Only items 2 and 6 are answered here; any other gives error -4, whereas the SDK answers
        // further status items.
        if (dwStatus is not (2 or 6)) return Fail(-4);
        if (Call("STATUS")?.Split(' ') is not [var users, var logs]) return false;
        dwValue = int.Parse(dwStatus == 2 ? users : logs);
        return true;
    }

    public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber) => Info(0, out dwSerialNumber);

    public bool GetDeviceMAC(int dwMachineNumber, ref string sMAC) => Info(1, out sMAC);

    public bool GetPlatform(int dwMachineNumber, ref string Platform) => Info(2, out Platform);

    public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion) => Info(3, out strVersion);

    public bool GetProductCode(int dwMachineNumber, out string lpszProductCode) => Info(4, out lpszProductCode);

    public bool GetDeviceIP(int dwMachineNumber, ref string IPAddr) => Info(5, out IPAddr);

    private bool Info(int field, out string value)
    {
        value = "";
        _info ??= Call("INFO")?.Split('|');
        if (_info is null || _info.Length <= field) return false;
        value = _info[field];
        return true;
    }

    /// <summary>Sends a READ and fills the SDK buffer that SSR_GetGeneralLogData drains.</summary>
    private bool Fetch(string command)
    {
        _buffer.Clear();
        if (Call(command) is not { } header) return false;
        if (!int.TryParse(header, out var count)) return Fail(-10);
        for (var i = 0; i < count; i++)
        {
            if (!_replies.TryTake(out var line, ReplyTimeout)) { _buffer.Clear(); return Fail(-2); }
            _buffer.Enqueue(line.Split('|'));
        }
        return count > 0 || Fail(0);
    }

    /// <summary>Sends one command; the text after "OK" on success, null (with the error set) otherwise.</summary>
    private string? Call(string command)
    {
        _lastError = 0;
        var writer = _writer;
        if (writer is null) { Fail(-2); return null; }
        try
        {
            lock (_sendLock) writer.WriteLine(command);
            if (!_replies.TryTake(out var reply, ReplyTimeout)) { Fail(-2); return null; }
            if (reply == "OK" || reply.StartsWith("OK ", StringComparison.Ordinal)) return reply.Length > 3 ? reply[3..] : "";
            var parts = reply.Split(' ');
            Fail(parts is ["ERR", var code, ..] && int.TryParse(code, out var c) ? c : -10);
            return null;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Fail(-2);
            return null;
        }
    }

    private void Receive(TcpClient tcp, StreamReader reader, BlockingCollection<string> replies)
    {
        try
        {
            while (reader.ReadLine() is { } line)
            {
                if (!line.StartsWith("EVENT ", StringComparison.Ordinal)) { replies.Add(line); continue; }
                var f = line[6..].Split('|');
                var t = DateTime.ParseExact(f[1], TimeFormat, CultureInfo.InvariantCulture);
                // IsInValid is always 0 in this stub, whereas the SDK passes the flag the terminal
                // reports.
                OnAttTransactionEx?.Invoke(f[0], 0, int.Parse(f[3]), int.Parse(f[2]), t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, int.Parse(f[4]));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or FormatException or IndexOutOfRangeException) { }
        replies.CompleteAdding();
        if (_tcp == tcp) OnDisConnected?.Invoke();
    }

    private bool Fail(int code)
    {
        _lastError = code;
        return false;
    }
}
