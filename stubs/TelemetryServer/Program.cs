// Stand-in for the telemetry server, which these machines lack. It is not the real server: it
// accepts POST /api/telemetry with one of the keys it was started with and prints each sample.
// dotnet run --project stubs/TelemetryServer -- http://127.0.0.1:5080/ KEY [KEY...]
using System.Net;

var keys = args[1..].ToHashSet();
using var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine($"Telemetry server stand-in listening on {args[0]}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/telemetry")
    {
        context.Response.StatusCode = 404;
    }
    else if (request.Headers["X-Telemetry-Key"] is not { } key || !keys.Contains(key))
    {
        context.Response.StatusCode = 401;
    }
    else
    {
        using var body = new StreamReader(request.InputStream);
        Console.WriteLine($"{key} {body.ReadToEnd()}");
    }
    context.Response.Close();
}
