/*
 * Posts a problem report to the account backend and returns a ticket id on success; otherwise it
 * returns an empty ticket with an error text.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Serilog;

namespace WowLauncher.Services;

/// <summary>POST {AccountApiBaseUrl}/reports with the payload as JSON; the backend answers the ticket id.</summary>
public sealed class HttpProblemReportSender : IProblemReportSender
{
    /// <summary>
    /// Both fields are nullable because a reply may carry only one of them.
    /// </summary>
    private sealed record Answer(string? TicketId, string? Error);

    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;

    public HttpProblemReportSender(HttpClient http, Func<string> baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    public async Task<ProblemReportResult> SendAsync(ProblemReportPayload payload, CancellationToken ct = default)
    {
        try
        {
            // Sent as one piece with its length, not chunked.
            using var content = new StringContent(JsonSerializer.Serialize(payload, JsonSerializerOptions.Web), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_baseUrl().TrimEnd('/') + "/reports", content, ct);
            // The body is read before the status is checked, so an error reply's own Error text is
            // returned instead of the bare status code.
            var answer = await response.Content.ReadFromJsonAsync<Answer>(JsonSerializerOptions.Web, ct);
            return response.IsSuccessStatusCode && answer?.TicketId is { Length: > 0 } ticket
                ? new(ticket, "")
                : new("", answer?.Error ?? $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or NotSupportedException)
        {
            // Network, timeout, body-parsing and content-type failures all end as a result here,
            // not as an exception.
            Log.Warning(ex, "The problem report was not sent");
            return new("", ex.Message);
        }
    }
}
