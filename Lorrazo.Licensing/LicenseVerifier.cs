using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrazo.Licensing;

/// <summary>
/// Checks what the license server signed. The server sends <c>{ payload, sig }</c>: the payload is
/// base64 of UTF-8 JSON, the signature is ECDSA P-256 with SHA-256 over those JSON bytes (base64,
/// r‖s or DER), made with the key whose SubjectPublicKeyInfo the build carries. Anything that does
/// not verify is refused, whole.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>How the server writes a license status (camelCase, states as names).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>A signed update list older than this is refused (a replayed old list can't hold updates back).</summary>
    private static readonly TimeSpan UpdateMaxAge = TimeSpan.FromDays(30);

    private readonly byte[] spki;

    /// <param name="publicKeySpki">Base64 of the EC P-256 public key's SubjectPublicKeyInfo.</param>
    public LicenseVerifier(string publicKeySpki)
    {
        spki = Convert.FromBase64String(publicKeySpki);
        using var check = Key(); // a wrong key fails here, not on the first check
    }

    /// <summary>The signed JSON bytes, or null when the payload or signature is missing, malformed or wrong.</summary>
    private byte[]? Verify(string? payload, string? sig)
    {
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig)) return null;
        try
        {
            var data = Convert.FromBase64String(payload);
            var s = Convert.FromBase64String(sig);
            using var key = Key();
            var format = s.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
            return key.VerifyData(data, s, HashAlgorithmName.SHA256, format) ? data : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    /// <summary>A signed license status, or null when it does not verify or is not a status.</summary>
    public LicenseStatus? VerifyStatus(string? payload, string? sig)
    {
        if (Verify(payload, sig) is not { } data) return null;
        try { return JsonSerializer.Deserialize<LicenseStatus>(data, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The signed release list (<c>{ releases: [...], iat, exp? }</c>), or null (refused) when the
    /// signature is wrong, there is no releases array, it was issued more than a day ahead of
    /// <paramref name="now"/> or more than <see cref="UpdateMaxAge"/> ago, or its expiry has passed.
    /// </summary>
    public JsonElement? VerifyUpdate(string? payload, string? sig, DateTimeOffset now)
    {
        if (Verify(payload, sig) is not { } data) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("releases", out var rel) || rel.ValueKind != JsonValueKind.Array
                || !r.TryGetProperty("iat", out var iat) || !iat.TryGetDateTimeOffset(out var issued)
                || issued - now > TimeSpan.FromDays(1) || now - issued > UpdateMaxAge)
            {
                return null;
            }
            if (r.TryGetProperty("exp", out var exp) && (!exp.TryGetDateTimeOffset(out var until) || now >= until)) return null;
            return r.Clone();
        }
        catch (JsonException) { return null; }
    }

    private ECDsa Key()
    {
        var k = ECDsa.Create();
        k.ImportSubjectPublicKeyInfo(spki, out _);
        if (k.KeySize != 256) { k.Dispose(); throw new CryptographicException("The license key is not EC P-256."); }
        return k;
    }
}
