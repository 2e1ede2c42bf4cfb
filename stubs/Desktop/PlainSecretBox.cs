// STAND-IN for Windows DPAPI (DpapiBox in 007: ProtectedData, scoped to the Windows user), which does
// not exist off Windows. It does not hide anything: a secret is kept as base64 behind a "plain:" mark,
// so it round-trips and text it did not make is refused, the way DpapiBox refuses what is not "dpapi:".
using System.Text;
using Lorrazo.Api;

namespace Lorrazo.Stubs;

/// <summary>A reversible <see cref="ISecretBox"/> for tests and runs off Windows.</summary>
public sealed class PlainSecretBox : ISecretBox
{
    private const string Mark = "plain:";

    public string Protect(string plain) => Mark + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

    public string? Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Mark, StringComparison.Ordinal)) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(stored[Mark.Length..])); }
        catch (FormatException) { return null; }
    }
}
