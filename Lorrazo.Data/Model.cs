using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Lorrazo.Calc;

namespace Lorrazo.Data;

public sealed class Payment
{
    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens; only the first 10 are kept.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public decimal Amount { get; set; }
    /// <summary>The day the money was received / the check was dated — yyyy-MM-dd.</summary>
    public string Date { get; set; } = "";
    public string Method { get; set; } = "Check";   // Check · Card
    public string? Ref { get; set; }                 // check number / card auth
    public string? Note { get; set; }
    /// <summary>Who the payment arrived from, when that isn't the purchaser on the bid.
    /// Blank means the purchaser paid themselves.</summary>
    public string? By { get; set; }
    /// <summary>The invoice this money was applied to.</summary>
    public string? Inv { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// Local clock time, not UTC.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    public decimal? Fee { get; set; }
    public decimal? CardFee { get; set; }
    /// <summary>The bank record it's been matched to — blank while it hasn't.</summary>
    public string? Clear { get; set; }
}

/// <summary>PBKDF2 password hashing, built on framework BCL — offline, no vendored packages.
/// Format: pbkdf2$iterations$base64salt$base64hash.</summary>
public static class Passwords
{
    /// <summary>
    /// Every hash records its own count and Verify uses that count, so changing this affects only
    /// hashes made afterwards.
    /// </summary>
    const int Iterations = 210000;

    public static string Hash(string password)
    {
        // A fresh 16-byte salt per call, so one password never hashes to the same string twice.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Derive(password, salt, Iterations, 32);
        // Gives "pbkdf2$210000$<salt>$<key>", the four parts Verify splits on '$'.
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string stored)
    {
        var p = stored.Split('$');
        // Only a wrong part count or prefix returns false; a count or base64 part that doesn't
        // parse throws from its parse call.
        if (p.Length != 4 || p[0] != "pbkdf2") return false;
        int it = int.Parse(p[1]);
        var salt = Convert.FromBase64String(p[2]);
        var want = Convert.FromBase64String(p[3]);
        // The key is derived at the stored key's length, so keys of any length verify.
        // FixedTimeEquals takes the same time wherever the first byte differs.
        return CryptographicOperations.FixedTimeEquals(Derive(password, salt, it, want.Length), want);
    }

    internal static byte[] Derive(string password, byte[] salt, int iterations, int length)
    {
        // The string overload encodes the password as UTF-8, and the fallback encodes it the same
        // way, so both routes produce the same bytes.
        try { return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length); }
        catch (CryptographicException) { return Manual(System.Text.Encoding.UTF8.GetBytes(password), salt, iterations, length); }
    }

    /// <summary>PBKDF2 written out by hand: block = HMAC(password, salt || i), then chain.</summary>
    internal static byte[] Manual(byte[] pwd, byte[] salt, int iterations, int length)
    {
        using var hmac = new HMACSHA256(pwd);
        var output = new byte[length];
        // Message is salt followed by a 4-byte block index.
        var msg = new byte[salt.Length + 4];
        Buffer.BlockCopy(salt, 0, msg, 0, salt.Length);
        int block = 1, off = 0;
        while (off < length)
        {
            // Big-endian block index, counting from 1.
            msg[msg.Length - 4] = (byte)(block >> 24);
            msg[msg.Length - 3] = (byte)(block >> 16);
            msg[msg.Length - 2] = (byte)(block >> 8);
            msg[msg.Length - 1] = (byte)block;
            var u = hmac.ComputeHash(msg);
            // t keeps the XOR of every round; with iterations of 1 or less it is just the first
            // HMAC.
            var t = (byte[])u.Clone();
            for (int i = 1; i < iterations; i++)
            {
                // Each round hashes the previous round's output, not the salt.
                u = hmac.ComputeHash(u);
                for (int j = 0; j < t.Length; j++) t[j] ^= u[j];
            }
            // The last block is cut short. With SHA-256's 32-byte blocks, length 32 takes one
            // block and length 40 takes 32 + 8. Length 0 returns an empty array.
            int take = Math.Min(t.Length, length - off);
            Buffer.BlockCopy(t, 0, output, off, take);
            off += take;
            block++;
        }
        return output;
    }

    /// <summary>
    /// The upper bound is exclusive, so 0–999999, zero-padded: 4217 becomes "004217".
    /// </summary>
    public static string SixDigitCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
}

/// <summary>Permanent codes for price-book lines and their contacts, and the
/// customer-facing bid number.</summary>
public static class PermanentIds
{
    const string Contact = "CT";
    /// <summary>
    /// Only these kinds get codes; Stamp and Backfill leave every other kind alone.
    /// </summary>
    static readonly Dictionary<string, string> Prefix = new()
    {
        ["ci.gc"] = "GC",
        ["ci.other"] = "OTH",
        ["sub"] = "SUB",
    };

    /// <summary>The customer-facing bid number — BID-, the initials, then the number.</summary>
    public static string BidId(string initials, string bidNumber) => $"BID-{initials}-{bidNumber}";

