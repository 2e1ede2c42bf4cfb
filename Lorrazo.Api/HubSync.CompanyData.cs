using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

/// <summary>The company data sync: one locked file per area in the company folder, holding the last version of each point, who made it, and when.
/// We keep a hash of what each point was after our last dealing with it, so a round can tell which side changed it.</summary>
public sealed partial class HubSync
{
  private readonly AppCore core;
  private byte[]? key;

  public const string Auto = "auto", Manual = "manual";
  public const string FileExt = ".cfelock";
  private const string CoveredWhy = "Covered by", BackWhy = "Back with";
  public const string LockedType = "lorrazo-company-locked";
  public const string TeamFileExt = ".cfeteam", VendorFileExt = ".cfevendors";
  /// <summary>
  /// A setting key containing any NeverSync entry, in any case, never travels.
  /// </summary>
  private static bool Syncable(string key) => !NeverSync.Any(x => key.Contains(x, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Null hashes to the empty string, the same value a missing folder record and a never-seen point
  /// give, so "absent" compares equal everywhere. The hash keeps the first 16 hex characters of the
  /// SHA-256 of the UTF-8 text.
  /// </summary>
  private static string Hash(string? s) => s == null ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..16];

  /// <summary>The one stamp a change is dated by: local time, without a zone marker.</summary>
  private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
  /// <summary>
  /// An unreadable, empty or null-parsing setting yields the default, so a damaged value restarts
  /// that state empty instead of failing the round.
  /// </summary>
  private T Json<T>(string key, T d) { try { var s = core.Settings.Get(key); return string.IsNullOrEmpty(s) ? d : System.Text.Json.JsonSerializer.Deserialize<T>(s, ApiHost.Json) ?? d; } catch { return d; } }
  private void SetJson(string key, object? v) => core.Settings.Set(key, v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, ApiHost.Json));

  /// <summary>Every point this area holds right now, as (current text, name to show).</summary>
  private Dictionary<string, (string Text, string Name)> LocalRecs(SyncArea a)
  {
    // Ids are "kind|name" for rows and "set|key" for company-wide settings; ApplyLocal and
    // AreaOfId split them at the first '|'.
    var one = new Dictionary<string, (string, string)>();
    foreach (var k in a.Kinds)
    {
      // A kind written as paper:<owner> reads paper rows and keeps only those whose text carries
      // that owner; the owner is whatever follows the six-character prefix. Rows with null text
      // are left out, and a later kind overwrites an earlier entry with the same id.
      var kind = k.StartsWith("paper:") ? "paper" : k;
      var owner = k.StartsWith("paper:") ? k[6..] : null;
      foreach (var r in core.Db.PriceBook.Where(p => p.Kind == kind).AsEnumerable())
        if (r.Text != null && (owner == null || r.Text.Contains("\"owner\":\"" + owner + "\""))) one[kind + "|" + r.Name] = (r.Text, NameOf(r.Text));
    }
    // Only settings with no user (company-wide ones) that pass Syncable and map to this very area
    // are listed.
    foreach (var s in core.Db.Settings.Where(s => s.UserId == null).Select(s => new { s.Key, s.Value }).AsEnumerable()
               .Where(s => Syncable(s.Key) && AreaOfId("set|" + s.Key) == a.Id)) one["set|" + s.Key] = (s.Value, s.Key);
    return one;
  }

