// Stand-in for Spotify's sign-in (/authorize, /api/token), Spotify's Web API
// (/v1/me/player/currently-playing) and the lyrics host (/api/get), which these machines
// can't reach. It plays the made-up tracks of library.json in a loop, draws their covers
// (/art/{id}.png) and serves their lyrics. Sign-in approves at once.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace WebStub;

public sealed class StubServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly JsonArray _tracks;
    readonly double _gap;
    readonly object _lock = new();
    readonly Dictionary<string, (string ClientId, string RedirectUri, string Challenge)> _codes = new();
    readonly HashSet<string> _accessTokens = new(), _refreshTokens = new();
    readonly List<string> _clientIds = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _base, _since;
    bool _paused;

    public string BaseUrl { get; }

    /// <summary>The client ids that /authorize was asked for, in order.</summary>
    public IReadOnlyList<string> ClientIds { get { lock (_lock) return _clientIds.ToList(); } }

    public StubServer(string prefix)
    {
        var library = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "library.json")))!;
        _tracks = library["tracks"]!.AsArray();
        _gap = library["gap_seconds"]!.GetValue<double>();
        BaseUrl = prefix.TrimEnd('/');
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>For tests: a server on a free loopback port.</summary>
    public static StubServer StartOnFreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new StubServer($"http://127.0.0.1:{port}/");
    }

    /// <summary>Seconds into the library's loop.</summary>
    double Playhead => _base + (_paused ? 0 : _clock.Elapsed.TotalSeconds - _since);

    /// <summary>For tests: holds or resumes playback.</summary>
    public void Pause(bool paused)
    {
        lock (_lock) { _base = Playhead; _since = _clock.Elapsed.TotalSeconds; _paused = paused; }
    }

    /// <summary>For tests: moves the playhead to this many seconds into the loop.</summary>
    public void Seek(double seconds)
    {
        lock (_lock) { _base = seconds; _since = _clock.Elapsed.TotalSeconds; }
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() =>
            {
                try { Handle(ctx); }
                catch { ctx.Response.StatusCode = 500; }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/authorize") Authorize(ctx);
        else if (req.HttpMethod == "POST" && path == "/api/token") Token(ctx);
        else if (req.HttpMethod == "GET" && path == "/v1/me/player/currently-playing") CurrentlyPlaying(ctx);
        else if (req.HttpMethod == "GET" && path.StartsWith("/art/") && path.EndsWith(".png")) Art(ctx, path[5..^4]);
        else if (req.HttpMethod == "GET" && path == "/api/get") Lyrics(ctx);
        else ctx.Response.StatusCode = 404;
    }

    void Authorize(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        // The stub never reads code_challenge_method; it checks the verifier only as S256, whereas
        // Spotify requires that parameter.
        string? clientId = q["client_id"], redirect = q["redirect_uri"], challenge = q["code_challenge"];
        if (clientId == null || redirect == null || challenge == null) { ctx.Response.StatusCode = 400; return; }
        var code = NewToken();
        lock (_lock) { _codes[code] = (clientId, redirect, challenge); _clientIds.Add(clientId); }
        ctx.Response.StatusCode = 302;
        // Any state parameter is dropped here, unlike Spotify, which returns it with the code.
        ctx.Response.RedirectLocation = redirect + "?code=" + code;
    }

    void Token(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream);
        var form = System.Web.HttpUtility.ParseQueryString(reader.ReadToEnd());
        bool ok;
        lock (_lock)
        {
            if (form["grant_type"] == "authorization_code")
            {
                var code = form["code"] ?? "";
                ok = _codes.Remove(code, out var grant)
                     && grant.ClientId == form["client_id"] && grant.RedirectUri == form["redirect_uri"]
                     && Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) == grant.Challenge;
            }
            else ok = form["grant_type"] == "refresh_token" && _refreshTokens.Contains(form["refresh_token"] ?? "");
        }
        if (!ok) { Json(ctx, 400, new JsonObject { ["error"] = "invalid_grant" }); return; }
        string access = NewToken(), refresh = NewToken();
        // Access tokens are never removed, so in this stub they keep working past the hour given
        // in expires_in, unlike Spotify's, which expire after that time.
        lock (_lock) { _accessTokens.Add(access); _refreshTokens.Add(refresh); }
        Json(ctx, 200, new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = refresh,
        });
    }

    void CurrentlyPlaying(HttpListenerContext ctx)
    {
        var auth = ctx.Request.Headers["Authorization"] ?? "";
        bool known;
        lock (_lock) known = auth.StartsWith("Bearer ") && _accessTokens.Contains(auth[7..]);
        if (!known) { Json(ctx, 401, new JsonObject { ["error"] = "invalid_token" }); return; }

        double at, loop = _tracks.Sum(t => t!["duration_ms"]!.GetValue<double>() / 1000 + _gap);
        bool playing;
        lock (_lock) { at = Playhead % loop; playing = !_paused; }
        foreach (var t in _tracks)
        {
            double dur = t!["duration_ms"]!.GetValue<double>() / 1000;
            if (at < dur)
            {
                var id = t["id"]!.GetValue<string>();
                Json(ctx, 200, new JsonObject
                {
                    ["is_playing"] = playing,
                    ["progress_ms"] = (long)(at * 1000),
                    ["item"] = new JsonObject
                    {
                        ["id"] = id, ["name"] = t["name"]!.GetValue<string>(), ["duration_ms"] = (long)(dur * 1000),
                        ["artists"] = new JsonArray(t["artists"]!.AsArray().Select(a => (JsonNode)new JsonObject { ["name"] = a!.GetValue<string>() }).ToArray()),
                        ["album"] = new JsonObject
                        {
                            ["images"] = new JsonArray(new JsonObject { ["url"] = $"{BaseUrl}/art/{id}.png" }),
                        },
                    },
                });
                return;
            }
            at -= dur;
            // The gap after a track: nothing is playing.
            if (at < _gap) break;
            at -= _gap;
        }
        ctx.Response.StatusCode = 204;
    }

    void Art(HttpListenerContext ctx, string id)
    {
        var track = _tracks.FirstOrDefault(t => t!["id"]!.GetValue<string>() == id);
        if (track == null) { ctx.Response.StatusCode = 404; return; }
        var c = track["colors"]!;
        SKColor Col(string edge) => SKColor.Parse(c[edge]!.GetValue<string>());
        const int n = 240, q = n / 4;
        using var bmp = new SKBitmap(n, n);
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(Col("center"));
            // A band a quarter deep along each edge, mitred at the corners like a picture frame.
            void Band(string edge, params SKPoint[] pts)
            {
                using var path = new SKPath();
                path.AddPoly(pts);
                using var paint = new SKPaint { Color = Col(edge) };
                canvas.DrawPath(path, paint);
            }
            Band("top", new(0, 0), new(n, 0), new(n - q, q), new(q, q));
            Band("right", new(n, 0), new(n, n), new(n - q, n - q), new(n - q, q));
            Band("bottom", new(0, n), new(n, n), new(n - q, n - q), new(q, n - q));
            Band("left", new(0, 0), new(0, n), new(q, n - q), new(q, q));
        }
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        ctx.Response.ContentType = "image/png";
        ctx.Response.OutputStream.Write(data.ToArray());
    }

    void Lyrics(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var track = _tracks.FirstOrDefault(t =>
            string.Equals(t!["name"]!.GetValue<string>(), q["track_name"], StringComparison.OrdinalIgnoreCase) &&
            string.Equals(string.Join(", ", t["artists"]!.AsArray().Select(a => a!.GetValue<string>())), q["artist_name"], StringComparison.OrdinalIgnoreCase));
        if (track == null) { Json(ctx, 404, new JsonObject { ["message"] = "Failed to find specified track" }); return; }
        Json(ctx, 200, new JsonObject
        {
            ["syncedLyrics"] = track["syncedLyrics"]?.DeepClone(),
            ["plainLyrics"] = track["plainLyrics"]?.DeepClone(),
        });
    }

    static void Json(HttpListenerContext ctx, int status, JsonObject body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
