/*
 * Hosts a web interface in a borderless WPF window and, separately, raises a chosen windowed
 * process to above-normal priority. Messages from the page come in as JSON objects holding an id,
 * an action and args, and each gets a reply with the same id. Window commands are handled here and
 * every other action goes to the backend. Boost keeps the raised process in static state and
 * starts a second copy of this executable as a watcher, which puts the old priority back if this
 * app exits first. In render mode the window runs its UI checks on its own, writes a results file
 * and shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace MelmeMex;

public class Profile
{
    public string Name { get; set; } = "";
    public string[] Ids { get; set; } = Array.Empty<string>();
}

public static class Boost
{
    /// <summary>
    /// Static state shared by Start, Info and Stop, so only one process is boosted at a time.
    /// </summary>
    static Process? game, watcher;
    static ProcessPriorityClass previous;
    /// <summary>
    /// UTC start ticks of the boosted process, compared again in Stop so a reused PID is never
    /// changed back.
    /// </summary>
    static long start;
    public static void Start(int pid, long expectedStart)
    {
        // Ends any earlier session first, which puts that process's priority back before a new one
        // is raised.
        Stop();
        var process = Process.GetProcessById(pid);
        // A reused PID would point at a different process, so the exact start time in UTC ticks
        // must match the one the caller saw. The app's own process and processes without a main
        // window title are refused. A process that cannot be read or raised is released before the
        // error goes on.
        try
        {
            if (process.Id == Environment.ProcessId || process.StartTime.ToUniversalTime().Ticks != expectedStart
                || string.IsNullOrWhiteSpace(process.MainWindowTitle))
                throw new IOException("The selected process no longer exists or does not have an application window.");
            // The old class is saved before the raise so that Stop and the watcher can put it
            // back.
            previous = process.PriorityClass; start = expectedStart;
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch { process.Dispose(); throw; }
        // Assigned only after the raise works, so a process that was refused is never held in
        // state.
        game = process;
        try
        {
            // The watcher gets, in order, this app's PID, the target PID, the start ticks and the
            // old priority as an int, which Watch reads as args[1] to args[4].
            watcher = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--boost-watch {Environment.ProcessId} {pid} {expectedStart} {(int)previous}")
            { UseShellExecute = false, CreateNoWindow = true }) ?? throw new IOException("Unable to start the session supervisor.");
        }
        catch { Stop(); throw; }
    }
    public static object Info()
    {
        // A process that has exited is released here, so an ended session reports active as false
        // with null pid and name.
        if (game?.HasExited == true) { game.Dispose(); game = null; }
        return new { active = game != null, pid = game?.Id, name = game?.ProcessName };
    }
    public static void Stop()
    {
        // Set only if restoring did not throw; the watcher is killed only in that case, so a
        // failed restore leaves it running to try again once this app exits.
        bool completed = false;
        try
        {
            if (game is { HasExited: false } && game.StartTime.ToUniversalTime().Ticks == start
                && game.PriorityClass == ProcessPriorityClass.AboveNormal)
                game.PriorityClass = previous;
            completed = true;
        }
        finally
        {
            game?.Dispose(); game = null;
            if (watcher != null)
            {
                try { if (completed && !watcher.HasExited) watcher.Kill(); } catch { }
                watcher.Dispose(); watcher = null;
            }
        }
    }
    public static async Task Watch(string[] args)
    {
        try
        {
            // Runs in the watcher process; any parse or lookup failure falls through to the log
            // below.
            using var target = Process.GetProcessById(int.Parse(args[2]));
            long expected = long.Parse(args[3]);
            var original = (ProcessPriorityClass)int.Parse(args[4]);
            // A different start time means the PID now belongs to another process, so nothing is
            // touched.
            if (target.StartTime.ToUniversalTime().Ticks != expected) return;
            try
            {
                // Polls once a second until either process exits; a parent that is already gone
                // throws ArgumentException and goes straight to the restore.
                using var parent = Process.GetProcessById(int.Parse(args[1]));
                while (!parent.HasExited && !target.HasExited) await Task.Delay(1000);
            }
            catch (ArgumentException) { }
            // Restores only when the target is still the same process and still at the boosted
            // class, so a priority the user changed later is left alone.
            if (!target.HasExited && target.StartTime.ToUniversalTime().Ticks == expected
                && target.PriorityClass == ProcessPriorityClass.AboveNormal)
                target.PriorityClass = original;
        }
        catch (Exception ex) { Resources.Log("Game session cleanup: " + ex.Message); }
    }
}

public class BrowserWindow : Window
{
    readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new();
    readonly Backend backend;
    readonly bool render;
    bool closing;
    public BrowserWindow(bool render = false)
    {
        this.render = render;
        // Render mode is passed on to the backend as well as to this window.
        backend = new(this, render);
        Title = "ZENRIVIO Tweaks 2.1"; Width = 1440; Height = 940; MinWidth = 900; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip; Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 10, 15));
        Content = browser; Loaded += LoadedAsync; Closing += ClosingAsync;
        // Backend progress may arrive off the UI thread, and CoreWebView2 must be used on the UI
        // thread, so each post is queued through the Dispatcher.
        backend.Progress = s => Dispatcher.BeginInvoke(new Action(() => Post(new { id = "progress", result = s })));
        using var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MelmeMex.Web.brand-icon.png");
        if (icon != null) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(icon, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
    }

    /// <summary>
    /// Does nothing until the WebView2 core exists, so replies sent before it loads are dropped.
    /// </summary>
    void Post(object value) => browser.CoreWebView2?.PostWebMessageAsJson(MelmeMex.Resources.Json(value));

    async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The folder name is the module version GUID, so each build gets its own copy of the
            // web files.
            string version = assembly.ManifestModule.ModuleVersionId.ToString("N"), webRoot = Path.Combine(MelmeMex.Resources.Root, "web-2.0"), current = Path.Combine(webRoot, version);
            Directory.CreateDirectory(current);
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("MelmeMex.Web.")))
            { using var s = assembly.GetManifestResourceStream(name)!; using var f = File.Create(Path.Combine(current, name[13..])); s.CopyTo(f); }
            // Render mode uses its own profile folder, which keeps test runs apart from normal
            // browser data.
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(MelmeMex.Resources.Root, render ? "webview-tests" : "webview"));
            await browser.EnsureCoreWebView2Async(env);
            var core = browser.CoreWebView2;
            // The host maps to the parent folder, so the version folder appears in the URL path,
            // as in the Navigate call below.
            core.SetVirtualHostNameToFolderMapping("melmemex.local", webRoot, CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = render; core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false;
            core.PermissionRequested += (_, a) => a.State = CoreWebView2PermissionState.Deny;
            core.NewWindowRequested += (_, a) => a.Handled = true;
            core.DownloadStarting += (_, a) => a.Cancel = true;
            // Only pages under the local virtual host may load; every other navigation is
            // cancelled.
            core.NavigationStarting += (_, a) => { if (!a.Uri.StartsWith("https://melmemex.local/", StringComparison.Ordinal)) a.Cancel = true; };
            core.WebMessageReceived += MessageReceived;
            // In render mode any test failure writes the exception to the results file and exits
            // with code 1.
            core.NavigationCompleted += async (_, a) => { if (render && a.IsSuccess) { try { await RenderAll(); } catch (Exception ex) { File.WriteAllText("ui-test-results.txt", ex.ToString()); Application.Current.Shutdown(1); } } };
            core.Navigate($"https://melmemex.local/{version}/index.html");
        }
        catch (Exception ex) { MessageBox.Show(this, "Unable to start the interface. Microsoft Edge WebView2 Runtime is required.\n\n" + ex.Message, Title); Application.Current.Shutdown(1); }
    }

    async void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Stays 0 if parsing fails before the id is read, so those error replies carry id 0.
        long id = 0;
        try
        {
            // Messages from any other origin get no reply at all.
            if (!e.Source.StartsWith("https://melmemex.local/", StringComparison.Ordinal)) return;
            var message = MelmeMex.Resources.Parse(e.WebMessageAsJson);
            id = message.GetProperty("id").GetInt64();
            string action = message.GetProperty("action").GetString()!;
            var args = message.GetProperty("args");
            object result;
            // Window commands are run here; an unknown command is ignored but still answers true.
            if (action == "window")
            {
                string command = args.GetProperty("command").GetString()!;
                switch (command)
                {
                    case "minimize": WindowState = WindowState.Minimized; break;
                    case "maximize": WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; break;
                    case "close": Close(); break;
                    case "drag": if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove(); break;
                }
                result = true;
            }
            else result = await backend.Call(action, args);
            // Success replies have a result field and failures an error field, both keyed by the
            // request id.
            Post(new { id, result });
        }
        catch (Exception ex) { MelmeMex.Resources.Log(ex.Message); Post(new { id, error = ex.Message }); }
    }

    async void ClosingAsync(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set before the final Close below, so that second close is not cancelled again.
        if (closing) return;
        e.Cancel = true;
        // Closing stays cancelled while the backend reports an operation in progress.
        if (backend.IsBusy) { MessageBox.Show(this, "Wait for the current operation to finish before closing the application.", "ZENRIVIO"); return; }
        closing = true;
        // The boost is ended before the GPU session closes. If either throws, the message is
        // shown, but the finally block still disposes the browser and closes the window.
        try { Boost.Stop(); await Gpu.Close(); }
        catch (Exception ex) { MelmeMex.Resources.Log(ex.Message); MessageBox.Show(this, "Hardware session restoration could not be confirmed:\n" + ex.Message, "ZENRIVIO"); return; }
        finally { browser.Dispose(); Close(); }
    }

    async Task RenderAll()
    {
        Directory.CreateDirectory("artifacts");
        // Gives the page two seconds to start, then polls every 200 ms, at most 100 times or about
        // 20 seconds, until the test hook and a heading exist.
        await Task.Delay(2000);
        var results = new List<string>();
        for (int i = 0; i < 100 && await browser.CoreWebView2.ExecuteScriptAsync("Boolean(window.uiTest && document.querySelector('h1'))") != "true"; i++) await Task.Delay(200);
        string[] pages = ["dashboard", "performance", "gaming", "network", "debloat", "privacy", "power", "advanced", "overclocker", "latency", "boost", "presets", "diagnostics", "settings", "history"];
        foreach (string page in pages)
        {
            await browser.CoreWebView2.ExecuteScriptAsync("window.navigate(" + MelmeMex.Resources.Json(page) + "); void 0");
            // The dashboard gets 1000 ms to render and every other page 350 ms before it is
            // checked.
            await Task.Delay(page == "dashboard" ? 1000 : 350);
            string test = await browser.CoreWebView2.ExecuteScriptAsync("window.uiTest()");
            var json = MelmeMex.Resources.Parse(test);
            // A page fails on a catalog count other than 122, on overflow, or on any reported
            // error, and that stops the whole run.
            if (json.GetProperty("catalog").GetInt32() != 122 || json.GetProperty("overflow").GetBoolean() || json.GetProperty("errors").GetArrayLength() > 0)
                throw new IOException("UI verification failed: " + test);
            results.Add("PASS " + test);
            using var image = File.Create(Path.Combine("artifacts", "v2-" + page + ".png"));
            await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
        }
        // Waits up to 120 × 500 ms, or 60 seconds, for pending to reach 0, then goes on even if it
        // never does.
        for (int i = 0; i < 120; i++)
        {
            if (await browser.CoreWebView2.ExecuteScriptAsync("window.uiTest().pending") == "0") break;
            await Task.Delay(500);
        }
        string interaction = await browser.CoreWebView2.ExecuteScriptAsync("window.testInteractions()");
        results.Add(interaction);
        // Polls every 200 ms for the interaction results; a missing result by the 100th try is a
        // timeout.
        for (int i = 0; i < 100; i++)
        {
            string value = await browser.CoreWebView2.ExecuteScriptAsync("window.interactionResults || null");
            if (value != "null")
            {
                var doc = MelmeMex.Resources.Parse(value);
                if (!doc.GetProperty("passed").GetBoolean()) throw new IOException(value);
                results.Add("PASS interactive " + value); break;
            }
            if (i == 99) throw new TimeoutException("UI interaction tests timed out");
            await Task.Delay(200);
        }
        // The anonymous result goes through JSON and back so its properties can be read as a
        // JsonElement.
        var diag = MelmeMex.Resources.Parse(MelmeMex.Resources.Json(await backend.Call("diagnostics", MelmeMex.Resources.Parse("{}"))));
        if (!diag.TryGetProperty("disks", out _) || !diag.TryGetProperty("adapters", out _)) throw new IOException("Incomplete diagnostics");
        results.Add("PASS real read-only diagnostics");
        var latency = await backend.Call("latency", MelmeMex.Resources.Parse("{\"host\":\"127.0.0.1\"}"));
        var latencyDoc = MelmeMex.Resources.Parse(MelmeMex.Resources.Json(latency));
        // The loopback check expects exactly 8 attempts.
        if (latencyDoc.GetProperty("attempted").GetInt32() != 8) throw new IOException("Invalid latency result");
        results.Add("PASS loopback latency " + MelmeMex.Resources.Json(latency));
        File.WriteAllText("ui-test-results.txt", string.Join(Environment.NewLine, results) + "\n15 screens rendered; interactive controls, diagnostics, latency and mutation guard checked. System mutation disabled.");
        Application.Current.Shutdown(0);
    }
}

/// <summary>
/// One stored value: its path, name, a kind code and the data as text.
/// </summary>
public record Setting(string Id, string Path, string Name, int Kind, string Data);
public record Tweak(string Id, string Title, string Category, string Description, string Note, Setting[] Settings);
/// <summary>
/// The state of a value at one moment; Exists false means the value was not there.
/// </summary>
public record ValueState(bool Exists, int Kind, string Data);
/// <summary>
/// Pairs a setting with its earlier state so it can be put back later; Restored records whether
/// that has happened.
/// </summary>
public class Change { public Setting Setting { get; set; } public ValueState Before { get; set; } public bool Restored { get; set; } }
/// <summary>
/// Records one applied batch of tweaks and their changes; each new record starts as Pending with a
/// fresh GUID id and the local creation time.
/// </summary>
public class Journal
{
    public long Sequence { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string Error { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public string[] TweakIds { get; set; } = Array.Empty<string>();
    public List<Change> Changes { get; set; } = new();
}