  private static string NameOf(string json)
  {
    try
    {
      using var d = JsonDocument.Parse(json);
      if (d.RootElement.ValueKind != JsonValueKind.Object) return "";
      // When the JSON has an ownerId, "name" is preferred over "company". The first string
      // property found wins, and non-object or unparsable text gives "".
      foreach (var f in d.RootElement.TryGetProperty("ownerId", out _) ? new[] { "name", "company" } : new[] { "company", "name", "quoteNumber" })
        if (d.RootElement.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
    }
    catch (JsonException) { }
    return "";
  }

  private void ApplyLocal(string id, string? text)
  {
    // The id must hold a '|'; the kind is everything before the first one, so a name may itself
    // contain '|'.
    var kind = id[..id.IndexOf('|')]; var name = id[(id.IndexOf('|') + 1)..];
    if (kind == "set") { core.Settings.Set(name, text); return; }
    var row = core.Db.PriceBook.FirstOrDefault(p => p.Kind == kind && p.Name == name);
    // Null text means removal; removing a row that is already gone does nothing.
    if (text == null) { if (row != null) { core.Db.PriceBook.Remove(row); core.Db.SaveChanges(); } return; }
    if (row == null) { row = new PriceBookRow { Kind = kind, Name = name }; core.Db.PriceBook.Add(row); }
    row.Text = text; core.Db.SaveChanges();
  }

  /// <summary>Where an area's locked file lives in the company folder; paper files travel in their own subfolder beside it.</summary>
  private string AreaPath(string area) => Path.Combine(CompanyFolder, "_company", area + FileExt);
  private string FilesDir => Path.Combine(CompanyFolder, "_company", "files");

  private AreaFile? ReadArea(byte[] k, string area)
  {
    var path = AreaPath(area);
    // A missing file is an empty area rather than a failure, so the first machine can create it.
    if (!File.Exists(path)) return new AreaFile { Area = area };
    // Any read, access, unlock or parse failure returns null, and SyncCompany then skips the area
    // for the round without writing over it.
    try
    {
      var text = File.ReadAllText(path);
      // The "bb" area is locked under BoardKey(k) unless sales-linked; WriteArea must pick the
      // same key. The "company:" + area label must also match on both sides.
      if (area == "bb" && !SalesLinked)
      {
        // Read under the board key first; a file still locked with the plain key is read with that and marked, so the next write moves it over.
        try { return System.Text.Json.JsonSerializer.Deserialize<AreaFile>(HubCrypto.UnlockText(HubCrypto.BoardKey(k), text, "company:" + area), ApiHost.Json); }
        catch (System.Security.Cryptography.CryptographicException) { }
        // OldKey makes SyncCompany treat the area as dirty, so it is written back under the board
        // key this round.
        var map = System.Text.Json.JsonSerializer.Deserialize<AreaFile>(HubCrypto.UnlockText(k, text, "company:" + area), ApiHost.Json); if (map != null) map.OldKey = true; return map;
      }
      return System.Text.Json.JsonSerializer.Deserialize<AreaFile>(HubCrypto.UnlockText(k, text, "company:" + area), ApiHost.Json);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
  }

  private void WriteArea(byte[] k, AreaFile f)
  {
    var path = AreaPath(f.Area);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // The temp name carries the machine name so two machines writing into the shared folder at
    // once do not share a temp file. The real file is only replaced once the new text is fully
    // written.
    var tmp = path + ".tmp-" + Environment.MachineName;
    var key = f.Area == "bb" && !SalesLinked ? HubCrypto.BoardKey(k) : k;
    File.WriteAllText(tmp, HubCrypto.LockText(key, System.Text.Json.JsonSerializer.Serialize(f, ApiHost.Json), "company:" + f.Area));
    File.Move(tmp, path, overwrite: true);
  }

  /// <summary>Where a paper's own file lives: My Documents\LORRAZO\GC Folders or Sub Folders by owner, or those folders under the data root where there is no My Documents.</summary>
  public static string PapersRoot(string owner, string dataRoot)
  {
    // Off Windows, docs stays empty and the folders sit under the data root.
    var docs = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : "";
    // Any owner other than "gc" goes to Sub Folders.
    var mine = owner == "gc" ? "GC Folders" : "Sub Folders";
    return docs.Length > 0 ? Path.Combine(docs, "LORRAZO", mine) : Path.Combine(dataRoot, mine);
  }

  /// <summary>Sub quotes and papers are the only points that have a file besides their row. Most kinds have no file.</summary>
  private static bool HasFile(string id) => id.StartsWith("subquote|", StringComparison.Ordinal) || id.StartsWith("paper|", StringComparison.Ordinal);

  /// <summary>Where this paper's own file lives on this machine, or null for a kind with no file, a row with none, or a file name that leads out of its folder. A sub quote looks in Sub Quotes, a paper in GC Folders or Sub Folders per owner.</summary>
  private string? LocalFileOf(string id, string text)
  {
    if (!HasFile(id)) return null;
    try
    {
      using var d = JsonDocument.Parse(text);
      if (d.RootElement.ValueKind != JsonValueKind.Object || !d.RootElement.TryGetProperty("file", out var file) || file.ValueKind != JsonValueKind.String) return null;
      var fn = file.GetString()!;
      // The file name comes from the row's own JSON, so it is checked against its folder before
      // use.
      if (id.StartsWith("subquote|")) return WithinFolder(Path.Combine(core.Paths.Root, "Sub Quotes"), fn);
      // A row with no owner is treated as "sub".
      var mine = d.RootElement.TryGetProperty("owner", out var o) ? o.GetString() ?? "sub" : "sub";
      return WithinFolder(PapersRoot(mine, core.Paths.Root), fn);
    }
    catch (JsonException) { return null; }
  }

  /// <summary>The full path of a file name under a folder, or null when the name leads outside that folder.</summary>
  private static string? WithinFolder(string dir, string fn)
  {
    // Both paths are made full and compared with a trailing separator. With root C:\d, "..\d2\x"
    // resolves to C:\d2\x, which does not start with "C:\d\", so it is refused; the folder itself
    // is refused too.
    var root = Path.GetFullPath(dir);
    var full = Path.GetFullPath(Path.Combine(root, fn));
    var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    // Case is ignored on Windows only.
    var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    return full.StartsWith(prefix, cmp) ? full : null;
  }

  /// <summary>Copies this machine's own file up beside the folder's locked files, so the other machines can take it along, but only if the folder's copy is missing or older than ours.</summary>
  private void PushFile(byte[] k, string id, string text)
  {
    var local = LocalFileOf(id, text);
    if (local == null || !File.Exists(local)) return;
    // The folder copy is named by the id with '|' turned into '_'.
    var canFolder = Path.Combine(FilesDir, id.Replace('|', '_') + FileExt);
    try
    {
      // Last-write times from two machines are compared in UTC. A folder copy of the same age or
      // newer stays.
      if (File.Exists(canFolder) && File.GetLastWriteTimeUtc(canFolder) >= File.GetLastWriteTimeUtc(local)) return;
      Directory.CreateDirectory(FilesDir);
      // The "file:" + id label ties the content to its point; PullFile opens with the same label.
      File.WriteAllText(canFolder, HubCrypto.Lock(k, File.ReadAllBytes(local), "file:" + id));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { Log.Information("Paper file {Id} not sent yet: {Msg}", id, ex.Message); }
  }

  /// <summary>Brings the folder's copy of a paper's file down to where this machine keeps it; a machine that already has the file there keeps its own. A file that cannot be written here is logged and left for a later round rather than failing this one.</summary>
  private void PullFile(byte[] k, string id, string text)
  {
    var local = LocalFileOf(id, text);
    // A file already present here is never overwritten.
    if (local == null || File.Exists(local)) return;
    var canFolder = Path.Combine(FilesDir, id.Replace('|', '_') + FileExt);
    if (!File.Exists(canFolder)) return;
    try { Directory.CreateDirectory(Path.GetDirectoryName(local)!); File.WriteAllBytes(local, HubCrypto.Unlock(k, File.ReadAllText(canFolder), "file:" + id)); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
    { Log.Information("Paper file {Id} not brought in yet: {Msg}", id, ex.Message); }
  }

  /// <summary>One round against every area: a point only one side changed goes that way; a point both sides changed goes to the newer change (on a machine's first round, to the folder's), and the version that lost is kept in History. Returns how many changes came in.</summary>
  public int SyncCompany(Lorrazo.Data.UserRow me, byte[] k)
  {
    // With cs.off set to "1" nothing is read or written, not even cs.last.
    if (core.Settings.Get("cs.off") == "1") return 0;
    var seen = Json("cs.seen", new Dictionary<string, string>());       // point -> hash of what it was after our last dealing with it
    var localStamps = Json("cs.local", new Dictionary<string, string>());   // point -> "hash|when" this machine last changed it
    var hist = Json("cs.history", new List<HistoryItem>());      // what came in
    var removed = Json("cs.removed", new List<HistoryItem>());    // what went
    var areaLast = Json("cs.areas", new Dictionary<string, string>());    // area -> "when|who|machine" of its newest change
    var got = 0;
    // Until cs.last is first written at the end of a round, every conflict goes to the folder's
    // version.
    var firstRun = core.Settings.Get("cs.last") == null;
    foreach (var a in SalesLinked ? Areas.Where(x => x.Id == "bb") : Areas)
    {
      var file = ReadArea(k, a.Id);
      // An unreadable area is skipped; its seen entries stay for the next round.
      if (file == null) continue;
      var local = LocalRecs(a);
      var dirty = file.OldKey;
      // Ids seen before are included so a point deleted on either side since the last round is
      // still visited. ToList is needed because the loop changes file.Recs.
      foreach (var u in local.Keys.Union(file.Recs.Keys).Union(seen.Keys.Where(x => AreaOfId(x) == a.Id)).ToList())
      {
        var have = local.TryGetValue(u, out var mine);
        var myHash = have ? Hash(mine.Text) : "";
        file.Recs.TryGetValue(u, out var rec);
        var theirHash = rec?.H ?? "";
        seen.TryGetValue(u, out var last);
        last ??= "";
        var iChanged = myHash != last;
        var theyChanged = theirHash != last;
        // A local change is stamped when first noticed and keeps that stamp while its hash stays
        // the same, so At is when the change was made here, not the latest round.
        if (iChanged && (!localStamps.TryGetValue(u, out var stamp) || !stamp.StartsWith(myHash + "|"))) localStamps[u] = myHash + "|" + Now();
        // myAt is only read below when this machine changed the point, and then the stamp above
        // exists.
        var myAt = localStamps.TryGetValue(u, out var st) ? st[(st.IndexOf('|') + 1)..] : Now();
        if (!iChanged && !theyChanged) continue;
        // Both sides reached the same text: it only becomes the seen value, with no write and no
        // history.
        if (iChanged && theyChanged && myHash == theirHash) { seen[u] = myHash; localStamps.Remove(u); continue; }
        // Stamps are fixed-width, zero-padded local times, so ordinal comparison orders them by
        // time. A tie goes to this machine, and a folder record with no time loses to any stamp.
        // On a first round the folder always wins a conflict.
        var mineWins = iChanged && (!theyChanged || !firstRun && string.CompareOrdinal(myAt, rec?.At ?? "") >= 0);
        // History keeps the losing version: the folder's when this machine wins, this machine's
        // otherwise. Old is null when the loser was a removal.
        if (iChanged && theyChanged)
          hist.Insert(0, new HistoryItem
          {
            Id = u, Area = a.Id, Name = have ? mine.Name : rec?.Name,
            Old = mineWins ? rec?.T : have ? mine.Text : null,
            At = mineWins ? rec?.At ?? "" : myAt,
            By = mineWins ? rec?.By : me.FullName,
            Why = "older change"
          });
        if (mineWins)
        {
          // A point removed here becomes a record with null text and empty hash, left in the
          // folder so other machines learn of the removal; it is only written when the folder
          // still has text.
          if (have) { file.Recs[u] = new Rec { T = mine.Text, H = myHash, At = myAt, By = me.FullName, Pc = Environment.MachineName, Name = mine.Name }; PushFile(k, u, mine.Text); }
          else if (rec != null && rec.T != null) file.Recs[u] = new Rec { T = null, H = "", At = myAt, By = me.FullName, Pc = Environment.MachineName, Name = rec.Name };
          dirty = true;
          seen[u] = myHash;
        }
        else
        {
          // A local point dropped because the folder holds a removal goes to Removed, so
          // RestoreRemoved can bring it back.
          if (rec?.T == null && have) removed.Insert(0, new HistoryItem { Id = u, Area = a.Id, Name = mine.Name, Old = mine.Text, At = rec?.At ?? Now(), By = rec?.By, Why = "removed" });
          // The paper's file is brought in before its row, so the row never points at a file that
          // is not here yet.
          if (rec?.T != null) PullFile(k, u, rec.T);
          ApplyLocal(u, rec?.T);
          got++;
          seen[u] = theirHash;
        }
        // Once a point is settled either way its local stamp is no longer needed.
        localStamps.Remove(u);
      }
      // Removals are kept in the folder for 30 days, so every machine gets to see them.
      var cut = DateTime.Now.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
      // Removal records older than 30 days leave both the folder and seen. A machine still holding
      // such a point afterwards sees it as new and sends it back up.
      foreach (var gone in file.Recs.Where(x => x.Value.T == null && string.CompareOrdinal(x.Value.At, cut) < 0).Select(x => x.Key).ToList())
      {
        file.Recs.Remove(gone);
        seen.Remove(gone);
        dirty = true;
      }
      if (dirty) WriteArea(k, file);
      // Removal records count when picking the area's newest change.
      var newest = file.Recs.Values.OrderByDescending(x => x.At, StringComparer.Ordinal).FirstOrDefault();
      if (newest != null) areaLast[a.Id] = $"{newest.At}|{newest.By}|{newest.Pc}";
    }
    var cut30 = DateTime.Now.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    SetJson("cs.seen", seen);
    SetJson("cs.local", localStamps);
    SetJson("cs.areas", areaLast);
    // Newest entries sit first, so Take keeps the latest 300.
    SetJson("cs.history", hist.Take(300).ToList());
    // Removals are kept 30 days, up to 500. An At shorter than 10 characters cannot be dated and
    // is kept.
    SetJson("cs.removed", removed.Where(x => string.CompareOrdinal(x.At, cut30) >= 0 || x.At.Length < 10).Take(500).ToList());
    // Written only after every area, so firstRun holds for the whole first round.
    core.Settings.Set("cs.last", Now());
    if (got > 0)
    {
      Log.Information("Company data sync brought in {Count} changes", got);
      // Stored as "when|count".
      core.Settings.Set("cs.in", Now() + "|" + got.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    return got;
  }

  /// <summary>The area a point belongs to: a setting by its key or key prefix, a row by its kind.</summary>
  private static string AreaOfId(string id)
  {
    var kind = id[..id.IndexOf('|')]; var name = id[(id.IndexOf('|') + 1)..];
    // A setting matches an exact key before any prefix, and the first area in Areas order wins. No
    // match gives "".
    if (kind == "set")
      return Areas.FirstOrDefault(a => a.Keys.Contains(name))?.Id
        ?? Areas.FirstOrDefault(a => a.Prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal)))?.Id ?? "";
    // Every paper row maps to the first area holding any paper: kind, whatever its owner.
    return Areas.FirstOrDefault(a => a.Kinds.Any(x => x == kind || kind == "paper" && x.StartsWith("paper:")))?.Id ?? "";
  }

  /// <summary>The state of the sync for the settings page: each area with its count, its points not yet sent, and its newest change, plus recent history and removals.</summary>
  public object CompanySyncInfo()
  {
    var seen = Json("cs.seen", new Dictionary<string, string>());
    var last = Json("cs.areas", new Dictionary<string, string>());
    var on = core.Settings.Get("cs.off") != "1";
    var areas = Areas.Select(a =>
    {
      var local = LocalRecs(a);
      // Pending counts local points whose hash differs from seen, plus seen points gone here whose
      // seen hash is not empty. An empty seen hash is a removal already settled.
      var pending = local.Count(x => !seen.TryGetValue(x.Key, out var h) || h != Hash(x.Value.Text))
        + seen.Keys.Count(x => AreaOfId(x) == a.Id && !local.ContainsKey(x) && seen[x].Length > 0);
      // ElementAtOrDefault tolerates a value with fewer than three parts.
      var parts = last.TryGetValue(a.Id, out var s) ? s.Split('|') : null;
      return new
      {
        a.Id, a.Name, a.What, Count = local.Count, Pending = pending,
        LastAt = parts?[0], LastBy = parts?.ElementAtOrDefault(1), LastPc = parts?.ElementAtOrDefault(2)
      };
    }).ToList();
    return new
    {
      On = on, Last = core.Settings.Get("cs.last"), Folder = CompanyFolder, FolderReachable, KeyReady,
      Machine = Environment.MachineName, Areas = areas,
      History = Json("cs.history", new List<HistoryItem>()).Take(50),
      Removed = Json("cs.removed", new List<HistoryItem>()).Take(100)
    };
  }

  public void RestoreRemoved(string id)
  {
    var removed = Json("cs.removed", new List<HistoryItem>());
    // The first entry for the id is the newest removal.
    var item = removed.FirstOrDefault(r => r.Id == id) ?? throw new UserError("That record is no longer in Removed.");
    // The restore only writes locally; the next round sees it as a local change and sends it.
    ApplyLocal(id, item.Old);
    removed.Remove(item);
    SetJson("cs.removed", removed);
  }

  public void RestoreHistory(string id, string at)
  {
    // The entry is matched by id and time and stays in History; a null Old removes the point.
    var item = Json("cs.history", new List<HistoryItem>()).FirstOrDefault(r => r.Id == id && r.At == at) ?? throw new UserError("That change is no longer in History.");
    ApplyLocal(id, item.Old);
  }

  /// <summary>Who covers for whom: id -> name of the one covering.</summary>
  private Dictionary<string, string> CoverMap
  {
    get
    {
      // Unparsable JSON reads as an empty map.
      try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(core.Settings.Get("hub.coverOf") ?? "{}") ?? new Dictionary<string, string>(); }
      catch { return new Dictionary<string, string>(); }
    }
    // An empty map clears the setting rather than storing "{}".
    set => core.Settings.Set("hub.coverOf", value.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(value));
  }

  public Dictionary<string, string> CoveringAll() => CoverMap;

  /// <summary>
  /// The map is keyed by N(id).
  /// </summary>
  public string? CoveringFor(Guid id) => CoverMap.TryGetValue(N(id), out var name) ? name : null;

  private void SetCovering(string id, string? name)
  {
    var map = CoverMap;
    // Removing an id that is not there returns without rewriting the setting.
    if (name == null) { if (!map.Remove(id)) return; }
    else map[id] = name;
    CoverMap = map;
  }
}
