namespace Lorrazo.Api;

/// <summary>
/// Tells whether the app was launched as the sales edition.
/// <para>
/// Detection uses any one of these: the "--sales" argument, the LORRAZO_SALES=1 environment
/// variable, an executable named "BidWise Sales.exe", or a "bidwise-sales.json" marker
/// file in the application folder.
/// </para>
/// </summary>
public static class SalesMode
{
    public const string MarkerName = "bidwise-sales.json";
    public const string ExeName = "BidWise Sales.exe";
    public const string Title = "LORRAZO BidWise Sales";

    /// <summary>
    /// True for the "--sales" argument, LORRAZO_SALES=1, the sales executable name or the
    /// marker file next to the application.
    /// </summary>
    public static bool Detect(string[] args)
    {
        // The case is ignored, so "--SALES" also counts.
        if (args.Any(a => a.Equals("--sales", StringComparison.OrdinalIgnoreCase))) return true;
        if (Environment.GetEnvironmentVariable("LORRAZO_SALES") == "1") return true;
        // Any failure while looking up the path or the file gives false, so Detect never throws
        // from here.
        try
        {
            if (string.Equals(Path.GetFileName(Environment.ProcessPath), ExeName, StringComparison.OrdinalIgnoreCase))
                return true;
            // Only the file's existence counts. Its content is never read.
            return File.Exists(Path.Combine(AppContext.BaseDirectory, MarkerName));
        }
        catch { return false; }
    }

    // The trial build, recognized by its own executable name. The "--sales" argument
    // and LORRAZO_SALES=1 are honored the same way as in Detect.
    public const string DemoExeName = "BidWise Sales Demo.exe";
    public const string DemoTitle = "BidWise Sales Demo";
    public const string BidWiseUrl = "https://vendor.example";

    public static bool DetectDemo(string[] args)
    {
        // The same flag and variable also make Detect true, so either one alone turns on both
        // modes.
        if (args.Any(a => a.Equals("--sales", StringComparison.OrdinalIgnoreCase))) return true;
        if (Environment.GetEnvironmentVariable("LORRAZO_SALES") == "1") return true;
        try { return string.Equals(Path.GetFileName(Environment.ProcessPath), DemoExeName, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
