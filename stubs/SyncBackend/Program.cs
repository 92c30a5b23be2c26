// STAND-IN for the attendance backend, which is not part of this project. A small ASP.NET Core
// service that takes the sync client's calls so that uploads and heartbeats can be seen working:
//   POST <any prefix>/api/v1/sync/punches   batch upload; answers accepted / already_exists / rejected
//   POST <any prefix>/api/v1/sync/heartbeat a device heartbeat
// It checks the bearer token given with --token, optionally accepts only the device ids listed with
// --devices (comma separated), keeps what it accepted in memory and prints every record and beat.
// Start: dotnet run --project stubs/SyncBackend -- --token <token> [--devices a,b] --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var token = app.Configuration["token"] ?? throw new ArgumentException("give the bearer token with --token");
var allowed = (app.Configuration["devices"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
var accepted = new HashSet<string>();

app.MapPost("/{**path}", async (HttpContext http, string? path) =>
{
    if (http.Request.Headers.Authorization.ToString() != "Bearer " + token) return Results.Unauthorized();
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(http.Request.Body); }
    catch (JsonException) { return Results.BadRequest(new { error = "body is not JSON" }); }
    var now = DateTimeOffset.Now.ToString("O");

    if ((path ?? "").EndsWith("api/v1/sync/heartbeat", StringComparison.Ordinal))
    {
        Console.WriteLine($"{now} HEARTBEAT {body?.ToJsonString()}");
        return Results.Ok(new { status = "ok", received_at = now });
    }
    if (!(path ?? "").EndsWith("api/v1/sync/punches", StringComparison.Ordinal)) return Results.NotFound();

    var reply = new JsonObject { ["batch_id"] = body?["batch_id"]?.GetValue<string>(), ["processed_at"] = now };
    JsonArray ok = [], exists = [], rejected = [];
    foreach (var record in body?["records"]?.AsArray() ?? [])
    {
        var device = record?["device_id"]?.GetValue<string>() ?? "";
        var code = record?["personnel_code"]?.GetValue<string>() ?? "";
        var time = record?["punch_time"]?.GetValue<string>() ?? "";
        var item = new JsonObject { ["device_id"] = device, ["personnel_code"] = code, ["punch_time"] = time };
        string verdict;
        lock (accepted)
        {
            if (allowed.Count > 0 && !allowed.Contains(device))
            {
                (verdict, item["reason"], item["retryable"]) = ("REJECTED device_not_authorized", "device_not_authorized", false);
                rejected.Add(item);
            }
            else if (accepted.Add($"{device}|{code}|{time}"))
            {
                (verdict, item["server_receipt_id"], item["processed_at"]) = ("ACCEPTED", $"r:{accepted.Count}", now);
                ok.Add(item);
            }
            else
            {
                verdict = "ALREADY_EXISTS";
                exists.Add(item);
            }
        }
        Console.WriteLine($"{now} {verdict} device={device} personnel={code} time={time} local_id={record?["local_id"]}");
    }
    (reply["accepted"], reply["already_exists"], reply["rejected"]) = (ok, exists, rejected);
    return Results.Text(reply.ToJsonString(), "application/json");
});

Console.WriteLine($"Backend stand-in: token required, devices {(allowed.Count > 0 ? string.Join(",", allowed) : "any")}");
app.Run();
