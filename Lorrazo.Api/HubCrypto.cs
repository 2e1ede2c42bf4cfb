using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrazo.Api;

/// <summary>
/// AES-GCM locking under a company key K, plus the schemes that move K
/// between parties without a password:
///   * Locking data under K (AES-GCM, bound to a caller-chosen label).
///   * Wrapping K for the holder of another party's PUBLIC key with
///     ECDH-P256 + HKDF and AES-GCM; the holder opens it with its PRIVATE key.
///   * Locking K under a typed supervisor code (PBKDF2 + AES-GCM).
///   * Sealing a code for the vendor's public key.
/// </summary>
public static class HubCrypto
{
    public const int Iterations = 200_000;

    // Labels separating the two key uses of one ECDH pair: wrapping COMPANY
    // keys vs sealing the EMERGENCY (supervisor-code) key — neither wrap can
    // open as the other.
    private const string WrapInfo = "LORRAZO company key v1";
    private const string EmergencyInfo = "LORRAZO emergency key v1";

    public sealed record KeyPair(string Public, string Private);

    // ───── Symmetric (company key K) ─────
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>The secret derived from a company key with HKDF.</summary>
    public static byte[] BoardKey(byte[] companyKey) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256, companyKey, 32, info: Encoding.UTF8.GetBytes("BidWise Sales board v1"));

    public static string Lock(byte[] key, byte[] plain, string bound)
    {
        var iv = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length]; var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(iv, plain, ct, tag, Encoding.UTF8.GetBytes(bound));
        // The blob is a version byte 1, a 12-byte IV, the ciphertext and a 16-byte tag. For
        // example, a 10-byte plaintext gives 1 + 12 + 10 + 16 = 39 bytes before Base64.
        var blob = new byte[13 + ct.Length + 16];
        blob[0] = 1; iv.CopyTo(blob, 1); ct.CopyTo(blob, 13); tag.CopyTo(blob, 13 + ct.Length);
        return Convert.ToBase64String(blob);
    }

    public static byte[] Unlock(byte[] key, string locked, string bound)
    {
        var b = Convert.FromBase64String(locked);
        // 29 bytes is the smallest valid blob, holding an empty plaintext. Checking it first keeps
        // the span slices below in range.
        if (b.Length < 29 || b[0] != 1) throw new CryptographicException("Not a BidWise company copy file.");
        var ct = b.AsSpan(13, b.Length - 29);
        var plain = new byte[ct.Length];
        using var aes = new AesGcm(key, 16);
        // A wrong key, a different `bound` label or any altered byte fails the tag and throws
        // CryptographicException. No plaintext is returned in that case.
        aes.Decrypt(b.AsSpan(1, 12), ct, b.AsSpan(b.Length - 16, 16), plain, Encoding.UTF8.GetBytes(bound));
        return plain;
    }

    public static string LockText(byte[] key, string text, string bound) =>
        Lock(key, Encoding.UTF8.GetBytes(text), bound);
    public static string UnlockText(byte[] key, string locked, string bound) =>
        Encoding.UTF8.GetString(Unlock(key, locked, bound));

    // ───── Two-faced keys (cross-company K) ─────
    public static KeyPair NewPcKey()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new KeyPair(
            Public: Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()),
            Private: Convert.ToBase64String(ecdh.ExportPkcs8PrivateKey()));
    }

    /// <summary>Wrap `companyKey` for the holder of `otherPub`. Returns
    /// the wrapped blob and the ephemeral public key to include for the
    /// recipient.</summary>
    public static (string Wrapped, string EphemeralPub) WrapFor(string otherPub, byte[] companyKey)
    {
        // A fresh ephemeral pair per call gives every wrap its own derived key, even for the same
        // recipient.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var wrap = Lock(Agree(eph, otherPub, WrapInfo), companyKey, "key");
        return (wrap, Convert.ToBase64String(eph.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Unwrap the company key for `myPrivate`, using the wrapper's
    /// ephemeral `wrapperPub` and the opaque `wrapped` blob.</summary>
    public static byte[] UnwrapMine(string myPrivate, string wrapperPub, string wrapped)
    {
        // The curve is taken from the imported PKCS#8 key, not from `Create`.
        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(Convert.FromBase64String(myPrivate), out _);
        return Unlock(Agree(mine, wrapperPub, WrapInfo), wrapped, "key");
    }

    private static byte[] Agree(ECDiffieHellman mine, string otherPub, string info)
    {
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPub), out _);
        // The raw shared secret is never used directly. HKDF with a per-use label turns it into
        // the AES key.
        var shared = mine.DeriveRawSecretAgreement(other.PublicKey);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, info: Encoding.UTF8.GetBytes(info));
    }

    // ───── Emergency supervisor code ─────
    // Generates the code: 24 characters from an alphabet without look-alike
    // characters, shown in groups of four. 120 bits.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string NewCode()
    {
        var raw = RandomNumberGenerator.GetBytes(24);
        var sb = new StringBuilder();
        for (var i = 0; i < 24; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            // 256 is a multiple of 32, so `% 32` picks every alphabet character equally often.
            sb.Append(Alphabet[raw[i] % 32]);
        }
        // The result has 24 characters plus 5 dashes, 29 in total.
        return sb.ToString();
    }

    // The code as typed: case, spaces and dashes do not matter.
    public static string CleanCode(string typed) =>
        new(typed.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // PBKDF2 over the code derives a KEY-ENCRYPTING KEY; the company key is
    // AES-GCM'd under it. A wrong code fails the GCM tag.
    public static CodeLock LockWithCode(string code, byte[] companyKey)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return new CodeLock(
            Salt: Convert.ToBase64String(salt),
            Iter: Iterations,
            Wrapped: Lock(FromCode(code, salt, Iterations), companyKey, "key"));
    }

    /// <summary>Null on a wrong code.</summary>
    public static byte[]? UnlockWithCode(string code, string salt, int iter, string wrapped)
    {
        // This also returns null for a blob that fails the format check, because that throws
        // CryptographicException too. Bad Base64 still throws.
        try { return Unlock(FromCode(code, Convert.FromBase64String(salt), iter), wrapped, "key"); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// `CleanCode` runs before derivation, so the dashed form from `NewCode` and any typed variant
    /// give the same key. A stored count below 100,000 is raised to 100,000, so both sides must end
    /// up with the same effective count.
    /// </summary>
    private static byte[] FromCode(string code, byte[] salt, int iter) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(CleanCode(code)), salt,
            Math.Max(100_000, iter), HashAlgorithmName.SHA256, 32);

    public sealed record CodeLock(string Salt, int Iter, string Wrapped);

    // ───── Code sealed for the vendor ─────
    // ECDH between an ephemeral key and the vendor's public key, AES-GCM under
    // the derived key. Only the holder of the matching private key opens it.
    public static Dictionary<string, object?> SealForLorrazo(string code, string lorrazoPub, string kid)
    {
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var key = Agree(eph, lorrazoPub, EmergencyInfo);
        var iv = RandomNumberGenerator.GetBytes(12);
        var pt = Encoding.UTF8.GetBytes(code);
        var ct = new byte[pt.Length + 16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(iv, pt, ct.AsSpan(0, pt.Length), ct.AsSpan(pt.Length, 16));
        return new Dictionary<string, object?>
        {
            ["v"] = 1, ["kid"] = kid,
            ["epk"] = Convert.ToBase64String(eph.ExportSubjectPublicKeyInfo()),
            ["iv"] = Convert.ToBase64String(iv), ["ct"] = Convert.ToBase64String(ct),
        };
    }

    public static string OpenSealed(Dictionary<string, object?> sealedKey, string lorrazoPrivatePkcs8)
    {
        // The value is a JsonElement when the dictionary was deserialized from JSON, and a plain
        // string when it comes straight from `SealForLorrazo`.
        string S(string k) => sealedKey[k] is JsonElement e ? e.GetString()! : (string)sealedKey[k]!;
        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(Convert.FromBase64String(lorrazoPrivatePkcs8), out _);
        var key = Agree(mine, S("epk"), EmergencyInfo);
        var buf = Convert.FromBase64String(S("ct"));
        // `ct` holds the ciphertext followed by the 16-byte tag, as written by `SealForLorrazo`.
        var pt = new byte[buf.Length - 16];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(Convert.FromBase64String(S("iv")), buf.AsSpan(0, pt.Length), buf.AsSpan(pt.Length), pt);
        return Encoding.UTF8.GetString(pt);
    }
}
