using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LyrAh;

public sealed record TrackSnapshot(string TrackId, string Title, string Artist,
                                   double DurationSec, double ProgressSec, bool Playing,
                                   string ArtUrl);

public sealed class Spotify
{
    // Built-in app: PKCE has no client secret, so shipping the Client ID is fine.
    public const string EmbeddedClientId = "YOUR_SPOTIFY_CLIENT_ID";

    // The authorize URL must carry this same loopback URI.
    const string RedirectUri = "http://127.0.0.1:8765/callback";
    const string Scopes = "user-read-currently-playing user-read-playback-state";

    readonly Config _cfg;
    string? _accessToken;

    // A pasted Client ID wins over the built-in one - that's the "bring your own
    // app" escape hatch when the shared app is full or out of scope.
    public static string EffectiveClientId(Config cfg) =>
        string.IsNullOrWhiteSpace(cfg.ClientId) ? EmbeddedClientId : cfg.ClientId;
    /// <summary>
    /// Starts at MinValue so the first EnsureTokenAsync always goes to the refresh path.
    /// </summary>
    DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    // One persistent client, not a `using` per poll. A single client keeps a
    // single warm connection.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    // Why the last poll/auth failed, for the panel to show instead of silence.
    public static string LastError { get; private set; } = "";

    public Spotify(Config cfg) => _cfg = cfg;

