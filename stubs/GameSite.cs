// Stand-in for the game's web site (https://space.zerog.live/), used by the tests only. It serves
// HTTPS on 127.0.0.1 with a self-signed certificate made at start; every path answers a small page
// whose title names the path and that holds one link of each kind that the inspector and the
// navigation policy sort.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZeroGTerminal.Stubs;

public sealed class GameSite : IAsyncDisposable
{
    private readonly WebApplication _app;

    private GameSite(WebApplication app) => _app = app;

    public int Port => new Uri(_app.Urls.First()).Port;

    public static async Task<GameSite> StartAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=space.zerog.live", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(context =>
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            return context.Response.WriteAsync(Page(context.Request.Path.Value ?? "/"));
        });
        await app.StartAsync();
        return new GameSite(app);
    }

    private static string Page(string path) => $"""
<!doctype html>
<html><head><title>Zero-G {WebUtility.HtmlEncode(path)}</title></head>
<body><nav id="menu">
  <a href="/home">Home</a>
  <a href="/my-ships?tab=cargo">Cargo</a>
  <a href="/admin">Admin</a>
  <a href="https://example.org/">Elsewhere</a>
  <a href="/info" style="display:none">Hidden</a>
  <a href="/pilots" style="display:inline-block;width:20px;height:20px"></a>
  <a href="/planet-map/7">Map</a>
</nav></body></html>
""";

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
