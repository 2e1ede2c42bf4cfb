using System.Security.Cryptography;
using System.Text;

namespace Lorrazo.Api;

// Five wrong passwords holds the door shut for a minute.
public sealed class DevMode
{
    // Salted PBKDF2: the password is not stored.
    const int Rounds = 200_000;
    static readonly byte[] Salt = Convert.FromBase64String("XE0T2fg62r1TH7nTP6I2Yg==");
    static readonly byte[] Hash = Convert.FromBase64String("72AfCy1IFK+/BepZlOZG0bfpyOMZPovHZsK3f8mmL+Q=");
    private int wrong;
    private DateTime waitUntil;

    public static bool IsPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        byte[] h = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Salt, Rounds,
            HashAlgorithmName.SHA256, Hash.Length);
        // The comparison takes the same time wherever the bytes differ, so timing gives no hint of
        // how close a guess was.
        return CryptographicOperations.FixedTimeEquals(h, Hash);
    }

    // Silent on success; throws a UserError if the password is wrong or we are waiting.
    public void Unlock(string password, DateTime now)
    {
        // The wait is checked before the password, so even the right password is refused until it
        // ends.
        if (now < waitUntil)
            throw new UserError("Too many wrong passwords. Try again in " +
                Math.Ceiling((waitUntil - now).TotalSeconds) + " seconds.");
        if (IsPassword(password)) { wrong = 0; return; }
        // The count resets when the wait starts, so five more tries are allowed once the minute
        // passes.
        if (++wrong >= 5) { wrong = 0; waitUntil = now.AddMinutes(1); throw new UserError("Too many wrong passwords. Try again in 1 minute."); }
        throw new UserError("That is not the DEV password.");
    }
}
