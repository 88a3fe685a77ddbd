/*
 * Drives a real headless Chromium against the local HTTPS game site and checks that
 * ManagedChromeBrowser can observe the page and navigate it under the navigation policy.
 * InitializeAsync starts the site first, because its port goes into the browser's host-resolver
 * rule. It then launches Chromium with a profile under a temporary root and waits for the
 * DevToolsActivePort file there. The test attaches a ManagedChromeBrowser to that same root, polls
 * until a snapshot has links, follows the Cargo link, and checks two refused navigations. It also
 * checks that a debugging port that never answers is reported as not connected. DisposeAsync kills
 * the browser before deleting the root.
 */
using System.Diagnostics;
using ZeroGTerminal.Stubs;

namespace ZeroGTerminal.Tests;

/// <summary>Job 5 on Debian's Chromium, with the stand-in site mapped to the game's host.</summary>
public sealed class ChromeLoginTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the Chrome profile folder and is removed in DisposeAsync.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zerog-chrome-").FullName;
    private GameSite? _site;
    private Process? _chromium;

    public async Task InitializeAsync()
    {
        _site = await GameSite.StartAsync();
        var info = new ProcessStartInfo("chromium") { UseShellExecute = false, RedirectStandardError = true };
        // A debugging port of 0 lets Chromium choose its own port and write it to
        // DevToolsActivePort in the profile. The resolver rule sends the game's host to the local
        // site's port, and certificate errors are ignored so the self-signed certificate is
        // accepted.
        foreach (var arg in new[] {
            "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--user-data-dir=" + Path.Combine(_root, "Chrome"), "--remote-debugging-address=127.0.0.1",
            "--remote-debugging-port=0", $"--host-resolver-rules=MAP space.zerog.live 127.0.0.1:{_site.Port}",
            "--ignore-certificate-errors", "https://space.zerog.live/" })
            info.ArgumentList.Add(arg);
        _chromium = Process.Start(info)!;
        // Reading stderr asynchronously keeps the redirected pipe drained while the browser runs.
        _chromium.BeginErrorReadLine();
        // Waits at most 100 × 200 ms = 20 s. A timeout is not raised here; it shows up later, when
        // observing fails.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(_root, "Chrome", "DevToolsActivePort")); i++)
            await Task.Delay(200);
    }

    public async Task DisposeAsync()
    {
        // Kill(true) also ends Chromium's child processes. Waiting for exit first lets the profile
        // folder be deleted afterwards.
        _chromium?.Kill(true);
        _chromium?.WaitForExit();
        if (_site is not null) await _site.DisposeAsync();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task ObservesAndNavigatesTheGameInManagedChrome()
    {
        using var chrome = new ManagedChromeBrowser(_root);
        await chrome.StartAsync();

        BrowserSnapshot? page = null;
        // `is not > 0` keeps looping while page is null or has no links, for up to 40 × 250 ms ≈
        // 10 s. An InvalidOperationException while the page is still loading just triggers another
        // try.
        for (var i = 0; i < 40 && page?.Links.Count is not > 0; i++)
        {
            await Task.Delay(250);
            try { page = await chrome.ObserveAsync(); }
            catch (InvalidOperationException) { }
        }
        Assert.True(page!.IsGamePage);
        Assert.Equal("https://space.zerog.live/", page.Url);
        Assert.Equal("Zero-G /", page.Title);
        // The site serves seven links. Only these three are expected to survive: Admin, the
        // external link, the hidden link and the empty sized link are all dropped.
        Assert.Equal(new[] { "Home", "Cargo", "Map" }, page.Links.Select(l => l.Text));

        var cargo = page.Links[1];
        var arrived = await chrome.NavigateVerifiedAsync(page, cargo);
        // The link's `?tab=cargo` query is not expected in the reported URL.
        Assert.Equal("https://space.zerog.live/my-ships", arrived.Url);
        Assert.Equal("Zero-G /my-ships", arrived.Title);

        // `with` copies the Cargo link and changes only its Href, so the refusal comes from the
        // policy, not from a stale link.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            chrome.NavigateVerifiedAsync(arrived, cargo with { Href = "https://space.zerog.live/admin" }));
        Assert.Equal("Target outside supervised navigation policy.", refused.Message);
        // Here only the selector is changed, so the refusal comes from the page no longer matching
        // the inspected link.
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            chrome.NavigateVerifiedAsync(arrived, cargo with { Selector = "#gone" }));
        Assert.Equal("Browser changed since inspection.", changed.Message);

        // A debugging endpoint that accepts the connection but never answers is not attached.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        using var unanswered = new ManagedChromeBrowser(Path.Combine(_root, "slow"));
        // Only a port line is written, pointing at a listener that accepts connections but never
        // replies.
        File.WriteAllText(Path.Combine(_root, "slow", "Chrome", "DevToolsActivePort"), ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "\n");
        var notConnected = await Assert.ThrowsAsync<InvalidOperationException>(unanswered.ObserveAsync);
        Assert.Equal("Managed Chrome is not connected.", notConnected.Message);
    }
}
