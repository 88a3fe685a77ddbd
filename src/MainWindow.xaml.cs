/*
 * Hosts the game site in an embedded WebView2 that keeps a persistent profile under local
 * application data, or reads it through a separately started _chrome session, and turns each page
 * read into a snapshot shown in the side panel. A ten-second timer, every finished page load, the
 * inspect button, resuming the observer and switching modes all go through InspectAsync, which
 * stores the latest snapshot that navigation depends on. The navigate button is only enabled while
 * the observer runs, supervision is ticked and the snapshot is a game page, and each navigation
 * also needs the user's confirmation. Closing the window only minimises it to the tray, and the
 * tray's Exit item is the one path that shuts down and disposes resources. Each step is written to
 * the journal under tags such as OBSERVE, ACT, VERIFY and RECOVER.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace ZeroGTerminal;

public partial class MainWindow : Window
{
    private const string GameUrl = "https://space.zerog.live/";
    /// <summary>
    /// Started only after OnLoaded has finished setting up the embedded browser, so a failed
    /// startup leaves no periodic inspection running.
    /// </summary>
    private readonly DispatcherTimer _poller;
    /// <summary>
    /// The WebView2 user data, the journal and _chrome are all rooted here, so logins and history
    /// survive restarts.
    /// </summary>
    private readonly string _profileRoot;
    private readonly ObservationJournal _journal;
    /// <summary>
    /// Stays null if startup fails, and InspectAsync then skips embedded-mode reads.
    /// </summary>
    private BrowserObserver? _observer;
    private ManagedChromeBrowser? _chrome;
    /// <summary>
    /// Chooses the source that InspectAsync and Navigate_Click use; switching back to embedded mode
    /// leaves _chrome running.
    /// </summary>
    private bool _chromeMode;
    /// <summary>
    /// Cleared whenever a page starts loading or is reloaded, so links from an older page cannot be
    /// navigated.
    /// </summary>
    private BrowserSnapshot? _snapshot;
    /// <summary>
    /// Kept so that popup windows are created in the same environment and therefore share the same
    /// profile and cookies.
    /// </summary>
    private CoreWebView2Environment? _environment;
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Reentrancy guard, because InspectAsync awaits and can be started again by the timer, a page
    /// load or a click before it finishes; a call that arrives while one is running returns at once
    /// and is not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by the tray Exit item; OnClosing uses it to tell a real exit from the window's
    /// close button.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Failures in a row, used only to cut down how often errors are logged; a successful read
    /// resets it.
    /// </summary>
    private int _consecutiveFailures;
    private bool _canObserve = true;
    private bool _panelVisible = true;

    public MainWindow()
    {
        InitializeComponent();
        _profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririRa", "ZeroGTerminal", "Profiles", "default");
        _journal = new ObservationJournal(_profileRoot);
        _poller = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // DispatcherTimer ticks on the UI thread, so this handler runs alongside the other UI
        // handlers and relies on the _busy guard.
        _poller.Tick += async (_, _) => await InspectAsync();
        Loaded += OnLoaded;
        Closing += OnClosing;
        StateChanged += OnStateChanged;
        NavigateButton.IsEnabled = false;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        InitialiseTray();
        try
        {
            var userData = Path.Combine(_profileRoot, "WebView2");
            Directory.CreateDirectory(userData);
            // A null browser folder makes WebView2 use the installed runtime, and the explicit
            // user data folder gives the persistent profile.
            _environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await GameView.EnsureCoreWebView2Async(_environment);
            var core = GameView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Profile.IsPasswordAutosaveEnabled = true;
            core.Profile.IsGeneralAutofillEnabled = false;
            // Every navigation drops the old snapshot, link list and navigate button until the
            // next inspection refills them.
            core.NavigationStarting += (_, _) => { BrowserStateText.Text = "Opening browser page…"; _snapshot = null; ControlsList.ItemsSource = null; NavigateButton.IsEnabled = false; };
            core.NavigationCompleted += async (_, args) =>
            {
                BrowserStateText.Text = args.IsSuccess ? "Browser connected" : "Page load failed";
                // Inspects after both successful and failed loads, unless the observer is paused.
                if (_canObserve) await InspectAsync();
            };
            core.NewWindowRequested += Browser_NewWindowRequested;
            // Nothing here restarts the browser process; the failure is only shown, logged and
            // journalled.
            core.ProcessFailed += (_, args) =>
            {
                Log("Browser process event: " + args.ProcessFailedKind);
                BrowserStateText.Text = "Browser process needs attention";
                _journal.Record("RECOVER", "browser_process_failed");
            };
            _observer = new BrowserObserver(core);
            core.Navigate(GameUrl);
            _poller.Start();
            Log("Persistent isolated WebView2 profile ready");
            Log("Google login must be completed manually in the browser");
            _journal.Record("OBSERVE", "browser_initialised", GameUrl);
        }
        catch (Exception ex)
        {
            BrowserStateText.Text = "Browser start failed";
            ObserverStateText.Text = ex.Message;
            Log("Startup error: " + ex.Message);
            _journal.Record("RECOVER", "startup_failed");
        }
    }

    /// <summary>
    /// The deferral keeps the new-window request open while the popup's WebView2 is created
    /// asynchronously; setting Handled without a NewWindow instead suppresses the popup.
    /// </summary>
    private async void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            if (_environment is null)
            {
                e.Handled = true;
                return;
            }
            var popup = new Window
            {
                Title = "Zero-G authentication",
                Width = 960,
                Height = 760,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = System.Windows.Media.Brushes.Black
            };
            var view = new Microsoft.Web.WebView2.Wpf.WebView2();
            popup.Content = view;
            popup.Show();
            await view.EnsureCoreWebView2Async(_environment);
            // Future account-flow popups must stay in the same isolated profile.
            view.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
            // Assigning the popup's core here makes the requested page load inside it instead of
            // in a default browser window.
            e.NewWindow = view.CoreWebView2;
            Log("Browser popup opened with the same isolated profile");
        }
        catch (Exception ex)
        {
            Log("Popup failed: " + ex.Message);
            e.Handled = true;
        }
        finally
        {
            // Completed on every path, including the early return, because a deferral that never
            // completes leaves the new-window request waiting.
            deferral.Complete();
        }
    }

    private async Task InspectAsync()
    {
        // Returns silently when paused, when a read is already in progress, or in embedded mode
        // before the observer exists.
        if (!_canObserve || _busy || (!_chromeMode && _observer is null)) return;
        _busy = true;
        try
        {
            // _chromeMode only becomes true in Chrome_Click after _chrome has been created and
            // StartAsync has finished.
            var snapshot = _chromeMode ? await _chrome!.ObserveAsync() : await _observer!.ObserveAsync();
            _snapshot = snapshot;
            _consecutiveFailures = 0;
            // A minimised or hidden window counts as background, so reads taken then are
            // journalled as minimised-observation successes.
            var inBackground = WindowState == WindowState.Minimized || !IsVisible;
            BrowserStateText.Text = snapshot.IsGamePage ? (_chromeMode ? "Managed Chrome connected" : "Live embedded browser") : (_chromeMode ? "Chrome sign-in / external page" : "Sign in / external page");
            AuthStateText.Text = snapshot.IsGamePage ? "Zero-G page accessible. Account authentication not yet verified." : "Complete any required login manually in the game window.";
            CurrentPageText.Text = snapshot.Url + "\n" + snapshot.Title;
            ObserverStateText.Text = snapshot.IsGamePage ? "Browser-level inspection operational" : "Waiting for Zero-G page";
            LastObservationText.Text = "Latest response: " + snapshot.CapturedAt.ToLocalTime().ToString("HH:mm:ss") + "  •  " + snapshot.Links.Count + " safe links";
            if (inBackground)
            {
                BackgroundText.Text = "Minimised observation confirmed at " + snapshot.CapturedAt.ToLocalTime().ToString("HH:mm:ss");
                _journal.Record("VERIFY", "minimised_browser_observation_success", snapshot.Url, snapshot.Links.Count);
            }
            else
            {
                BackgroundText.Text = "Background execution needs Windows minimisation test";
            }
            ControlsList.ItemsSource = snapshot.Links;
            // _canObserve is already known to be true here because of the guard at the top.
            NavigateButton.IsEnabled = SupervisedCheck.IsChecked == true && snapshot.IsGamePage;
            _journal.Record("OBSERVE", snapshot.IsGamePage ? "game_page_read" : "external_page", snapshot.Url, snapshot.Links.Count);
            FooterStatusText.Text = "Observer: responsive";
        }
        catch (Exception ex)
        {
            _consecutiveFailures++;
            ObserverStateText.Text = "Observation unavailable: " + ex.Message;
            FooterStatusText.Text = "Observer: error";
            // Logs the first failure and then every sixth failure in a row; at the ten-second tick
            // that means the first error and then about one a minute, while the journal still
            // records every failure.
            if (_consecutiveFailures == 1 || _consecutiveFailures % 6 == 0) Log("Observation failed: " + ex.Message);
            _journal.Record("RECOVER", "observation_error");
        }
        finally { _busy = false; }
    }

    private async void Inspect_Click(object sender, RoutedEventArgs e) => await InspectAsync();

    private async void Chrome_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while starting or switching so a second click cannot start another launch.
        ChromeButton.IsEnabled = false;
        try
        {
            if (!_chromeMode)
            {
                // The existing instance is reused when switching back into Chrome mode.
                _chrome ??= new ManagedChromeBrowser(_profileRoot);
                await _chrome.StartAsync();
                // Set only after StartAsync succeeds, so a launch failure leaves the embedded view
                // active.
                _chromeMode = true;
                GameView.Visibility = Visibility.Collapsed;
                ChromeNotice.Visibility = Visibility.Visible;
                ChromeButton.Content = "Use embedded view";
                Log("Chrome connected over isolated loopback debugger");
                _journal.Record("OBSERVE", "chrome_profile_connected", GameUrl);
            }
            else
            {
                _chromeMode = false;
                GameView.Visibility = Visibility.Visible;
                ChromeNotice.Visibility = Visibility.Collapsed;
                ChromeButton.Content = "Use Chrome login";
                Log("Switched to embedded WebView2. Managed Chrome session is left intact.");
            }
            // Refreshes the panel at once in the new mode instead of waiting for the next tick.
            await InspectAsync();
        }
        catch (Exception ex)
        {
            Log("Chrome launch failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Chrome unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { ChromeButton.IsEnabled = true; }
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (_chromeMode)
        {
            Log("Chrome mode: refresh the managed browser window directly.");
            return;
        }
        if (GameView.CoreWebView2 is null) return;
        // Clears the snapshot before reloading; the NavigationStarting handler then resets the
        // list and button.
        _snapshot = null;
        GameView.CoreWebView2.Reload();
        Log("Manual game refresh requested");
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _canObserve = !_canObserve;
        PauseButton.Content = _canObserve ? "Pause observer" : "Resume observer";
        if (!_canObserve)
        {
            // Unticking raises SupervisedCheck_Changed if the box was ticked, which updates the
            // action text as well.
            SupervisedCheck.IsChecked = false;
            NavigateButton.IsEnabled = false;
            ObserverStateText.Text = "Assistant paused. Manual gameplay unaffected.";
            Log("Assistant paused; no browser actions will be issued.");
        }
        else
        {
            Log("Read-only observer resumed");
            // Started without awaiting; any error is caught and reported inside InspectAsync.
            _ = InspectAsync();
        }
    }

    private void SupervisedCheck_Changed(object sender, RoutedEventArgs e)
    {
        NavigateButton.IsEnabled = _canObserve && SupervisedCheck.IsChecked == true && _snapshot?.IsGamePage == true;
        ActionStateText.Text = SupervisedCheck.IsChecked == true ? "Navigation only. Other gameplay controls remain disabled." : "Read-only by default";
    }

    private async void Navigate_Click(object sender, RoutedEventArgs e)
    {
        // In Chrome mode the embedded observer is set aside, so the call below goes to _chrome.
        var observer = _chromeMode ? null : _observer;
        // Checks the same conditions again as the button state, because the state may have changed
        // since the button was enabled.
        if ((observer is null && !_chromeMode) || _snapshot is null || !_canObserve || SupervisedCheck.IsChecked != true || ControlsList.SelectedItem is not BrowserLink link)
        {
            ActionStateText.Text = "Select an inspected page link and enable supervised navigation.";
            return;
        }
        // A link that fails the check is dropped with no message or journal entry.
        if (!BrowserObserver.IsSafeNavigation(link.Href)) return;
        if (MessageBox.Show("Navigate to this inspected Zero-G page?\n\n" + BrowserObserver.SanitiseUrl(link.Href), "Confirm supervised navigation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        NavigateButton.IsEnabled = false;
        // PLAN and ACT are recorded before the call, so the journal shows the attempt even if
        // verification throws.
        _journal.Record("PLAN", "supervised_navigation", _snapshot.Url);
        try
        {
            _journal.Record("ACT", "page_navigate_issued", _snapshot.Url);
            var verified = _chromeMode ? await _chrome!.NavigateVerifiedAsync(_snapshot, link) : await observer!.NavigateVerifiedAsync(_snapshot, link);
            _journal.Record("VERIFY", "page_navigation_confirmed", verified.Url);
            ActionStateText.Text = "Verified destination: " + verified.Url;
            Log("Supervised navigation verified: " + verified.Url);
            // Reads the destination page again so the panel and snapshot match where the browser
            // ended up.
            await InspectAsync();
        }
        catch (Exception ex)
        {
            _journal.Record("RECOVER", "navigation_not_verified");
            ActionStateText.Text = "Not verified: " + ex.Message;
            Log("Navigation stopped: " + ex.Message);
        }
        finally { NavigateButton.IsEnabled = _canObserve && SupervisedCheck.IsChecked == true && _snapshot?.IsGamePage == true; }
    }

    private void Panel_Click(object sender, RoutedEventArgs e)
    {
        _panelVisible = !_panelVisible;
        SidePanel.Visibility = _panelVisible ? Visibility.Visible : Visibility.Collapsed;
        // 366 is the fixed width restored when the panel is shown; a zero-width column hides it
        // completely.
        SideWidth.Width = new GridLength(_panelVisible ? 366 : 0);
        PanelButton.Content = _panelVisible ? "Hide panel" : "Show panel";
    }

    private void InitialiseTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // The tray menu is a Windows Forms control, so its handlers run their work through the WPF
        // dispatcher.
        menu.Items.Add("Restore Zero-G Terminal", null, (_, _) => Dispatcher.Invoke(Restore));
        menu.Items.Add("Pause / resume observer", null, (_, _) => Dispatcher.Invoke(() => Pause_Click(this, new RoutedEventArgs())));
        menu.Items.Add("Exit", null, (_, _) => { Dispatcher.Invoke(() => { _exiting = true; Close(); }); });
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Zero-G Terminal",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(Restore);
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The taskbar entry is removed while minimised, which leaves the tray icon as the way
        // back.
        if (WindowState == WindowState.Minimized)
        {
            ShowInTaskbar = false;
            FooterStatusText.Text = "Minimised; controller remains active";
            Log("Minimised to tray; background observation test in progress");
        }
        else ShowInTaskbar = true;
    }

    private void Restore()
    {
        // Show is needed as well as the state change, in case the window was hidden.
        Show(); ShowInTaskbar = true; WindowState = WindowState.Normal; Activate();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_exiting)
        {
            // The close button is turned into a minimise, so the observer keeps running in the
            // tray.
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            return;
        }
        // Stops the timer first so no further inspection starts while _chrome and the tray icon
        // are being disposed.
        _poller.Stop();
        _chrome?.Dispose();
        _tray?.Dispose();
        _journal.Record("RECORD", "application_closed");
    }

    private void Log(string message)
    {
        var line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
        var text = ActivityText.Text;
        // Newest entries are at the top, so keeping the first 4000 characters drops the oldest
        // entries; for example, 5600 characters of log are cut to 4000 before the new line is
        // added, and the cut can split an entry.
        if (text.Length > 5500) text = text[..4000];
        ActivityText.Text = line + Environment.NewLine + text;
    }
}
