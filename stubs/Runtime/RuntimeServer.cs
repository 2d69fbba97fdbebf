// Stand-in for the local EchoMimics runtime, which recognises speech, writes replies and clones
// voices. This one keeps each speaker's latest phrase as that speaker's voice in the session and
// answers a turn in the copied player's voice; it can't transcribe, so what it heard is the length.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EchoMimics.Runtime;

public sealed class RuntimeServer : IDisposable
{
    /// <summary>
    /// Every request body, in the order it came.
    /// </summary>
    public readonly ConcurrentQueue<(string Path, JObject Body)> Requests = new();
    private readonly Dictionary<string, Dictionary<string, byte[]>> _voices = new();
    private readonly HttpListener _listener = new();
    private readonly string _token;

    public RuntimeServer(string url, string token)
    {
        _token = token;
        _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            (int Status, JObject Body) reply;
            try { reply = Answer(context.Request); }
            catch (Exception e) { reply = (400, Error(e.Message)); }
            var bytes = Encoding.UTF8.GetBytes(reply.Body.ToString());
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JObject) Answer(HttpListenerRequest request)
    {
        string header = request.Headers["Authorization"];
        if (_token != null && header == null) return (401, Error("no bearer token was sent"));
        if (_token != null && header != "Bearer " + _token) return (401, Error("the bearer token is wrong"));
        string path = request.Url.AbsolutePath;
        var body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
        string session = (string)body["session_id"] ?? "", speaker = (string)body["speaker_id"];
        var wav = Convert.FromBase64String((string)body["audio_wav"] ?? "");
        Console.WriteLine($"[Runtime] {path} session {session} speaker {speaker ?? "-"} {wav.Length} bytes");
        Requests.Enqueue((path, body));
        if (path == "/v1/session/clear")
        {
            _voices.Remove(session);
            return (200, new JObject());
        }
        if (path != "/v1/observe" && path != "/v1/turn") return (404, Error("unknown path " + path));
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || BitConverter.ToInt16(wav, 34) != 16)
            return (400, Error("audio_wav is not a 16-bit WAV"));

        int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24);
        if (!_voices.TryGetValue(session, out var voices)) _voices[session] = voices = new();
        voices[speaker ?? ""] = wav;
        var answer = new JObject { ["heard"] = $"{(wav.Length - 44) / (2.0 * channels * rate):0.0} s of speech" };
        if (path == "/v1/observe") return (200, answer);

        // The copied player's latest voice, else the speaker's own.
        var voice = voices.GetValueOrDefault((string)body["copied_player_id"] ?? "", wav);
        answer["reply"] = $"{body["copied_player_name"]} answers {body["speaker_name"]}.";
        answer["audio_wav"] = Convert.ToBase64String(voice);
        answer["sample_rate"] = BitConverter.ToInt32(voice, 24);
        return (200, answer);
    }

    private static JObject Error(string text) => new() { ["error"] = text };
}
