using Lorrazo.Data;

namespace Lorrazo.Api;

/// <summary>
/// A recovery code for people who forget their password and have no email or phone to fall back on.
/// One per user, kept as a one-way hash like a password is, and shown once when it is made.
/// </summary>
public static class RecoveryKeys
{
    private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";    // no O 0 I 1, someone has to read this off a phone

    private static string FileOf(AppPaths p, string username) => Path.Combine(p.UserDir(username), "recovery.key");

    public static bool Has(AppPaths p, string username) => File.Exists(FileOf(p, username));

    /// <summary>Makes one, stores only its hash, and hands back the plain code once. Making a new one throws the old one away.</summary>
    public static string Issue(AppPaths p, string username)
    {
        // Twelve symbols from a 32-letter alphabet give 32^12 = 2^60 possible codes.
        var chars = new char[12];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Letters[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Letters.Length)];
        // Dashes only aid reading; Normal strips them.
        var code = $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}";
        // The hash covers the normalised form without dashes, so Check must normalise the same
        // way. Writing replaces any earlier key file.
        File.WriteAllText(FileOf(p, username), Passwords.Hash(Normal(code)));
        return code;
    }

    public static bool Check(AppPaths p, string username, string code)
    {
        var f = FileOf(p, username);
        // With no file, no code was issued, so this returns false instead of throwing.
        return File.Exists(f) && Passwords.Verify(Normal(code), File.ReadAllText(f).Trim());
    }

    /// <summary>Someone reads this code off their own letter, and that is never tidy. Case, spaces, a stray dash, 0 for O, 1 for I.</summary>
    private static string Normal(string code) =>
        new string(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()).Replace('0', 'O').Replace('1', 'I');
}
