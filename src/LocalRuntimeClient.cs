/*
 * A JSON-over-HTTP client for a runtime service whose base URL comes from configuration. It has
 * one POST endpoint for turns, one for observations and one for clearing a session. Request and
 * response classes use snake_case members that Newtonsoft maps directly to JSON keys. Every call
 * shares one HttpClient and adds a bearer token when one is configured.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EchoMimics;

/// <summary>
/// Newtonsoft serializes these public fields under their exact names, and unset fields are sent as
/// null.
/// </summary>
internal sealed class RuntimeRequest
{
    public string session_id;
    public string speaker_id;
    public string speaker_name;
    public string mimic_id;
    public string copied_player_id;
    public string copied_player_name;
    public string scene;
    public string language;
    public string audio_wav;
}

/// <summary>
/// String members default to empty, so properties missing from the reply read as "" rather than
/// null.
/// </summary>
internal sealed class RuntimeResponse
{
    public string heard { get; set; } = "";
    public string reply { get; set; } = "";
    public string audio_wav { get; set; } = "";
    public string error { get; set; } = "";
    public int sample_rate { get; set; }
}

internal static class LocalRuntimeClient
{
    /// <summary>
    /// A single static client is reused for all calls. A request that is still pending after 75 s
    /// fails from SendAsync.
    /// </summary>
    private static readonly HttpClient Client =
        new HttpClient { Timeout = TimeSpan.FromSeconds(75) };

    /// <summary>
    /// ConfigureAwait(false) means the rest of PostAsync is not tied to Unity's synchronization
    /// context.
    /// </summary>
    internal static async Task<RuntimeResponse> TurnAsync(RuntimeRequest request) =>
        await PostAsync("/v1/turn", request).ConfigureAwait(false);

    internal static async Task<RuntimeResponse> ObserveAsync(RuntimeRequest request) =>
        await PostAsync("/v1/observe", request).ConfigureAwait(false);

    internal static async Task ClearSessionAsync(string sessionId)
    {
        // Trimming the trailing slash stops a configured base such as ".../" from producing a
        // double slash before the path.
        string url = Plugin.RuntimeUrl.Value.TrimEnd('/') + "/v1/session/clear";
        using (var message = new HttpRequestMessage(HttpMethod.Post, url))
        {
            string token = Plugin.RuntimeToken.Value?.Trim();
            if (!string.IsNullOrEmpty(token))
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            message.Content = new StringContent(JsonConvert.SerializeObject(new { session_id = sessionId }),
                Encoding.UTF8, "application/json");
            // Unlike PostAsync, a failure here raises the HttpClient status exception, and the
            // response body is ignored.
            using (var response = await Client.SendAsync(message).ConfigureAwait(false))
                response.EnsureSuccessStatusCode();
        }
    }

    private static async Task<RuntimeResponse> PostAsync(string path, RuntimeRequest request)
    {
        string url = Plugin.RuntimeUrl.Value.TrimEnd('/') + path;
        using (var message = new HttpRequestMessage(HttpMethod.Post, url))
        {
            string token = Plugin.RuntimeToken.Value?.Trim();
            if (!string.IsNullOrEmpty(token))
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            message.Content = new StringContent(JsonConvert.SerializeObject(request),
                Encoding.UTF8, "application/json");
            using (var response = await Client.SendAsync(message).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                RuntimeResponse parsed;
                // A body that deserializes to null, such as an empty one, becomes an empty
                // response. A JSON error on a success status is not caught and propagates.
                try { parsed = JsonConvert.DeserializeObject<RuntimeResponse>(body) ?? new RuntimeResponse(); }
                catch (JsonException) when (!response.IsSuccessStatusCode) { parsed = new RuntimeResponse(); }
                // The body is parsed before the status check so the service's own error text
                // becomes the exception message, falling back to the numeric status when there is
                // none or the body isn't JSON.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(string.IsNullOrEmpty(parsed.error)
                        ? $"runtime HTTP {(int)response.StatusCode}"
                        : parsed.error);
                // A success status returns the parsed body even when its error field is filled in,
                // so callers must check it.
                return parsed;
            }
        }
    }
}
