/*
 * Tests TelemetryUploader against an HttpListener on a free loopback port. The test starts
 * SendAsync and then serves that single request by hand, so it decides the reply the uploader
 * gets. One test checks the method, path, key header and JSON body; the other checks that both a
 * 401 and a port with no listener give false.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FlightSim.Telemetry.Client;
using Xunit;

namespace FlightSim.Telemetry.Client.Tests;

public class TelemetryUploaderTests
{
    private static readonly TelemetrySample Sample = new("Cessna 172", "N172SP", 47.4502, -122.3088, 4500.5, 271.25, 110.75, -350);

    private static string FreeAddress()
    {
        // Port 0 lets the operating system pick a free port, and the socket is stopped so that
        // HttpListener can bind it.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private static HttpListener Listen(string address)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task PostsTheSampleWithTheKey()
    {
        var address = FreeAddress();
        using var listener = Listen(address);
        using var uploader = new TelemetryUploader(address);

        // The send is not awaited yet, because it cannot finish until the listener below has taken
        // and answered the request.
        var sending = uploader.SendAsync(Sample, "key-123");
        var context = await listener.GetContextAsync();
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        // Closing with the default status of 200 is what lets the pending send finish with true.
        context.Response.Close();

        Assert.True(await sending);
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/api/telemetry", context.Request.Url!.AbsolutePath);
        Assert.Equal("key-123", context.Request.Headers["X-Telemetry-Key"]);
        // The body is read with web defaults, so the uploader must send camel-cased JSON that maps
        // back to an equal sample.
        Assert.Equal(Sample, JsonSerializer.Deserialize<TelemetrySample>(body, JsonSerializerOptions.Web));
    }

    [Fact]
    public async Task RefusedOrUnreachableUploadsReturnFalse()
    {
        var address = FreeAddress();
        using var uploader = new TelemetryUploader(address);
        using (var listener = Listen(address))
        {
            var sending = uploader.SendAsync(Sample, "unknown");
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 401;
            context.Response.Close();
            Assert.False(await sending);
        }

        // The listener is disposed by now, so nothing answers on the port, and the uploader must
        // report false rather than throw.
        Assert.False(await uploader.SendAsync(Sample, "key-123"));
    }
}