    /// <summary>The bid number with a suffix appended.</summary>
    public static string CoId(string initials, string bidNumber, string suffix) =>
        $"BID-{initials}-{bidNumber}{suffix}";

    /// <summary>Fill in whatever this line doesn't have yet and leave what it does.</summary>
    public static void Stamp(LorrazoDb db, PriceBookRow row, string oldText)
    {
        // Nothing changes when the kind has no prefix or the text is not a JSON object.
        if (!Prefix.TryGetValue(row.Kind, out var prefix) || Parse(row.Text) is not { } obj) return;

        var old = Parse(oldText);
        // The code in the new text wins, then the code from the old text, then a new one. Width 4
        // gives "GC-0007".
        var code = Str(obj["code"]) ?? Str(old?["code"]) ?? Next(db, prefix, 4, row);
        obj["code"] = code;

        // A contact without a code is matched to the stored entry by name. First match.
        var stored = (old?["contacts"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        // When contacts is absent or not an array, this empty array is never attached, so no
        // contacts are written.
        var list = obj["contacts"] as JsonArray ?? new JsonArray();
        foreach (var c in list.OfType<JsonObject>())
            if (Str(c["code"]) is null)
                c["code"] = Str(stored.FirstOrDefault(x => string.Equals(Str(x["name"])?.Trim(),
                    Str(c["name"])?.Trim(), StringComparison.OrdinalIgnoreCase))?["code"])
                    ?? Next(db, Contact, 5, row, pending: obj);

        // Always written back, in compact form, even when nothing was filled in.
        row.Text = obj.ToJsonString();
    }

    /// <summary>One-shot for catalogues that existed before permanent ids: walk every row,
    /// number whatever is unnumbered, write back only what changed.</summary>
    public static int Backfill(LorrazoDb db)
    {
        var kinds = Prefix.Keys.ToList();
        int changed = 0;
        // Row ids fix the order numbers are handed out in. ToList finishes the read before Stamp
        // runs Next's queries.
        foreach (var r in db.PriceBook.Where(p => kinds.Contains(p.Kind)).OrderBy(p => p.Id).ToList())
        {
            var before = r.Text;
            Stamp(db, r, before);
            if (r.Text != before) changed++;
        }
        // One save at the end. Codes issued earlier in the loop are still counted, because Next
        // reads the tracked, unsaved instances.
        if (changed > 0) db.SaveChanges();
        return changed;
    }

    /// <summary>Next counter for this prefix: one past the highest issued.</summary>
    static string Next(LorrazoDb db, string prefix, int width, PriceBookRow current,
        JsonObject? pending = null)
    {
        var kinds = Prefix.Keys.ToList();
        // Local supplies added rows not yet saved and the query supplies rows never loaded.
        // Tracked rows come back as the same instances, so Distinct drops the duplicates and their
        // in-memory text is what counts.
        var source = db.PriceBook.Local.Where(p => kinds.Contains(p.Kind))
            .Concat(db.PriceBook.Where(p => kinds.Contains(p.Kind)).AsEnumerable()).Distinct();
        int max = 0;
        foreach (var r in source)
        {
            // The row being stamped is read from the object in progress, so two new contacts on
            // one row get consecutive codes, not the same one.
            var obj = r == current && pending != null ? pending : Parse(r.Text);
            if (obj == null) continue;
            IEnumerable<string?> codes = prefix == Contact
                ? (obj["contacts"] as JsonArray)?.OfType<JsonObject>().Select(c => Str(c["code"])) ?? []
                : [Str(obj["code"])];
            foreach (var c in codes)
                if (c is not null && c.StartsWith(prefix + "-"))
                    if (int.TryParse(c.AsSpan(prefix.Length + 1), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var n))
                        max = Math.Max(max, n);
        }
        // Width is a minimum: a max of 41 gives "GC-0042", and 9999 gives "GC-10000". With none
        // issued, numbering starts at 1.
        return prefix + "-" + (max + 1).ToString(new string('0', width), System.Globalization.CultureInfo.InvariantCulture);
    }

    static JsonObject? Parse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Malformed JSON, or JSON that isn't an object, reads as no object.
        try { return JsonNode.Parse(json) as JsonObject; } catch { return null; }
    }

    /// <summary>
    /// Only a non-blank JSON string counts, so a numeric or whitespace code is treated as missing
    /// and replaced.
    /// </summary>
    static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
}

/// <summary>Key/value settings, per user or global (userId null = global default, user row overrides).</summary>
public sealed class SettingsService(LorrazoDb db)
{
    /// <summary>
    /// The user's row wins, then the global row (UserId null). Passing no user reads only the
    /// global row.
    /// </summary>
    public string? Get(string key, Guid? user = null) =>
        (user is null ? null :
            db.Settings.FirstOrDefault(s => s.UserId == user && s.Key == key)?.Value)
        ?? db.Settings.FirstOrDefault(s => s.UserId == null && s.Key == key)?.Value;

