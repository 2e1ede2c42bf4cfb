namespace Lorrazo.Licensing;

/// <summary>The PC's make and model in plain words, for support reports.</summary>
public static class PcModel
{
    private static readonly Lazy<string> Model = new(Read);

    /// <summary>For example "Dell Inc. OptiPlex 7090"; "Unknown PC" when the firmware doesn't say.</summary>
    public static string Text => Model.Value;

    private static string Read()
    {
        string? maker = null, model = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
                maker = Microsoft.Win32.Registry.GetValue(bios, "SystemManufacturer", null) as string;
                model = Microsoft.Win32.Registry.GetValue(bios, "SystemProductName", null) as string;
            }
            else if (File.Exists("/sys/class/dmi/id/product_name"))
            {
                model = File.ReadAllText("/sys/class/dmi/id/product_name");
                maker = File.Exists("/sys/class/dmi/id/sys_vendor") ? File.ReadAllText("/sys/class/dmi/id/sys_vendor") : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        model = model?.Trim();
        maker = maker?.Trim();
        if (string.IsNullOrEmpty(model)) return "Unknown PC";
        return string.IsNullOrEmpty(maker) || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? model : maker + " " + model;
    }
}
