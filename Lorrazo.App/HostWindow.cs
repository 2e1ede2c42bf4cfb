using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Lorrazo.Api;
using Lorrazo.App.Services;
using Lorrazo.Data;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Lorrazo.App;

/// <summary>
/// The main window: WebView2 shows the app's page, and every { id, method, args } message the page
/// posts goes to <see cref="ApiHost"/>'s entry; the JSON reply goes back as { id, reply }.
/// The periodic calls the API names run here on timers.
/// </summary>
public sealed class HostWindow : Window
{
    private readonly AppCore core;
    private readonly ApiHost api;
    private readonly WebView2 web = new();
    private readonly List<DispatcherTimer> timers = new();

    public HostWindow(AppCore core, string[] args)
    {
        this.core = core;
        api = new ApiHost(core, new WinHostUi(this));
        Title = AppPaths.Demo ? (AppPaths.Sales ? "BidWise Sales Demo" : "LORRAZO BidWise Demo")
            : AppPaths.Sales ? "BidWise Sales" : "LORRAZO BidWise";
        Width = 1280;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = web;
        Loaded += async (_, _) => await StartAsync();
        ContentRendered += (_, _) => Boot.Started();
        Closed += (_, _) => timers.ForEach(t => t.Stop());
    }

    private async Task StartAsync()
    {
        var data = Path.Combine(AppPaths.LocalDir, "WebView2");
        // The browser profile lives under the local app folder. A null folder selects the
        // installed WebView2 runtime.
        await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, data));
        // The handler is attached before Source is set, so the page's first messages are not
        // missed.
        web.CoreWebView2.WebMessageReceived += async (_, e) => await OnMessage(e.WebMessageAsJson);
        web.Source = new Uri(Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html"));
        Boot.Note("Page loaded");

        if (core.License != null)
        {
            // A licence start failure is only logged, and the window still comes up.
            try { await core.License.InitializeAsync(); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "License start"); }
        }

        // Every also calls each method once at once, so a licence heartbeat, an update check and a
        // backup run at every launch.
        Every(TimeSpan.FromMinutes(5), "license.heartbeat");
        Every(TimeSpan.FromMinutes(2), "hub.tick");
        Every(TimeSpan.FromMinutes(1), "sync.tick");
        Every(TimeSpan.FromDays(1), "upd.check", """{"auto":true}""");
        Every(TimeSpan.FromDays(1), "backup.now", """{"auto":true}""");
    }

    private async Task OnMessage(string message)
    {
        JsonElement id = default;
        string reply;
        try
        {
            using var doc = JsonDocument.Parse(message);
            var m = doc.RootElement;
            // Cloned because the document is disposed when the try block ends, and the id is still
            // needed for the reply.
            id = m.TryGetProperty("id", out var i) ? i.Clone() : default;
            var method = m.GetProperty("method").GetString() ?? "";
            var args = m.TryGetProperty("args", out var a) ? a.GetRawText() : null;
            // mail.compose starts a desktop mail program, so it runs off the UI thread and does
            // not go through ApiHost.
            reply = method == "mail.compose"
                ? JsonSerializer.Serialize(new { opened = await Task.Run(() => Compose(a)) }, ApiHost.Json)
                : await api.CallAsync(method, args);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Bad message from the page");
            // A failure still answers under the same id, so the page's waiting call completes.
            reply = JsonSerializer.Serialize(new { error = ex.Message }, ApiHost.Json);
        }
        // A message without an id gets "id":null.
        var idJson = id.ValueKind == JsonValueKind.Undefined ? "null" : id.GetRawText();
        web.CoreWebView2.PostWebMessageAsJson($$"""{"id":{{idJson}},"reply":{{reply}}}""");
    }

    /// <summary>"Open in my email program": the page's { to, subject, body, file } in a new mail of the
    /// person's own mail program; true when one opened (else a mailto: link and the file's folder).</summary>
    private static bool Compose(JsonElement a)
    {
        // Missing or non-string fields become null, and args that are not an object give all
        // nulls.
        string? S(string name) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return MailClient.Compose(S("to") ?? "", S("subject") ?? "", S("body") ?? "", S("file"));
    }

    /// <summary>Calls <paramref name="method"/> now and then every <paramref name="period"/>, while the window is open.</summary>
    private void Every(TimeSpan period, string method, string? args = null)
    {
        async Task Run()
        {
            // Errors are logged only, so one failing call never stops later ticks.
            try { await api.CallAsync(method, args); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "{Method} on the timer", method); }
        }
        var t = new DispatcherTimer { Interval = period };
        t.Tick += async (_, _) => await Run();
        t.Start();
        timers.Add(t);
        // The first call runs now instead of after one full period.
        _ = Run();
    }
}
