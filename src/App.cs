/*
 * Overrides WPF startup so that a --smoke-test argument checks for a WebView2 runtime, writes the
 * outcome as JSON in a per-user folder under local application data, and ends the process with
 * exit code 0 on success or 2 on failure; without that flag, startup proceeds normally.
 */
using System.Text.Json;

namespace ZeroGTerminal;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Test-only mode used by build smoke checks. It exits before any window is shown.
        if (e.Args.Contains("--smoke-test", StringComparer.Ordinal))
        {
            var stateDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririRa", "ZeroGTerminal");
            try
            {
                var runtime = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                // A blank version string is turned into an exception so that it reaches the same
                // failure report as a thrown error.
                if (string.IsNullOrWhiteSpace(runtime)) throw new InvalidOperationException("WebView2 Runtime not available.");
                System.IO.Directory.CreateDirectory(stateDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(stateDir, "runtime-smoke.json"),
                    JsonSerializer.Serialize(new { ok = true, webView2 = runtime, os = Environment.OSVersion.VersionString, at = DateTimeOffset.UtcNow }));
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // If writing the failure report itself fails, that error is swallowed so the
                // process still exits with code 2.
                try
                {
                    System.IO.Directory.CreateDirectory(stateDir);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(stateDir, "runtime-smoke.json"),
                        JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                }
                catch { }
                Environment.Exit(2);
            }
            return;
        }
        base.OnStartup(e);
    }
}
