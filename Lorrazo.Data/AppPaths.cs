using System.IO;

namespace Lorrazo.Data;

/// <summary>Where we keep our own files.</summary>
public sealed class AppPaths
{
    /// <summary>Demo mode: same program, everything kept in its own
    /// folder.</summary>
    public static bool Demo { get; set; }

    /// <summary>Which edition this install runs as; "sales" is the sales one.</summary>
    public static string? Wing { get; set; }

    public static bool Sales
    {
        get => Wing == "sales";
        // Clearing Sales empties Wing only when it was "sales"; any other edition, such as
        // "personal", is left alone.
        set => Wing = value ? "sales" : Wing == "sales" ? null : Wing;
    }

    /// <summary>The personal edition: one estimator, no team.</summary>
    public static bool Personal => Wing == "personal";

    public static bool SalesDemo => Demo && Sales;

    /// <summary>
    /// Demo takes precedence, so a sales demo still uses the demo folder.
    /// </summary>
    public static string FolderName => Demo ? "LORRAZO BidWise Demo" : Sales ? "BidWise Sales" : "LORRAZO Estimating";

    /// <summary>The local folder.</summary>
    public static string LocalDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), FolderName);

    public string Root { get; }

    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), FolderName);
        // The fallback applies only to the default Documents location. An explicit root's failure
        // propagates, and a failure in the fallback's own Create also propagates.
        try { Create(); }
        catch (System.Exception) when (root is null)
        {
            // OneDrive or a network folder said no. Fall back to AppData.
            Root = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData), FolderName);
            Create();
        }
    }

    private void Create()
    {
        foreach (var d in new[] { Database, Templates, Logs, Path.Combine(Root, "Users") })
            Directory.CreateDirectory(d);
        // Creating a folder can succeed where writing a file fails. This probe makes such a folder
        // throw here, so the constructor falls back.
        var test = Path.Combine(Root, ".write-test");
        File.WriteAllText(test, "ok");
        File.Delete(test);
    }

    public string Database => Path.Combine(Root, "Database");
    public string Templates => Path.Combine(Root, "Templates");
    public string Logs => Path.Combine(Root, "Logs");
    public string DbFile => Path.Combine(Database, "lorrazo.db");

    /// <summary>Everybody has their own folder. Nobody's saved bid goes into
    /// anybody else's.</summary>
    public static readonly string[] UserSubfolders =
        { "Estimates", "AutoSave", "PDF", "Exports", "Imports", "Outbox" };

    public string UserDir(string username)
    {
        var d = Path.Combine(Root, "Users", Safe(username));
        // The subfolders are recreated on every call; CreateDirectory does nothing for a folder
        // that already exists.
        foreach (var sub in UserSubfolders) Directory.CreateDirectory(Path.Combine(d, sub));
        return d;
    }

    public string UserSub(string username, string sub) => Path.Combine(UserDir(username), sub);

    /// <summary>Each bid's own folder. Made the moment it's asked for, and
    /// named by the bid's unchanging id, so renumbering a bid can never
    /// strand its files.</summary>
    public string EstimateDataDir(string username, System.Guid estimateId)
    {
        // "N" gives 32 hex digits with no hyphens.
        var d = Path.Combine(UserDir(username), "Estimates", estimateId.ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    private static string Safe(string s)
        => string.Concat(s.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
