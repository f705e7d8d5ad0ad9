/*
 * Posts one telemetry sample as JSON to the server and reduces the outcome to a bool. The result
 * is true only for a success status code, while network errors, cancellation and other exceptions
 * give false. One HttpClient is reused for every call and is disposed with the uploader.
 */
using System.Net.Http.Json;

namespace FlightSim.Telemetry.Client;

public class TelemetryUploader : IDisposable
{
    private readonly HttpClient _http;

    public TelemetryUploader(string apiBaseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(apiBaseUrl) };
    }

    public async Task<bool> SendAsync(TelemetrySample sample, string telemetryKey, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/telemetry")
        {
            Content = JsonContent.Create(sample)
        };
        // The key is set per request because the saved key can change between calls.
        request.Headers.Add("X-Telemetry-Key", telemetryKey);

        try
        {
            var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
