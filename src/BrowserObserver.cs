/*
 * Reads a summary of the current page in a WebView2 control and navigates only to links it has
 * just checked again. ObserveAsync runs SnapshotScript through the DevTools Runtime.evaluate
 * method, and FromValue turns the result into a BrowserSnapshot, filtering links through
 * NavigationPolicy. NavigateVerifiedAsync observes the page again, issues Page.navigate, then
 * polls until the page reports the target.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace ZeroGTerminal;

public sealed record BrowserLink(string Selector, string Text, string Href)
{
    /// <summary>
    /// Shows the label beside the link with its query and fragment dropped and the site origin
    /// stripped.
    /// </summary>
    public string Display => Text + "   /   " + BrowserObserver.SanitiseUrl(Href).Replace("https://space.zerog.live", "");
}

public sealed record BrowserSnapshot(string Url, string Title, IReadOnlyList<BrowserLink> Links,
    DateTimeOffset CapturedAt, bool IsGamePage);

public sealed class BrowserObserver
{
    private readonly CoreWebView2 _web;

    /// <summary>
    /// Collects at most 60 visible, labelled, same-origin https anchors. Each anchor gets a
    /// selector from its id or from up to seven nth-of-type steps. Labels are cut to 90 characters
    /// and the title to 180.
    /// </summary>
    internal const string SnapshotScript = """
(() => {
  const links = [];
  function selector(el) {
    if(el.id) return '#' + CSS.escape(el.id);
    const parts = [];
    for (let n=el; n && n.nodeType === 1 && parts.length < 7; n=n.parentElement) {
      if(n.id) { parts.unshift('#' + CSS.escape(n.id)); break; }
      let pos=1;
      for(let p=n.previousElementSibling; p; p=p.previousElementSibling)
        if(p.localName===n.localName) pos++;
      parts.unshift(n.localName + ':nth-of-type(' + pos + ')');
    }
    return parts.join(' > ');
  }
  for(const el of document.querySelectorAll('a[href]')) {
    if(links.length>=60) break;
    let url;
    try { url=new URL(el.getAttribute('href'), document.baseURI); } catch { continue; }
    if(url.origin!==location.origin || url.protocol!=='https:') continue;
    const r=el.getBoundingClientRect();
    if(r.width<=0 || r.height<=0) continue;
    const label=(el.innerText||el.getAttribute('aria-label')||el.title||'').trim().slice(0,90);
    if(!label) continue;
    links.push({selector:selector(el), text:label, href:url.href});
  }
  return {url:location.origin+location.pathname, title:document.title.slice(0,180),
          ready:document.readyState, links};
})()
""";

    public BrowserObserver(CoreWebView2 browser) => _web = browser;

    public static string SanitiseUrl(string? address)
    {
        // Keeps scheme, host and path, so a link ending in ?q=1#top loses both parts; null or
        // unparsable input becomes about:blank.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var u)) return "about:blank";
        return u.GetLeftPart(UriPartial.Path);
    }

    public static bool IsGamePage(string? address) => NavigationPolicy.IsGamePage(address);
    public static bool IsSafeNavigation(string? address) => NavigationPolicy.IsSafeNavigation(address);

    public async Task<BrowserSnapshot> ObserveAsync()
    {
        var address = _web.Source;
        // Pages outside the game are never scripted; they get a placeholder snapshot with no
        // links.
        if (!IsGamePage(address))
            return new BrowserSnapshot(SanitiseUrl(address), "Authentication or external page",
                Array.Empty<BrowserLink>(), DateTimeOffset.UtcNow, false);

        using var doc = await EvaluateAsync(SnapshotScript);
        // The DevTools reply nests the returned object under result.value; any other shape is
        // treated as a failed capture.
        if (!doc.RootElement.TryGetProperty("result", out var result) ||
            !result.TryGetProperty("value", out var value) ||
            value.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Browser did not return a structured page snapshot.");

        return FromValue(value);
    }

    /// <summary>Pure snapshot construction from an evaluated page value, without a browser.</summary>
    internal static BrowserSnapshot FromValue(JsonElement value)
    {
        var title = value.GetProperty("title").GetString() ?? "Zero-G";
        var url = value.GetProperty("url").GetString() ?? string.Empty;
        // The script reports the page's own location, which catches a navigation between the
        // Source check and the evaluation.
        if (!IsGamePage(url))
            throw new InvalidOperationException("Browser origin changed during inspection.");

        var links = new List<BrowserLink>();
        foreach (var l in value.GetProperty("links").EnumerateArray())
        {
            var href = l.GetProperty("href").GetString() ?? "";
            var label = l.GetProperty("text").GetString() ?? "";
            var sel = l.GetProperty("selector").GetString() ?? "";
            // Links that fail the policy, lack text, or have a selector of 500 or more characters
            // are dropped silently.
            if (IsSafeNavigation(href) && label.Length > 0 && sel.Length < 500)
                links.Add(new BrowserLink(sel, label, href));
        }
        return new BrowserSnapshot(url, title, links, DateTimeOffset.UtcNow, true);
    }

    /// <summary>Indirect navigation only: fresh target validation, re-observe, then CDP
    /// Page.navigate to the approved exact target. No synthesized clicks.</summary>
    public async Task<BrowserSnapshot> NavigateVerifiedAsync(BrowserSnapshot expected, BrowserLink selected)
    {
        if (!IsSafeNavigation(selected.Href))
            throw new InvalidOperationException("Navigation target is not approved.");
        // Requires the same URL and a link with identical selector and href, so a stale snapshot
        // cannot drive navigation.
        var current = await ObserveAsync();
        if (current.Url != expected.Url || !current.Links.Any(x =>
            x.Selector == selected.Selector && x.Href == selected.Href))
            throw new InvalidOperationException("Page or control changed; inspect again before acting.");

        var args = JsonSerializer.Serialize(new { url = selected.Href });
        var raw = await _web.CallDevToolsProtocolMethodAsync("Page.navigate", args);
        using var nav = JsonDocument.Parse(raw);
        if (nav.RootElement.TryGetProperty("errorText", out var nErr))
            throw new InvalidOperationException("Browser navigation rejected: " + nErr.GetString());

        var wanted = SanitiseUrl(selected.Href);
        // Polls eight times, 350 ms apart, which is about 2.8 s plus observation time. It returns
        // the first snapshot whose URL equals the sanitised target; errors from ObserveAsync
        // propagate.
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(350);
            var after = await ObserveAsync();
            if (after.IsGamePage && after.Url == wanted) return after;
        }
        throw new TimeoutException("Navigation result not independently confirmed.");
    }

    private async Task<JsonDocument> EvaluateAsync(string script)
    {
        var args = JsonSerializer.Serialize(new { expression = script, returnByValue = true, awaitPromise = false });
        using var raw = JsonDocument.Parse(await _web.CallDevToolsProtocolMethodAsync("Runtime.evaluate", args));
        if (raw.RootElement.TryGetProperty("exceptionDetails", out _))
            throw new InvalidOperationException("Page evaluation failed.");
        // The parsed reply is disposed on return, so its root is copied into a new document that
        // the caller must dispose.
        return JsonDocument.Parse(raw.RootElement.GetRawText());
    }
}
