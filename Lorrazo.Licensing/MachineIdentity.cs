using System.Security.Cryptography;
using System.Text;

namespace Lorrazo.Licensing;

/// <summary>
/// This computer as the license server knows it: a stable id (a hash of the operating system's
/// machine id, never the raw value) and the name people see in the seat list.
/// </summary>
public static class MachineIdentity
{
    private static readonly Lazy<string> Id = new(() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("LORRAZO machine v1|" + Raw())))[..32].ToLowerInvariant());

    /// <summary>32 hex characters, the same on every run of this computer.</summary>
    public static string GetMachineId() => Id.Value;

    /// <summary>The computer's name.</summary>
    public static string GetMachineName() => Environment.MachineName;

    /// <summary>Windows' MachineGuid, Linux's machine-id, or the computer's name when neither is readable.</summary>
    private static string Raw()
    {
        try
        {
            if (OperatingSystem.IsWindows()
                && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string g
                && g.Length > 0)
            {
                return g;
            }
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } m) return m;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return "name:" + Environment.MachineName;
    }
}