    /// <summary>Same as the one above. Declared so a user's id keeps reading the text: without it,
    /// <c>Get(key, user.Id)</c> would bind to the typed <see cref="Get{T}(string, T)"/> below.</summary>
    public string? Get(string key, Guid user) => Get(key, (Guid?)user);

    public void Set(string key, string value, Guid? user = null)
    {
        // With a null user this finds and writes the global row. Each call saves at once.
        var row = db.Settings.FirstOrDefault(s => s.UserId == user && s.Key == key);
        if (row == null) db.Settings.Add(new SettingRow { UserId = user, Key = key, Value = value });
        else row.Value = value;
        db.SaveChanges();
    }

    /// <summary>Every key at a prefix whose value is, ignoring case, the one given.
    /// Ordered by row id, which is insertion order.</summary>
    public List<string> KeysWithValue(string prefix, string value, Guid? user = null) =>
        db.Settings.Where(s => s.UserId == user && s.Key.StartsWith(prefix) && s.Value != null)
            .OrderBy(s => s.Id).Select(s => new { s.Key, s.Value }).AsEnumerable()
            .Where(s => string.Equals(s.Value, value, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Key).ToList();

    /// <summary>An app-wide setting as a number; 0 when absent or not a number.</summary>
    public decimal GetDecimal(string key) => GetDecimal(key, 0);

    /// <summary>
    /// Parsed with invariant culture and NumberStyles.Any, so "1,234.5" reads as 1234.5 whatever
    /// the machine's culture.
    /// </summary>
    public decimal GetDecimal(string key, decimal fallback, Guid? user = null) =>
        decimal.TryParse(Get(key, user), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Written in invariant culture so GetDecimal reads it back unchanged.
    /// </summary>
    public void SetDecimal(string key, decimal v, Guid? user = null) =>
        Set(key, v.ToString(System.Globalization.CultureInfo.InvariantCulture), user);

    /// <summary>Stored as 1/0. Absent is the caller's call rather than this class's:
    /// some flags default on and some default off.</summary>
    public bool GetBool(string key, bool fallback, Guid? user = null)
    {
        var v = Get(key, user);
        // Only exactly "1" is true: "0", "true" and "yes" all read false.
        return v == null ? fallback : v == "1";
    }

    /// <summary>An app-wide flag that is off unless set.</summary>
    public bool GetBool(string key) => GetBool(key, false);

    /// <summary>An app-wide setting read as <typeparamref name="T"/> (a Guid, a number, a date…);
    /// the fallback when it is absent or does not read as one.</summary>
    public T Get<T>(string key, T fallback)
    {
        // Reads the global value only; there is no per-user form.
        var v = Get(key);
        if (string.IsNullOrWhiteSpace(v)) return fallback;
        // A nullable T such as int? is converted with its underlying type's converter.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Only format, argument and not-supported failures fall back; any other exception
        // propagates.
        try { return (T)System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(v.Trim())!; }
        catch (Exception e) when (e is FormatException or ArgumentException or NotSupportedException) { return fallback; }
    }

    public void SetBool(string key, bool v, Guid? user = null) =>
        Set(key, v ? "1" : "0", user);

    /// <summary>Tax settings, read fresh out of settings on every call rather than cached.</summary>
    public decimal SalesTaxPct => GetDecimal("tax.sales_pct", 8);
    /// <summary>
    /// Per-cent values are whole numbers of per cent, so 8 means 8%.
    /// </summary>
    public decimal LaborTaxPct => GetDecimal("tax.labor_pct", 0);
    public bool IncludeLaborTax => GetBool("tax.include_labor", false);
    public bool UseVat => GetBool("tax.use_vat", false);

    // Defaults for a new bid.
    public decimal BondPct => GetDecimal("defaults.bond_pct", 1);
    public decimal ContingencyPct => GetDecimal("defaults.contingency_pct", 0);
    public decimal BurdenPct => GetDecimal("defaults.burden_pct", 3.5m);
    /// <summary>What the bond, contingency and burden lines are printed as. Falls back
    /// to the standard names when blank.</summary>
    public string BondName => Name("names.bond", "Performance Bond");
    public string ContingencyName => Name("names.contingency", "Contingency");
    public string BurdenName => Name("names.burden", "Burden");
    /// <summary>
    /// The value is trimmed; whitespace alone falls back to the standard name.
    /// </summary>
    string Name(string key, string fallback) => Get(key) is { } v && v.Trim().Length > 0 ? v.Trim() : fallback;
    public decimal LaborGp => GetDecimal("defaults.labor_gp", 20);
    public decimal MaterialGp => GetDecimal("defaults.material_gp", 25);
    public decimal VarianceFlagPct => GetDecimal("defaults.variance_flag_pct", 2);

    /// <summary>The firm's name as the customer knows it, with a placeholder until it is set.</summary>
    public string CompanyName => Get("company.name") ?? "Your Company Name";

}
