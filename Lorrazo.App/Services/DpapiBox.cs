/*
 * Encrypts strings with Windows DPAPI for the current user and marks them with a "dpapi:" prefix,
 * which Unprotect requires before decoding.
 */
using System.Security.Cryptography;
using System.Text;
using Lorrazo.Api;

namespace Lorrazo.App.Services;

/// <summary>
/// Windows DPAPI secret protection, scoped to the current user.
/// </summary>
public sealed class DpapiBox : ISecretBox
{
    /// <summary>
    /// Used as extra entropy by both Protect and Unprotect, so changing it makes earlier stored
    /// values fail to decrypt.
    /// </summary>
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("LORRAZO Estimating smtp");

    public string Protect(string plain)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Salt, DataProtectionScope.CurrentUser);
        return "dpapi:" + Convert.ToBase64String(data);
    }

    public string? Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            if (!stored.StartsWith("dpapi:")) return null;
            // 6 is the length of "dpapi:".
            var data = Convert.FromBase64String(stored[6..]);
            var bytes = ProtectedData.Unprotect(data, Salt, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Bad Base64, or data protected by another user or entropy, ends here as null.
            return null;
        }
    }
}
