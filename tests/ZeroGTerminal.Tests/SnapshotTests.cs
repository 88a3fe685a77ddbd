/*
 * Tests BrowserObserver.FromValue and SanitiseUrl. It builds JSON shaped like the page object the
 * observer reads: url, title, ready state and a list of links with selector, text and href.
 */
using System.Text.Json;

namespace ZeroGTerminal.Tests;

public class SnapshotTests
{
    /// <summary>
    /// Title and ready state are fixed, so each test varies only the URL and the links.
    /// </summary>
    private static JsonElement Page(string url, params (string Selector, string Text, string Href)[] links) =>
        JsonSerializer.SerializeToElement(new
        {
            url,
            title = "Zero-G",
            ready = "complete",
            links = links.Select(l => new { selector = l.Selector, text = l.Text, href = l.Href })
        });

    [Fact]
    public void FromValueKeepsOnlySafeLabelledLinksInOrder()
    {
        // Of five links, #b fails the route policy, #c has no text, and the 500-character selector
        // is too long. That leaves #a and #d, still in their original order.
        var snapshot = BrowserObserver.FromValue(Page("https://space.zerog.live/home",
            ("#a", "Ships", "https://space.zerog.live/my-ships?tab=cargo"),
            ("#b", "Admin", "https://space.zerog.live/admin"),
            ("#c", "", "https://space.zerog.live/info"),
            (new string('x', 500), "Long", "https://space.zerog.live/info"),
            ("#d", "Map", "https://space.zerog.live/planet-map/7")));

        Assert.True(snapshot.IsGamePage);
        Assert.Equal("https://space.zerog.live/home", snapshot.Url);
        Assert.Equal(new[] { "#a", "#d" }, snapshot.Links.Select(l => l.Selector));
        // Display is the text, a separator, and the path with its query removed.
        Assert.Equal("Ships   /   /my-ships", snapshot.Links[0].Display);
    }

    /// <summary>
    /// With no links at all, the URL alone decides, and an off-game page throws.
    /// </summary>
    [Fact]
    public void FromValueRefusesAPageOffTheGame() =>
        Assert.Throws<InvalidOperationException>(() => BrowserObserver.FromValue(Page("https://example.org/")));

    [Theory]
    [InlineData("https://space.zerog.live/my-ships?tab=cargo#top", "https://space.zerog.live/my-ships")]
    [InlineData("not a url", "about:blank")]
    public void SanitiseUrlDropsQueryAndFragment(string? address, string expected) =>
        Assert.Equal(expected, BrowserObserver.SanitiseUrl(address));
}
