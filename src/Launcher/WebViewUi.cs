using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrileTec.Launcher;

/// <summary>
/// Full-window HTML shell as an <see cref="ILauncherView"/>: it pushes launcher state to the
/// bundled UI (<c>content/index.html</c>) over a virtual host and reports UI intents
/// (<c>window.chrome.webview.postMessage</c>) back through <see cref="NextIntentAsync"/>.
/// The whole desktop UI is served from this folder, no server,
/// no network resources: the virtual host mapping is restricted to this folder, navigation stays
/// pinned to the virtual host, and web messages carry small typed intents only.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WebViewUi : ILauncherView, IDisposable
{
    /// <summary>
    /// Host name the page is served from; every request whose host differs is answered with 403, so
    /// page URLs must use exactly this name.
    /// </summary>
    private const string VirtualHost = "aldeto.launcher";
    // The UI composition's pixel size at 100% Windows scaling.
    private const int DesignWidth = 1200;
    private const int DesignHeight = 770;

    /// <summary>
    /// Unbounded so the UI thread's TryWrite never fails or blocks; SingleReader matches
    /// NextIntentAsync being the only consumer.
    /// </summary>
    private readonly Channel<JsonElement> _intents =
        Channel.CreateUnbounded<JsonElement>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Completes true on the page's ready message, false if the window closes or navigation fails
    /// first; continuations run async so StartAsync never resumes on the UI thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Form? _form;
    private WebView2? _web;
    private Thread? _uiThread;

    /// <summary>
    /// Evaluated once per process; a WebView2 runtime installed later is not seen until restart.
    /// </summary>
    public static bool IsSupported { get; } = ComputeSupported();

    public Task Closed => _closed.Task;

    private static bool DevMode => Environment.GetEnvironmentVariable("WELLATEC_DEVTOOLS") == "1";

    /// <summary>
    /// Any failure probing the runtime counts as unsupported rather than propagating.
    /// </summary>
    private static bool ComputeSupported()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the window on a dedicated STA thread and completes once the UI reports
    /// <c>ready</c> (or the window can no longer load). Throws if <paramref name="contentDir"/>
    /// lacks <c>index.html</c>.
    /// </summary>
    public async Task StartAsync(string contentDir)
    {
        var index = Path.Combine(contentDir, "index.html");
        if (!File.Exists(index))
        {
            throw new FileNotFoundException("Launcher GUI assets are missing.", index);
        }

        // Background thread so a stuck message loop never keeps the process alive; WinForms and
        // WebView2 require STA.
        _uiThread = new Thread(() => UiThreadMain(contentDir))
        {
            IsBackground = true,
            Name = "WellaTecGui",
        };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();

        // WaitAsync throws TimeoutException after 20 seconds; a false result means the window
        // closed or navigation failed before ready.
        var loaded = await _ready.Task.WaitAsync(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        if (!loaded)
        {
            throw new InvalidOperationException("The launcher window could not load its content.");
        }
    }

    private static void TrySetBrandIcon(Form form)
    {
        try
        {
            // Canonical brand file (/Branding/export/icons/aldeto.ico). The portable app
            // ships it next to the executable; the development output (bin/Debug/net10.0-
            // windows) sits three directories below /WellaTec/.
            var baseDir = AppContext.BaseDirectory;
            // Checked in order; the first existing file wins, and a missing icon leaves the
            // default.
            var candidates = new[]
            {
                Path.Combine(baseDir, "aldeto.ico"),
                Path.Combine(baseDir, "..", "..", "..", "..", "Branding", "export", "icons", "aldeto.ico"),
            };

            foreach (var candidate in candidates)
            {
                // GetFullPath collapses the ".." segments before the existence check.
                var full = Path.GetFullPath(candidate);
                if (File.Exists(full))
                {
                    form.Icon = new Icon(full);
                    return;
                }
            }
        }
        catch
        {
            // Branding is cosmetic; never let it affect launcher behavior.
        }
    }

    /// <summary>
    /// Shrink factor, capped at 100%, so the whole window composition fits the display's
    /// working area when a display cannot show it at 100% (down to 50%).
    /// <paramref name="rasterization"/> is the composition's own display scale (DPI/96); the
    /// factor is divided by it so the fitted window matches the work area at every display
    /// scale. Never above 100% and never smaller than 50%.
    /// </summary>
    private static double ResolveFitScale(Form form, double rasterization)
    {
        try
        {
            var area = Screen.FromControl(form).WorkingArea;
            // Guards against a zero or negative DPI factor dividing into nothing.
            var rasterizationFactor = rasterization <= 0 ? 1 : rasterization;
            // Example: 1920x1040 work area at 150% DPI gives 1920/1800 ≈ 1.07 and 1040/1155 ≈
            // 0.90, so the factor is 0.90.
            double fitWidth = area.Width / (DesignWidth * rasterizationFactor);
            double fitHeight = area.Height / (DesignHeight * rasterizationFactor);
            // Clamped to [0.5, 1.0]; on a very small area the window can still exceed it.
            return Math.Max(0.5, Math.Min(1.0, Math.Min(fitWidth, fitHeight)));
        }
        catch
        {
            // On any screen query failure the composition is shown at full design size.
            return 1;
        }
    }

    /// <summary>
    /// Applies the viewport fit: sizes the window to the fitted composition area, then
    /// reports the factor to the page. Runs on the UI thread; no-op once the form is gone.
    /// </summary>
    private void ApplyFit()
    {
        var form = _form;
        var web = _web;
        if (form is null || web is null || form.IsDisposed)
        {
            return;
        }

        try
        {
            // DeviceDpi of 144 gives 1.5; the fit accounts for this rasterization so the physical
            // window fits the work area.
            double rasterization = form.DeviceDpi / 96.0;
            var scale = ResolveFitScale(form, rasterization);
            // Example: scale 0.9 gives a 1080x693 client area at 100% DPI, 1620x1040 at 150%.
            int width = (int)Math.Round(DesignWidth * scale * rasterization);
            int height = (int)Math.Round(DesignHeight * scale * rasterization);

            // Clear any prior size constraints first so the new client size is not clamped
            // by the previous fit.
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.ClientSize = new Size(width, height);
            // Pinning min and max to the resulting outer size keeps the frameless window at
            // exactly the fitted size.
            form.MinimumSize = form.Size;
            form.MaximumSize = form.Size;

            // The page uses this factor for its own transform scale, so it must follow every
            // resize.
            PostScale(scale);
        }
        catch
        {
            // Never let sizing affect launcher behavior.
        }
    }

    private void UiThreadMain(string contentDir)
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Throws if the mode was already set for the process; the existing mode is kept.
            try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); } catch { }

            // Frameless window: the shell paints its own dark surface and custom window controls,
            // so no caption bar or non-client chrome is shown.
            var form = new Form
            {
                Text = "BrileTec",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.None,
                MaximizeBox = false,
                ClientSize = new Size(DesignWidth, DesignHeight),
                BackColor = Color.FromArgb(11, 16, 20),
            };
            // Assigned before any handler runs so Post, ApplyFit and RequestClose can see the
            // form.
            _form = form;
            TrySetBrandIcon(_form);
            _form.FormClosed += (_, _) =>
            {
                // Closing ends NextIntentAsync consumers' wait on Closed; both results use TrySet
                // so repeated or late completions are harmless.
                _closed.TrySetResult(true);
                _ready.TrySetResult(false); // unblock StartAsync if we never reached ready
            };

            _web = new WebView2 { Dock = DockStyle.Fill };
            _form.Controls.Add(_web);

            // Initialize the web view once the window is shown; the fit is applied when the
            // page has finished navigating.
            _form.Shown += async (_, _) =>
            {
                try
                {
                    // A dedicated user data folder keeps browser state under the launcher's local
                    // root.
                    var userDataFolder = Path.Combine(LauncherDataPaths.LocalRoot, "launcher-webview");
                    Directory.CreateDirectory(userDataFolder);
                    var environment = await CoreWebView2Environment.CreateAsync(
                        null,
                        userDataFolder).ConfigureAwait(true);
                    // ConfigureAwait(true) keeps the rest of the handler on the UI thread, which
                    // WebView2 calls require.
                    await _web!.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

                    var core = _web!.CoreWebView2;

                    // Only the launcher's own virtual host is navigable, and it maps to the content
                    // folder.
                    core.SetVirtualHostNameToFolderMapping(
                        VirtualHost, contentDir, CoreWebView2HostResourceAccessKind.Allow);
                    // Subscribed before navigation so the page's ready message cannot be missed.
                    core.WebMessageReceived += OnWebMessage;

                    var settings = core.Settings;
                    settings.AreDefaultContextMenusEnabled = false;
                    settings.IsStatusBarEnabled = false;
                    settings.IsZoomControlEnabled = false;
                    // DevTools and browser accelerator keys only when WELLATEC_DEVTOOLS is exactly
                    // "1".
                    settings.AreDevToolsEnabled = DevMode;
                    settings.AreBrowserAcceleratorKeysEnabled = DevMode;
                    settings.IsGeneralAutofillEnabled = false;
                    settings.IsPasswordAutosaveEnabled = false;
                    settings.IsSwipeNavigationEnabled = false;

                    // Required for Chromium to treat `-webkit-app-region` as a draggable title bar.
                    try { settings.IsNonClientRegionSupportEnabled = true; } catch { }

                    // Filter on every URI and context so the host check below sees all requests.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (_, args) =>
                    {
                        try
                        {
                            // Any host other than the virtual one gets an empty 403 response.
                            var uri = new Uri(args.Request.Uri);
                            if (!uri.Host.Equals(VirtualHost, StringComparison.OrdinalIgnoreCase))
                            {
                                args.Response = core.Environment.CreateWebResourceResponse(
                                    null, 403, "Blocked", string.Empty);
                            }
                        }
                        catch
                        {
                            // Malformed URI: leave the request untouched.
                        }
                    };

                    // Popups and target=_blank are swallowed; no second window is ever opened.
                    core.NewWindowRequested += (_, args) => { args.Handled = true; };

                    // Match the composition background so the body fit (the UI's transform
                    // scale) never reveals a white host surface at the viewport edges.
                    try
                    {
                        _web!.DefaultBackgroundColor = Color.FromArgb(11, 16, 20);
                    }
                    catch
                    {
                    }

                    _web.NavigationCompleted += (_, args) =>
                    {
                        // ApplyFit runs after each successful navigation, so reloads re-send the
                        // scale.
                        if (args.IsSuccess)
                        {
                            ApplyFit();
                        }

                        if (!args.IsSuccess)
                        {
                            // A failed navigation ends StartAsync with the "could not load" error,
                            // unless ready already completed.
                            _ready.TrySetResult(false);
                        }
                    };

                    core.Navigate("https://" + VirtualHost + "/index.html");
                }
                catch (Exception ex)
                {
                    // Initialization failures surface from StartAsync; closing the form also ends
                    // the message loop.
                    _ready.TrySetException(ex);
                    try { _form?.Close(); } catch { }
                }
            };

            // Moving to a monitor with another DPI refits the window and re-sends the scale.
            _form.DpiChanged += (_, _) => ApplyFit();

            // Restore from maximize so the window keeps its design size instead of covering
            // the work area.
            _form.Resize += (_, _) =>
            {
                // Maximize is undone immediately; min and max size already pin the window.
                if (_form is not null && _form.WindowState == FormWindowState.Maximized)
                {
                    _form.WindowState = FormWindowState.Normal;
                }
            };

            // Blocks this thread until the form closes.
            Application.Run(_form);
        }
        catch (Exception ex)
        {
            // Failures before or during the message loop complete both tasks so callers never wait
            // forever.
            _ready.TrySetException(ex);
            _closed.TrySetResult(true);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson is the posted value as JSON; a non-object root throws on
            // TryGetProperty and is dropped.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String)
            {
                switch (typeProp.GetString())
                {
                    case "ready":
                        // Ready is also forwarded so the launcher flow can react to it as an
                        // intent.
                        _ready.TrySetResult(true);
                        _intents.Writer.TryWrite(root.Clone());
                        break;
                    // Minimize and close are handled here and never reach the intent channel.
                    case "minimize":
                        if (_form is not null && !_form.IsDisposed)
                        {
                            _form.WindowState = FormWindowState.Minimized;
                        }
                        break;
                    case "close":
                        RequestClose();
                        break;
                    default:
                        // Clone is required because the document is disposed when this method
                        // returns.
                        _intents.Writer.TryWrite(root.Clone());
                        break;
                }
            }
            else
            {
                // Messages without a string type are still forwarded; consumers must validate
                // them.
                _intents.Writer.TryWrite(root.Clone());
            }
        }
        catch
        {
            // Malformed intents are ignored.
        }
    }

    /// <summary>
    /// Waits for the next UI intent; completes with <c>null</c> when cancelled.
    /// </summary>
    public async Task<JsonElement?> NextIntentAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation returns null instead of throwing; the channel is never completed, so
            // only cancellation ends the wait.
            return await _intents.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Pushes the launcher step to the UI as `{"type":"phase","value":"…"}`.</summary>
    public void PostPhase(string phase)
    {
        Post(new { type = HostMessage.Phase, value = phase });
    }

    /// <summary>Pushes progress (`{"type":"progress","fraction":0.42,"stage":"…","bytesDone":N,"bytesTotal":M,"done":false}`).</summary>
    public void PostProgress(double fraction, string? stage = null, long bytesDone = 0, long bytesTotal = 0, bool done = false)
    {
        Post(new { type = HostMessage.Progress, fraction, stage, bytesDone, bytesTotal, done });
    }

    /// <summary>Posts verify snapshot (`{ "type":"verify","state":…,"pct":…,"filesChecked":…,"filesTotal":…,"repairedCount":…,"badCount":…,"reason":… }`).</summary>
    public void PostVerify(string state, double pct, int filesChecked = 0, int filesTotal = 0, int repairedCount = 0, int badCount = 0, string? reason = null)
    {
        Post(new
        {
            type = HostMessage.Verify,
            state,
            pct,
            filesChecked,
            filesTotal,
            repairedCount,
            badCount,
            reason,
        });
    }

    /// <summary>Pushes display versions: `{"type":"version","launcher":"…","clientInstalled":"…",…,"source":"…"}`.</summary>
    public void PostVersion(string launcher, string clientInstalled, string clientLatest, long sizeBytes,
        string installRoot, string source)
    {
        Post(new { type = HostMessage.Version, launcher, clientInstalled, clientLatest, sizeBytes, installRoot, source });
    }

    /// <summary>Pushes the character picker: `{"type":"characters","rows":[…],"selected":"…","loading":…,"offline":…}`.</summary>
    public void PostCharacters(object rows, string? selectedId, bool loading, bool offline)
    {
        Post(new { type = HostMessage.Characters, rows, selected = selectedId, loading, offline });
    }

    /// <summary>Pushes account state: `{"type":"account","kind":"online"|"guest"|"none","name":"…"}`.</summary>
    public void PostAccount(string kind, string name)
    {
        Post(new { type = HostMessage.Account, kind, name });
    }

    /// <summary>Pushes the server list: `{"type":"servers","list":[…],"selected":"…"}`.</summary>
    public void PostServers(object list, string? selectedId)
    {
        Post(new { type = HostMessage.Servers, list, selected = selectedId });
    }

    /// <summary>Pushes one server's measured reachability: `{"type":"ping","id":"…","ms":67 or null}`.</summary>
    public void PostPing(string id, int? ms)
    {
        Post(new { type = HostMessage.Ping, id, ms });
    }

    /// <summary>Pushes the persisted settings: `{"type":"settings","preferGui":…,"language":"…",…}`.</summary>
    public void PostSettings(bool preferGui, string language, bool showDevServers, bool useConsoleMenu)
    {
        Post(new { type = HostMessage.Settings, preferGui, language, showDevServers, useConsoleMenu });
    }

    /// <summary>Pushes the sign-in state: `{"type":"signIn","state":"…","message":"…"}`.</summary>
    public void PostSignIn(string state, string message = "")
    {
        Post(new { type = HostMessage.SignIn, state, message });
    }

    /// <summary>Pushes the control-panel values: `{"type":"gameSettings","settings":{…}}`.</summary>
    public void PostGameSettings(object settings)
    {
        Post(new { type = HostMessage.GameSettings, settings });
    }

    /// <summary>Pushes the token-to-text table for the bundled UI: `{"type":"i18n","lang":"…","t":{…}}`.</summary>
    public void PostI18n(string lang, object table)
    {
        Post(new { type = HostMessage.I18n, lang, t = table });
    }

    /// <summary>Pushes the UI composition's render scale (`{"type":"scale","value":0.85}`).</summary>
    public void PostScale(double value)
    {
        Post(new { type = HostMessage.Scale, value });
    }

    /// <summary>Shows a transient, non-blocking message: `{"type":"toast","text":"…","level":"info"}`.</summary>
    public void Toast(string text, string level = "info")
    {
        Post(new { type = HostMessage.Toast, text, level });
    }

    /// <summary>Pushes the Studio rows to the bundled UI: `{"type":"studio","worlds":[…],"candidates":[…]}`.</summary>
    public void PostStudio(object worlds, object candidates)
    {
        Post(new { type = HostMessage.Studio, worlds, candidates });
    }

    /// <summary>
    /// Opens a native Open File dialog on the UI thread and completes with the chosen `.zip`
    /// full path, or <c>null</c> on cancel. The file is picked locally, never fetched over a
    /// network and never uploaded.
    /// </summary>
    public Task<string?> PickStudioBundleAsync()
    {
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var form = _form;
        if (form is null || form.IsDisposed)
        {
            return Task.FromResult<string?>(null);
        }

        // The dialog must run on the UI thread; the task completes from there.
        form.BeginInvoke(new Action(() =>
        {
            try
            {
                using var dialog = new OpenFileDialog
                {
                    Title = LauncherLocalization.Get("launcher.studio.importTitle"),
                    Filter = LauncherLocalization.Get("launcher.studio.importFilter") + " (*.zip)|*.zip",
                    CheckFileExists = true,
                    Multiselect = false,
                };
                // ShowDialog blocks the UI thread's message handling until the dialog closes.
                completion.TrySetResult(dialog.ShowDialog(form) == DialogResult.OK ? dialog.FileName : null);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }));
        return completion.Task;
    }

    private void Post(object message)
    {
        // Serialized on the caller's thread; only the post itself is marshalled to the UI thread.
        var json = JsonSerializer.Serialize(message);
        var form = _form;
        var web = _web;
        if (form is null || web is null || form.IsDisposed)
        {
            return;
        }

        try
        {
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(() =>
                {
                    // CoreWebView2 is null before initialization, so messages posted earlier are
                    // dropped, not queued.
                    try { web.CoreWebView2?.PostWebMessageAsJson(json); }
                    catch { }
                }));
            }
            else
            {
                web.CoreWebView2?.PostWebMessageAsJson(json);
            }
        }
        catch
        {
            // Window already gone; nothing to render to.
        }
    }

    private void SetTitle(string title)
    {
        var form = _form;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        try
        {
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(() =>
                {
                    try { form.Text = title; }
                    catch { }
                }));
            }
            else
            {
                form.Text = title;
            }
        }
        catch
        {
        }
    }

    /// <summary>Closes the window from the backend (ui script exit).</summary>
    public void RequestClose()
    {
        var form = _form;
        if (form is null || form.IsDisposed)
        {
            return;
        }

        try
        {
            // Always posted rather than invoked so it is safe from the UI thread inside a web
            // message handler.
            form.BeginInvoke(new Action(() =>
            {
                try { form.Close(); }
                catch { }
            }));
        }
        catch
        {
        }
    }

    // --- ILauncherView ------------------------------------------------------

    public void Initialize()
    {
    }

    public void Banner(string version, string source)
    {
        SetTitle("BrileTec — Launcher");
    }

    public void Section(string title)
    {
        // Sections are a console concept; GUI renders structured phases instead.
    }

    public void Step(string msg)
    {
        Toast(msg, "info");
    }

    public void Info(string msg)
    {
    }

    public void Success(string msg)
    {
        Toast(msg, "info");
    }

    public void Warn(string msg)
    {
        Toast(msg, "warn");
    }

    public void Error(string msg)
    {
        Toast(msg, "error");
    }

    public void Blank()
    {
    }

    public void Option(string key, string label, string? hint = null)
    {
        // Character selection is GUI-picker scope; this no-op keeps the interface complete.
    }

    public void ProgressBar(double fraction)
    {
        PostProgress(fraction);
    }

    public void ProgressBarDone()
    {
        PostProgress(1, done: true);
    }

    /// <summary>The GUI has no console prompt; text entry answers empty.</summary>
    public string Ask(string prompt)
    {
        return string.Empty;
    }

    /// <summary>
    /// Every confirmation the launcher flow asks is answered yes without showing anything.
    /// </summary>
    public bool Confirm(string question)
    {
        // The GUI's confirmations are in-UI, not modal here; assume affirmative.
        return true;
    }

    public void Pause(string? msg = null)
    {
    }

    public void Fatal(Exception ex)
    {
        Toast(LauncherLocalization.Get("launcher.fatal") + " " + ex.Message, "error");
    }

    public void Dispose()
    {
        RequestClose();
        try
        {
            // Waits up to 2 seconds for the message loop to end; the thread is background, so a
            // timeout does not block exit.
            _uiThread?.Join(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }
}
