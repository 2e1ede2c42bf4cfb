namespace Lorrazo.App;

/// <summary>The program's build label, as startup.log records it.</summary>
public static class App
{
    /// <summary>
    /// Read on each use, so it always matches AppCore's label.
    /// </summary>
    public static string Build => Lorrazo.Api.AppCore.VersionLabel;
}
