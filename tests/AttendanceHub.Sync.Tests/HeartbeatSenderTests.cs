/*
 * Checks HeartbeatReporter against a handler that records the request and its body and answers
 * with a fixed status. Build makes the beat, BuildBeatUri adds the heartbeat route under the base
 * address while keeping its path, and SendAsync posts the beat with a bearer token and returns
 * whether the backend accepted it.
 */
using System.Net;
using System.Text.Json;
using AttendanceHub.Sync.Host;
using Xunit;

namespace AttendanceHub.Sync.Tests;

public class HeartbeatSenderTests
{
    private sealed class Backend(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            (Request, Body) = (request, await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(status);
        }
    }

    [Fact]
    public async Task A_Beat_Is_Posted_With_The_Token_To_The_Heartbeat_Route_And_A_Refusal_Reported()
    {
        // Only two outputs are checked: with both flags false the beat's status serializes as
        // "offline", and the 3 becomes reconnect_count.
        var beat = HeartbeatReporter.Build("10.0.0.7", 4370, false, false, null, null, null, null, null, null, 0, 3, 9);
        var backend = new Backend(HttpStatusCode.OK);
        var reporter = new HeartbeatReporter(new HttpClient(backend),
            HeartbeatReporter.BuildBeatUri(new Uri("http://backend.test/app")), "secret");

        Assert.True(await reporter.SendAsync(beat, CancellationToken.None));
        Assert.Equal(HttpMethod.Post, backend.Request!.Method);
        // The base path "/app" is kept, and the route goes after it.
        Assert.Equal("http://backend.test/app/api/v1/sync/heartbeat", backend.Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer secret", backend.Request.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(backend.Body!);
        Assert.Equal("offline", json.RootElement.GetProperty("status").GetString());
        Assert.Equal(3, json.RootElement.GetProperty("reconnect_count").GetInt32());

        var refusing = new HeartbeatReporter(new HttpClient(new Backend(HttpStatusCode.Unauthorized)),
            HeartbeatReporter.BuildBeatUri(new Uri("http://backend.test")), "stale");
        // A 401 makes SendAsync return false rather than throw.
        Assert.False(await refusing.SendAsync(beat, CancellationToken.None));
    }
}