    // Interactive PKCE login: spin a loopback listener, open the browser, wait
    // for the redirect, exchange the code.
    public async Task<bool> AuthorizeAsync(CancellationToken ct = default)
    {
        var clientId = EffectiveClientId(_cfg);
        if (string.IsNullOrWhiteSpace(clientId)) return false;

        // 48 random bytes encode to 64 Base64Url characters, inside the 43 to 128 allowed for a
        // PKCE verifier.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        // The challenge is the unpadded Base64Url SHA-256 of the verifier's ASCII bytes; the token
        // call must send the same verifier.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        using var listener = new HttpListener();
        // The listener must bind the same host and port as RedirectUri, or the browser redirect
        // finds nothing listening.
        listener.Prefixes.Add("http://127.0.0.1:8765/");
        listener.Start();

        var url = Host("https://accounts.spotify.com") + "/authorize?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(clientId)
                + "&scope=" + Uri.EscapeDataString(Scopes)
                + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
                + "&code_challenge_method=S256&code_challenge=" + challenge;
        if (!OpenBrowser(url)) { LastError = "No browser could be opened"; return false; }

        string? code = null;
        var deadline = DateTimeOffset.Now.AddMinutes(5);
        Task<HttpListenerContext>? getCtx = null;
        while (DateTimeOffset.Now < deadline && !ct.IsCancellationRequested)
        {
            // A pending GetContextAsync is kept across iterations; starting a new one every second
            // would leave older waits consuming requests.
            getCtx ??= listener.GetContextAsync();
            // Waking each second lets the deadline and the cancellation token be checked while no
            // request arrives.
            if (await Task.WhenAny(getCtx, Task.Delay(1000, ct)) != getCtx) continue;
            var ctx = await getCtx;
            getCtx = null;
            // A user who declines comes back with an error and no code.
            var error = ctx.Request.QueryString["error"];
            var html = Encoding.UTF8.GetBytes(
                "<html><body style='font-family:sans-serif;background:#111;color:#eee'>" +
                (error == null ? "<h2>LyrAh is connected to Spotify.</h2>" : "<h2>LyrAh was not connected to Spotify.</h2>") +
                "<p>You can close this tab.</p></body></html>");
            ctx.Response.ContentType = "text/html";
            await ctx.Response.OutputStream.WriteAsync(html, ct);
            ctx.Response.Close();
            // Every request without an error gets the success page, even ones without a code; the
            // loop only ends once a code or an error arrives.
            code = ctx.Request.QueryString["code"];
            if (error != null) { LastError = "Spotify access was denied (" + error + ")"; break; }
            // Only stop once Spotify actually hands back a code. Other requests (a
            // favicon fetch, a prefetch) must not end the loop mid-login.
            if (code != null) break;
        }
        // Stopping the listener frees the port for the next login attempt.
        listener.Stop();
        if (code == null) return false;

        var payload = await TokenRequest(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = RedirectUri,
            ["client_id"] = clientId,
            ["code_verifier"] = verifier,
        });
        return payload != null && ApplyTokens(payload);
    }

    bool ApplyTokens(JsonObject payload)
    {
        var access = payload["access_token"]?.GetValue<string>();
        if (access is null) return false;
        _accessToken = access;
        // The lifetime falls back to one hour when absent; 30 seconds are trimmed so a token is
        // refreshed before it lapses mid-request. Example: 3600 gives an expiry 3570 seconds from
        // now.
        var expiresIn = payload["expires_in"]?.GetValue<int>() ?? 3600;
        _expiresAt = DateTimeOffset.Now.AddSeconds(expiresIn - 30);
        var refresh = payload["refresh_token"]?.GetValue<string>();
        // The refresh response may omit refresh_token; the stored one is kept in that case.
        if (refresh is not null) { _cfg.RefreshToken = refresh; _cfg.Save(); }
        return true;
    }

    // One token-endpoint call. Returns null on any failure - and records why
    // in LastError.
    static async Task<JsonObject?> TokenRequest(Dictionary<string, string> form)
    {
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var resp = await Http.PostAsync(Host("https://accounts.spotify.com") + "/api/token", content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Any non-success status from the token endpoint is reported this way, including
                // bad codes or mismatched redirect URIs.
                LastError = $"Spotify login expired ({(int)resp.StatusCode})";
                return null;
            }
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (Exception e)
        {
            LastError = $"No connection to Spotify ({e.GetType().Name})";
            return null;
        }
    }

    public async Task<bool> EnsureTokenAsync()
    {
        // A cached, unexpired token skips the network entirely.
        if (_accessToken is not null && DateTimeOffset.Now < _expiresAt) return true;
        if (string.IsNullOrWhiteSpace(_cfg.RefreshToken) || string.IsNullOrWhiteSpace(EffectiveClientId(_cfg)))
        {
            LastError = "Not connected to Spotify";
            return false;
        }
        var json = await TokenRequest(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _cfg.RefreshToken,
            ["client_id"] = EffectiveClientId(_cfg),
        });
        return json != null && ApplyTokens(json);
    }

    // Returns the current track, or null if nothing is playing / not authed.
    public async Task<TrackSnapshot?> PollAsync()
    {
        if (!await EnsureTokenAsync()) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                Host("https://api.spotify.com") + "/v1/me/player/currently-playing");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var resp = await Http.SendAsync(req);
            // 204 means nothing is playing, which is not an error, so LastError is cleared.
            if (resp.StatusCode == HttpStatusCode.NoContent) { LastError = ""; return null; }
            if (!resp.IsSuccessStatusCode)
            {
                LastError = $"Spotify playback check failed ({(int)resp.StatusCode})";
                return null;
            }
            LastError = "";
            if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonObject j) return null;
            if (j["item"] is not JsonObject item) return null;  // ad break / podcast edge
            var artists = item["artists"] as JsonArray;
            // Artist names are joined with commas; an entry without a name contributes an empty
            // string.
            var artist = artists is null ? ""
                : string.Join(", ", artists.OfType<JsonObject>()
                                           .Select(a => a["name"]?.GetValue<string>() ?? ""));
            var images = (item["album"] as JsonObject)?["images"] as JsonArray;
            // Only the first album image is used; no images yields a null cover URL.
            var art = images is { Count: > 0 } && images[0] is JsonObject im
                      ? im["url"]?.GetValue<string>() : null;
            return new TrackSnapshot(
                TrackId: item["id"]?.GetValue<string>(),
                Title: item["name"]?.GetValue<string>() ?? "",
                Artist: artist,
                DurationSec: (item["duration_ms"]?.GetValue<double>() ?? 0) / 1000.0,
                ProgressSec: (j["progress_ms"]?.GetValue<double>() ?? 0) / 1000.0,
                Playing: j["is_playing"]?.GetValue<bool>() ?? false,
                ArtUrl: art);
        }
        catch (Exception e)
        {
            LastError = $"No connection to Spotify ({e.GetType().Name})";
            return null;
        }
    }

    /// <summary>
    /// The base URL for a host: the LYRAH_SERVER setting where set (read on every call, so it
    /// can point the program at stand-ins), else the real host.
    /// </summary>
    internal static string Host(string real) =>
        Environment.GetEnvironmentVariable("LYRAH_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : real;

    /// <summary>
    /// Base64Url as PKCE needs it: padding dropped, '+' and '/' replaced by '-' and '_'.
    /// </summary>
    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static bool OpenBrowser(string url)
    {
        // UseShellExecute hands http(s) URLs to the OS default handler. A handler
        // failure is non-fatal: it returns false for the login to end and say so.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); return true; }
        catch { return false; }
    }
}

internal static class AppIcon
{
    public static void Apply(Avalonia.Controls.Window window)
    {
        try
        {
            var asm = typeof(AppIcon).Assembly;
            // Tries the namespaced resource name first, then the bare file name; a missing or
            // unreadable icon leaves the default.
            using var s = asm.GetManifestResourceStream("LyrAh.lyrah.ico")
                          ?? asm.GetManifestResourceStream("lyrah.ico");
            if (s != null)
                window.Icon = new Avalonia.Controls.WindowIcon(s);
        }
        catch { }
    }
}
