/*
 * Reads and writes the estimate file as indented camelCase JSON. The file wraps FieldMap's flat
 * field dictionary together with the estimate's id, creator, version, change log, schema number
 * and app version. ToJson and FromJson do the conversion. Save writes a temporary file and then
 * moves it over the target, and Load reads the file and parses it.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorrazo.Contracts;

namespace Lorrazo.Data;

/// <summary>The .lorrazo estimate file: JSON, one sorted entry per field.</summary>
public static class LorrazoFile
{
    /// <summary>The version stamped on a file this build writes.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Takes the assembly's informational version, keeps the text before the first '+', and is
    /// empty when the attribute is absent.
    /// </summary>
    public static readonly string AppVersion =
        (typeof(LorrazoFile).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault()
            as AssemblyInformationalVersionAttribute)?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>
    /// The exact shape on disk. Renaming a property renames its JSON key and breaks reading of
    /// existing files.
    /// </summary>
    private sealed class Dto
    {
        public int SchemaVersion { get; set; }
        public string AppVersion { get; set; } = "";
        public Guid EstimateId { get; set; }
        public string? CreatedBy { get; set; }
        public int Version { get; set; }
        public Dictionary<string, string?> Fields { get; set; } = new();
        public List<ChangeLogEntry> ChangeLog { get; set; } = new();
    }

    /// <summary>
    /// Null properties are left out when writing. On read, names match case-sensitively, so keys
    /// must stay camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string ToJson(EstimateDocument d) => JsonSerializer.Serialize(new Dto
    {
        SchemaVersion = SchemaVersion,
        AppVersion = AppVersion,
        EstimateId = d.Id,
        CreatedBy = d.CreatedBy,
        Version = d.Version,
        // Sorted so a diff between two versions is readable.
        Fields = new SortedDictionary<string, string?>(
            FieldMap.ToFields(d), StringComparer.Ordinal).ToDictionary(k => k.Key, k => k.Value),
        ChangeLog = d.ChangeLog,
    }, Opt);

    public static EstimateDocument FromJson(string json)
    {
        var d = JsonSerializer.Deserialize<Dto>(json, Opt)
            ?? throw new InvalidDataException("Not a .lorrazo file.");
        // A file with no id, or an all-empty one, gets a fresh Guid, which differs on every load.
        var doc = FieldMap.FromFields(d.Fields, d.EstimateId == Guid.Empty ? Guid.NewGuid() : d.EstimateId);
        doc.CreatedBy = d.CreatedBy;
        doc.Version = d.Version;
        // An explicit null change log in the file becomes an empty list.
        doc.ChangeLog = d.ChangeLog ?? new();
        return doc;
    }

    public static void Save(EstimateDocument d, string path)
    {
        // The temporary file sits beside the target, so the move stays on one volume and replaces
        // the old file in a single step. A failed write leaves the old file untouched.
        var tmp = path + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, ToJson(d), new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Reads as UTF-8, and a byte-order mark, if present, is still detected and skipped.
    /// </summary>
    public static EstimateDocument Load(string path)
        => FromJson(File.ReadAllText(path, Encoding.UTF8));

    /// <summary>The name this estimate's file saves as: initials, bid number
    /// and the two-digit version.</summary>
    public static string FileName(EstimateDocument d, string? initials)
        => $"{initials}-{d.Header.BidNumber}-v{d.Version:00}.lorrazo";
}
