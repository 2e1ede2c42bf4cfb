using Lorrazo.Api;
using Lorrazo.Data;
using Lorrazo.App.Services;
using Lorrazo.Licensing;
using System.IO;
using System.Windows;

namespace Lorrazo.App;

public static class Program
{
    // Bring an already-open window to the front.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int cmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    // Reports a demo uninstall to the licence server and notes the result locally.
    private static void DemoUninstalled()
    {
        string saved;
        try
        {
            var state = DemoState.Load();
            using var client = ServerFallbackHandler.Client(TimeSpan.FromSeconds(8));
            var demo = new DemoLicense(state, client, LicenseOptions.Production().ServerUrl);
            // Blocks because Main returns right after. The 8-second client bounds the wait.
            saved = demo.UninstalledAsync(state).GetAwaiter().GetResult();
        }
        catch (Exception e) { saved = "not sent: " + e.Message; }

        try
        {
            Directory.CreateDirectory(AppPaths.LocalDir);
            File.WriteAllText(Path.Combine(AppPaths.LocalDir, "uninstalled.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} BidWise Demo uninstalled: {saved}");
        }
        catch { }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Make sure a failure is on screen and on disk, whichever kind of thread it lands on.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Boot.Crash(e.ExceptionObject as Exception, "unhandled");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        { Boot.Note("Background task error: " + e.Exception.GetBaseException().Message); e.SetObserved(); };

        // The customer app, the demo and the sales copy share this one program.
        // Knowing which is running has to come first.
        AppPaths.Demo = DemoMode.Detect(args);
        // Both flags are read by Boot.Start and the mutex choice below, so they must be set first.
        // Sales is detected differently inside a demo.
        AppPaths.Sales = AppPaths.Demo ? SalesMode.DetectDemo(args) : SalesMode.Detect(args);

        // The uninstaller runs this with --uninstalled: record the removal and stop.
        if (AppPaths.Demo && args.Any(a => a.Equals("--uninstalled", StringComparison.OrdinalIgnoreCase)))
        { DemoUninstalled(); return; }

        // Catch any startup failure instead of closing with no window at all.
        try
        {
        Boot.Start(args);

        const string DemoMutexName = "Local\\LORRAZO BidWise Demo";
        const string SalesMutexName = "Local\\BidWise Sales";
        const string SalesDemoMutexName = "Local\\BidWise Sales Demo";
        // Each variant has its own name, so different variants can run side by side. Only a second
        // copy of the same variant is stopped.
        string mutexName = AppPaths.Demo ? DemoMutexName : AppPaths.Sales ? SalesMutexName : "Local\\LORRAZO Estimating";
        // The sales demo name takes precedence over the choices above.
        if (AppPaths.SalesDemo) mutexName = SalesDemoMutexName;

        // Held until Main returns, that is while the window is open. "Local\" limits it to the
        // current session.
        using var mutex = new Mutex(true, mutexName, out bool firstInstance);
        if (!firstInstance)
        {
            Boot.Note("Already running: showing the open window");
            Boot.Started();
            ShowRunning();
            return;
        }

        // Only one demo copy runs at a time: the demo copies share the same sample company.
        if (AppPaths.Demo && !OtherDemoClosed(args))
        { Boot.Started(); return; }

        // QuestPDF requires a licence type before any document is made.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var paths = new AppPaths();              // %Documents%\CFE Estimating
        AppCore.StartLog(paths);
        Serilog.Log.Information("LORRAZO BidWise {Version} starting", AppCore.VersionLabel);
        Boot.Note("Data folder: " + paths.Root);

        var core = new AppCore(paths, new DpapiBox());

        if (AppPaths.Demo)
            core.License = new DemoLicense(DemoState.Load(), ServerFallbackHandler.Client(TimeSpan.FromSeconds(15)), LicenseOptions.Production().ServerUrl);
        else if (AppPaths.Sales)
            core.License = new SalesLicense(core, ServerFallbackHandler.Client(TimeSpan.FromSeconds(15)),
                LicenseOptions.Production().ServerUrl);
        else
        {
            // A failure leaves core.License null and the app runs without it. HostWindow and the
            // exit handler both check for null.
            try { core.License = new LicenseGateway(new LicenseService(
                LicenseOptions.Production(), ServerFallbackHandler.Client(TimeSpan.FromSeconds(15)))); }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "License service could not start");
                Boot.Note("License service could not start: " + ex.Message);
                // Deliberately no core.License.
            }
        }

        Boot.Note("Database open");
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Boot.Note("UI error: " + e.Exception);
            Serilog.Log.Error(e.Exception, "Unhandled error");
            MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message +
                "\n\nThe details are in Documents\\LORRAZO Estimating\\Logs.", "LORRAZO BidWise", MessageBoxButton.OK, MessageBoxImage.Error);
            // Keeps the app running after a UI error instead of closing.
            e.Handled = true;
        };
        app.Exit += (_, _) =>
        {
            // Return this machine's seat so the customer can move it elsewhere.
            try { core.License?.ReleaseAsync().Wait(TimeSpan.FromSeconds(3)); } catch (Exception ex) { Serilog.Log.Information("Seat release skipped: {Msg}", ex.Message); }
            Serilog.Log.Information("LORRAZO BidWise closed");
            Serilog.Log.CloseAndFlush();
        };

        var window = new HostWindow(core, args);
        Boot.Note("Window created");
        app.Run(window);
        Boot.Note("Application ended");
        }
        catch (Exception ex)
        {
            Boot.Crash(ex, "startup");
        }
    }

    // True when no other demo copy is still running. If one is, ask the user to close it
    // or bring it to the front - two copies would work on the same sample company.
    private static bool OtherDemoClosed(string[] args)
    {
        bool Running(string name)
        {
            // Only whether the mutex exists matters, so the handle is disposed at once. Access
            // denied means it exists, so that counts as running.
            try { if (Mutex.TryOpenExisting(name, out var m)) { m.Dispose(); return true; } }
            catch (UnauthorizedAccessException) { return true; }
            return false;
        }

        // The sales demo waits on the plain demo and the reverse.
        string otherMutex = AppPaths.SalesDemo ? "Local\\LORRAZO BidWise Demo" : "Local\\BidWise Sales Demo";

        // Wait up to the given number of seconds for the other demo to close.
        bool WaitClosed(int seconds)
        {
            // Five checks a second, 200 ms apart: 20 seconds is 100 checks.
            for (int i = 0; i < seconds * 5; i++)
            {
                if (!Running(otherMutex)) return true;
                System.Threading.Thread.Sleep(200);
            }
            return !Running(otherMutex);
        }

        string otherProcess = AppPaths.SalesDemo ? "LORRAZO BidWise Demo" : "BidWise Sales Demo";
        string thisName = AppPaths.SalesDemo ? "BidWise Sales Demo" : "LORRAZO BidWise Demo";

        if (!Running(otherMutex)) return true;
        // Started with --from-demo, the other copy gets up to 20 seconds to close before the user
        // is asked.
        if (args.Any(a => a.Equals("--from-demo", StringComparison.OrdinalIgnoreCase)) && WaitClosed(20)) return true;

        var choice = MessageBox.Show(
            $"{otherProcess} is open.\n\n" +
            $"{thisName} and {otherProcess} share the same sample company, so one of them is open at a time.\n\n" +
            $"Close {otherProcess} and open {thisName}?",
            thisName, MessageBoxButton.YesNo, MessageBoxImage.Question);

        var others = System.Diagnostics.Process.GetProcessesByName(otherProcess);

        if (choice == MessageBoxResult.Yes)
        {
            // CloseMainWindow only asks the other copy to close, and it may first prompt to save.
            // That is why the wait is 60 seconds.
            foreach (var p in others) { try { p.CloseMainWindow(); } catch { } }
            if (WaitClosed(60)) return true;
            MessageBox.Show($"{otherProcess} is still open (it may be asking to save a change). Close it, then open {thisName} again.",
                thisName, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Otherwise bring the open copy to the front.
        foreach (var p in others)
        {
            // Only the first copy that has a window is brought forward; 9 restores a minimized
            // window.
            if (p.MainWindowHandle == IntPtr.Zero) continue;
            ShowWindow(p.MainWindowHandle, 9);           // restore
            SetForegroundWindow(p.MainWindowHandle);
            break;
        }
        return false;
    }

    // Brings the window that is already open forward. Only a copy started from the
    // same file is chosen.
    private static void ShowRunning()
    {
        var self = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
        {
            if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
            // A copy with the same process name started from another file is skipped.
            try { if (!string.Equals(p.MainModule?.FileName, self.MainModule?.FileName, StringComparison.OrdinalIgnoreCase)) continue; }
            catch { /* module path unavailable — take the first candidate */ }
            ShowWindow(p.MainWindowHandle, 9);
            SetForegroundWindow(p.MainWindowHandle);
            return;
        }
    }
}
