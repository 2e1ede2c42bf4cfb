using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrazo.Api;

/// <summary>
/// Data lock.
/// A stateless lock over the data, one key per company per area (qbo, field, guest, cal, pay), each
/// derived from the company's key.
///
/// A locked value is one long string that starts with the marker L1:. The wrapping is: 12
/// random bytes that come first, the ciphertext, and a 16 byte tag after it, all in one string.
/// Wrapping is AES-256-GCM.
/// </summary>
public static class DataLock
{
    private const string Prefix = "L1:";

    /// <summary>Every company's keys, the five the front end has an area for.</summary>
    public static readonly string[] KeyAreas = { "qbo", "field", "guest", "cal", "pay" };

    public static readonly string[] Areas =
        { "qbo", "field", "guest", "cal", "cover", "pay" };

    /// <summary>One area's 32-byte key, derived from the company's key.</summary>
    public static byte[] AreaKey(byte[] companyKey, string area) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, companyKey, 32, Array.Empty<byte>(),
            Encoding.UTF8.GetBytes("BidWise lock " + area + " v1"));

    public static string AreaKeyB64(byte[] companyKey, string area) =>
        Convert.ToBase64String(AreaKey(companyKey, area));

    /// <summary>Each area's key for a route, base64, keyed by area; null for a route that has none.</summary>
    public static Dictionary<string, string>? KeysFor(string route, byte[] companyKey)
    {
        // The area is the route text before the first slash, so "pay/refund" gives "pay"; a route
        // with no slash is used whole.
        var area = route[..(route.IndexOf('/') is >= 0 and var i ? i : route.Length)];
        var ours = (area switch
        {
            "qbo" => new[] { "qbo" },
            "field" => new[] { "field" },
            "guest" => new[] { "guest" },
            "cal" => new[] { "cal" },
            "pay" => new[] { "pay" },
            "lock" => KeyAreas,
            _ => null
        });
        // An unknown area gives null, not an empty dictionary, while "lock" gives keys for all
        // five KeyAreas.
        return ours?.ToDictionary(a => a, a => AreaKeyB64(companyKey, a));
    }

    /// <summary>True when the value carries the lock marker.</summary>
    public static bool IsLocked(string? v) => v?.StartsWith(Prefix, StringComparison.Ordinal) == true;
    public static string Seal(byte[] areaKey, string area, object? value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        // A fresh nonce on each call keeps equal values from sealing to equal strings, and GCM
        // must never reuse a nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using var g = new AesGcm(areaKey, 16);
        g.Encrypt(nonce, plain, ct, tag, Aad(area));
        // The layout is nonce(12), ciphertext, tag(16); sealing the number 5 serializes to 1 byte,
        // so the blob is 29 bytes and 40 base64 characters after the marker.
        var blob = new byte[12 + ct.Length + 16];
        nonce.CopyTo(blob, 0);
        ct.CopyTo(blob, 12);
        tag.CopyTo(blob, 12 + ct.Length);
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>Opens one locked value back to the JSON it was seal()ed from. Throws on a tag mismatch.</summary>
    public static JsonElement Open(byte[] areaKey, string area, string value)
    {
        // A value without the marker comes back as a JSON string of itself rather than failing.
        if (!IsLocked(value)) return JsonSerializer.SerializeToElement(value);
        var all = Convert.FromBase64String(value[Prefix.Length..]);
        if (all.Length < 12 + 16) throw new CryptographicException("Not a BidWise locked value.");
        var ct = all.AsSpan(12, all.Length - 12 - 16);
        var pt = new byte[ct.Length];
        using var g = new AesGcm(areaKey, 16);
        g.Decrypt(all.AsSpan(0, 12), ct, all.AsSpan(all.Length - 16, 16), pt, Aad(area));
        using var d = JsonDocument.Parse(pt);
        return d.RootElement.Clone();
    }

    /// <summary>The plain string a sealed one held, or the value as it was if it was never locked. Null in,
    /// null out.</summary>
    public static string? OpenText(byte[] areaKey, string area, string? value)
    {
        if (!IsLocked(value)) return value;
        var e = Open(areaKey, area, value!);
        // A sealed string comes back unquoted, and any other kind comes back as raw JSON, so a
        // sealed null gives "null".
        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText();
    }

    /// <summary>
    /// Seal and Open must build the same bytes here, or every stored value fails its tag check.
    /// </summary>
    private static byte[] Aad(string area) => Encoding.UTF8.GetBytes("BidWise lock " + area);
}
