/*
 * Pins down the URL rules of BrowserObserver with tables of addresses. IsGamePage is checked on
 * scheme, host, port and user info. IsSafeNavigation is checked on listed routes and on query keys
 * and values.
 */
namespace ZeroGTerminal.Tests;

public class PolicyTests
{
    /// <summary>
    /// Host case and an explicit 443, the HTTPS default port, are accepted. A lookalike host ending
    /// in an extra domain, another port, user info and a relative path are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://space.zerog.live/home", true)]
    [InlineData("https://SPACE.zerog.live:443/home", true)]
    [InlineData("http://space.zerog.live/home", false)]
    [InlineData("https://space.zerog.live.example.org/home", false)]
    [InlineData("https://space.zerog.live:8443/home", false)]
    [InlineData("https://user:pw@space.zerog.live/home", false)]
    [InlineData("/home", false)]
    public void GamePageNeedsHttpsExactHostDefaultPortAndNoUserInfo(string address, bool expected) =>
        Assert.Equal(expected, BrowserObserver.IsGamePage(address));

    /// <summary>
    /// `help/view` takes exactly one segment: `a_b` passes, while `a/b` adds a second segment and
    /// fails.
    /// </summary>
    [Theory]
    [InlineData("https://space.zerog.live/planet-map/12/", true)]
    [InlineData("https://space.zerog.live/help/view/a_b", true)]
    [InlineData("https://space.zerog.live/admin", false)]
    [InlineData("https://space.zerog.live/help/view/a/b", false)]
    [InlineData("http://space.zerog.live/home", false)]
    public void OnlyListedRoutesAreSafe(string address, bool expected) =>
        Assert.Equal(expected, BrowserObserver.IsSafeNavigation(address));

    /// <summary>
    /// `%74ab` decodes to `tab` and passes. A bare key with no value passes. A 33-character value
    /// and `a%20b`, which decodes to a space, both fail.
    /// </summary>
    [Theory]
    [InlineData("?tab=cargo&page=2", true)]
    [InlineData("?%74ab=cargo", true)]
    [InlineData("?dummy", true)]
    [InlineData("?sort=name", false)]
    [InlineData("?tab=abcdefghijklmnopqrstuvwxyz0123456", false)]
    [InlineData("?tab=a%20b", false)]
    public void OnlyListedQueryKeysWithShortPlainValuesAreSafe(string query, bool expected) =>
        Assert.Equal(expected, BrowserObserver.IsSafeNavigation("https://space.zerog.live/my-ships" + query));
}
