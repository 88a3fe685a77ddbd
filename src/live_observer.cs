/*
 * Drives a dedicated Chrome instance through its local DevTools endpoint to read snapshots of the
 * space.zerog.live page and to navigate it only to allow-listed routes. Each step can be logged to
 * a size-bounded JSON-lines file. NavigationPolicy decides which https URLs count as game pages,
 * and which paths and query strings are acceptable targets. ManagedChromeBrowser attaches to
 * Chrome or launches it, finds the game tab through /json/list, and sends one DevTools command per
 * short-lived WebSocket connection. Navigation first re-observes the page to confirm it still
 * matches the caller's snapshot, then polls until the new URL is confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZeroGTerminal;

/// <summary>Allow-list policy for supervised navigation.</summary>
public static class NavigationPolicy
{
    /// <summary>
    /// Matched against AbsolutePath only, so the query is checked separately. Letter case is
    /// ignored and a trailing slash is optional: /Planet-Map/12/ passes, while /planet-map/x and
    /// /missions/old fail.
    /// </summary>
    private static readonly Regex SafeRoute = new(
        @"^/(?:home|my-ships|missions(?:/active)?|planet-map(?:/\d+)?|office(?:/\d+)?|pilots?|info|help(?:/view/[a-z0-9_-]+)?)/?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Keys are compared ignoring case, and any key outside this set rejects the whole URL.
    /// </summary>
    private static readonly HashSet<string> AllowedQueryKeys = new(StringComparer.OrdinalIgnoreCase)
        { "pilot", "qx", "qy", "dummy", "tab", "page" };

    public static bool IsGamePage(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        u.Host.Equals("space.zerog.live", StringComparison.OrdinalIgnoreCase) &&
        u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);

    public static bool IsSafeNavigation(string? value)
    {
        // The URL is parsed again because IsGamePage does not hand back its Uri.
        if (!IsGamePage(value) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? u) ||
            !SafeRoute.IsMatch(u.AbsolutePath))
            return false;
        if (!string.IsNullOrEmpty(u.Query))
        {
            // Example: ?pilot=abc&tab=2 passes, while ?pilot=abc&x=1 fails on the key x. Empty
            // segments from && are skipped.
            foreach (string pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] item = pair.Split('=', 2);
                // Only the key is unescaped. The value is tested raw, so a percent-encoded value
                // such as a%20b fails the character check.
                string key = Uri.UnescapeDataString(item[0]);
                if (!AllowedQueryKeys.Contains(key)) return false;
                // A pair with no = passes on its key alone. Values are limited to 32 letters,
                // digits, underscores or hyphens.
                if (item.Length == 2 && (item[1].Length > 32 || !Regex.IsMatch(item[1], "^[a-zA-Z0-9_-]*$")))
                    return false;
            }
        }
        return true;
    }
}

/// <summary>Dedicated Chrome instance controlled through its local debugging endpoint.</summary>
internal sealed class ManagedChromeBrowser : IDisposable
{
    /// <summary>
    /// A short timeout makes probing a dead debugging port fail quickly during StartAsync polling.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly string _profile;
    /// <summary>
    /// Debugging port read from DevToolsActivePort. It stays 0 until an attach attempt parses one.
    /// </summary>
    private int _port;

    public ManagedChromeBrowser(string appProfileRoot)
    {
        // A separate user-data directory keeps this instance and its DevToolsActivePort file apart
        // from other Chrome profiles.
        _profile = Path.Combine(appProfileRoot, "Chrome");
        Directory.CreateDirectory(_profile);
    }

    public async Task StartAsync()
    {
        // If Chrome is already running on this profile and its endpoint answers, that instance is
        // reused instead of launching a second one.
        if (await TryAttachAsync()) return;
        var info = new System.Diagnostics.ProcessStartInfo(FindChrome())
        { UseShellExecute = false, CreateNoWindow = false };
        foreach (string arg in new[] {
            "--user-data-dir=" + _profile, "--remote-debugging-address=127.0.0.1",
            "--remote-debugging-port=0", "--no-first-run", "--no-default-browser-check",
            "--app=https://space.zerog.live/" })
            info.ArgumentList.Add(arg);
        using System.Diagnostics.Process launched = System.Diagnostics.Process.Start(info)
            ?? throw new InvalidOperationException("Managed Chrome failed to start.");
        // Up to 45 polls of 250 ms, about 11 seconds. An exited process stops the wait only after
        // the ninth poll, about 2.25 seconds in.
        for (int i = 0; i < 45; i++)
        {
            await Task.Delay(250);
            if (await TryAttachAsync()) return;
            if (launched.HasExited && i > 8) break;
        }
        throw new InvalidOperationException("Chrome control endpoint unavailable. Close only the dedicated Zero-G Chrome window and retry.");
    }

    /// <summary>Locate Chrome from absolute install roots. PATH is never consulted.</summary>
    private static string FindChrome()
    {
        // Roots are tried in this order and the first existing chrome.exe wins.
        // LocalApplicationData covers per-user installs.
        foreach (string root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            string candidate = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("Google Chrome must be installed for the supported login mode.");
    }

    private async Task<bool> TryAttachAsync()
    {
        if (!File.Exists(Path.Combine(_profile, "DevToolsActivePort"))) return false;
        string[] lines = await File.ReadAllLinesAsync(Path.Combine(_profile, "DevToolsActivePort"));
        // int.TryParse writes straight into _port, so a failed parse leaves it at 0. Ports below
        // 1024 are refused.
        if (lines.Length == 0 || !int.TryParse(lines[0], out _port) || _port < 1024) return false;
        try
        {
            // A successful /json/version reply shows the port is a live endpoint rather than a
            // stale file.
            using var response = await _http.GetAsync($"http://127.0.0.1:{_port}/json/version");
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    /// <summary>
    /// Page URL plus its per-target WebSocket debugger address.
    /// </summary>
    private sealed record ChromeTab(string Url, string WebSocketUrl);

    private async Task<ChromeTab?> GetGameTabAsync()
    {
        // Attaches lazily if no port has been read yet.
        if (_port == 0 && !await TryAttachAsync())
            throw new InvalidOperationException("Managed Chrome is not connected.");
        using var response = await _http.GetAsync($"http://127.0.0.1:{_port}/json/list");
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        foreach (JsonElement element in document.RootElement.EnumerateArray())
        {
            // Only page targets whose URL passes the game-page check and that expose a debugger
            // socket qualify. The first match is returned.
            if (!element.TryGetProperty("type", out JsonElement type) || type.GetString() != "page" ||
                !element.TryGetProperty("url", out JsonElement url) ||
                !BrowserObserver.IsGamePage(url.GetString()) ||
                !element.TryGetProperty("webSocketDebuggerUrl", out JsonElement ws))
                continue;
            string endpoint = ws.GetString() ?? "";
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || uri.Scheme != "ws" ||
                uri.Host != "127.0.0.1" || uri.Port != _port)
                continue;
            return new ChromeTab(url.GetString()!, endpoint);
        }
        return null;
    }

    public async Task<BrowserSnapshot> ObserveAsync()
    {
        ChromeTab? tab = await GetGameTabAsync();
        // With no game tab, a sign-in placeholder snapshot is returned instead of an exception.
        if (tab is null)
            return new BrowserSnapshot("https://space.zerog.live/", "Sign in using managed Chrome",
                Array.Empty<BrowserLink>(), DateTimeOffset.UtcNow, false);
        // returnByValue makes the script's result come back as plain JSON under result.value.
        using var result = await CallAsync(tab, "Runtime.evaluate", new { expression = BrowserObserver.SnapshotScript, returnByValue = true, awaitPromise = false });
        if (result.RootElement.TryGetProperty("exceptionDetails", out _))
            throw new InvalidOperationException("Chrome page inspection rejected.");
        if (!result.RootElement.TryGetProperty("result", out JsonElement outer) ||
            !outer.TryGetProperty("value", out JsonElement value))
            throw new InvalidOperationException("Chrome returned no page snapshot.");
        return BrowserObserver.FromValue(value);
    }

    /// <summary>Native semantic navigation. Every action observes the current page first
    /// and refuses change or disallowed targets outside the supervised UI policy.</summary>
    public async Task<BrowserSnapshot> NavigateVerifiedAsync(BrowserSnapshot expected, BrowserLink selected)
    {
        if (!BrowserObserver.IsSafeNavigation(selected.Href))
            throw new InvalidOperationException("Target outside supervised navigation policy.");
        BrowserSnapshot current = await ObserveAsync();
        // The selected link must still exist with the same href and selector on the same URL.
        // Otherwise a page that moved on since the caller's snapshot would be acted upon.
        if (current.Url != expected.Url || !current.Links.Any(x => x.Href == selected.Href && x.Selector == selected.Selector))
            throw new InvalidOperationException("Browser changed since inspection.");
        // The tab is listed again because its debugger address comes only from a fresh listing.
        ChromeTab tab = await GetGameTabAsync() ?? throw new InvalidOperationException("Zero-G tab not present.");
        using JsonDocument result = await CallAsync(tab, "Page.navigate", new { url = selected.Href });
        // Page.navigate reports load failures through errorText in its result rather than as a
        // protocol error.
        if (result.RootElement.TryGetProperty("errorText", out JsonElement err))
            throw new InvalidOperationException(err.GetString());
        // Success means a later snapshot on a game page whose URL equals the sanitised target.
        // Eight polls of 350 ms give about 2.8 seconds plus observation time.
        string wanted = BrowserObserver.SanitiseUrl(selected.Href);
        for (int i = 0; i < 8; i++)
        {
            await Task.Delay(350);
            BrowserSnapshot check = await ObserveAsync();
            if (check.IsGamePage && check.Url == wanted) return check;
        }
        throw new TimeoutException("Managed Chrome navigation could not be verified.");
    }

    private static async Task<JsonDocument> CallAsync(ChromeTab tab, string method, object parameters)
    {
        // Each call opens its own socket, so the fixed request id of 1 is enough to pick out the
        // reply.
        using var socket = new ClientWebSocket();
        // One 9-second budget covers connecting, sending and every receive.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        await socket.ConnectAsync(new Uri(tab.WebSocketUrl), timeout.Token);
        byte[] request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { id = 1, method, @params = parameters }));
        await socket.SendAsync(request, WebSocketMessageType.Text, true, timeout.Token);
        byte[] buffer = new byte[32 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult received = await socket.ReceiveAsync(buffer, timeout.Token);
            if (received.MessageType == WebSocketMessageType.Close)
                throw new IOException("Chrome debugger disconnected.");
            message.Write(buffer, 0, received.Count);
            // Frames accumulate until EndOfMessage, and the 2,000,000-byte cap applies to the
            // whole reply.
            if (message.Length > 2_000_000) throw new InvalidOperationException("Chrome debugger response too large.");
            if (!received.EndOfMessage) continue;
            using JsonDocument response = JsonDocument.Parse(message.ToArray());
            // Messages without id 1, such as event notifications, are discarded and the buffer is
            // reset.
            if (!response.RootElement.TryGetProperty("id", out JsonElement id) || id.GetInt32() != 1)
            {
                message.SetLength(0);
                continue;
            }
            if (response.RootElement.TryGetProperty("error", out _))
                throw new InvalidOperationException("Chrome rejected the debugger command.");
            // Only the result member is re-parsed into a new document, which the caller must
            // dispose. A missing result yields an empty object.
            return JsonDocument.Parse(response.RootElement.TryGetProperty("result", out JsonElement r) ? r.GetRawText() : "{}");
        }
    }

    /// <summary>
    /// Only the HTTP client is released. The launched Chrome keeps running.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>Durable bounded observation journal.</summary>
internal sealed class ObservationJournal
{
    private readonly string _file;
    public ObservationJournal(string profileDirectory)
    {
        string logs = Path.Combine(profileDirectory, "logs");
        Directory.CreateDirectory(logs);
        // Entries go to logs/observation.jsonl under the given profile directory, one JSON object
        // per line.
        _file = Path.Combine(logs, "observation.jsonl");
    }

    public void Record(string phase, string status, string? page = null, int? links = null)
    {
        // Phase names must match exactly, case included. An unknown phase throws before the try,
        // unlike I/O failures.
        if (!new[] { "OBSERVE", "PLAN", "ACT", "VERIFY", "RECORD", "RECOVER" }.Contains(phase))
            throw new ArgumentException("Unknown observation phase.", nameof(phase));
        try
        {
            // Past 1,000,000 bytes the file becomes observation.previous.jsonl, replacing any
            // earlier one, so at most two generations exist.
            if (File.Exists(_file) && new FileInfo(_file).Length > 1_000_000)
            {
                string rotated = Path.ChangeExtension(_file, ".previous.jsonl");
                File.Move(_file, rotated, overwrite: true);
            }
            // Status is cut to 100 characters, and the page URL is sanitised before it is written.
            var entry = new
            {
                t = DateTimeOffset.UtcNow,
                phase,
                status = status.Length <= 100 ? status : status[..100],
                page = BrowserObserver.SanitiseUrl(page),
                links
            };
            // I/O and access failures are swallowed below, so a logging problem does not stop the
            // action being recorded.
            File.AppendAllText(_file, JsonSerializer.Serialize(entry) + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
