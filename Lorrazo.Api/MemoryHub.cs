/*
 * Keeps a team's state in memory and answers every request through one entry point, Call, which
 * refuses offline or non-member callers, hands the action name to Run and turns a HubFail into a
 * failed TeamResult. Run dispatches on the action string, sometimes with a Master guard, to
 * handlers that read and write the shared members, PC, bid and log collections. Some calls depend
 * on earlier ones: create needs the caller's PC from register, put needs create, and undo reads
 * the "handed" log entries that assign writes. Replies are anonymous objects serialized with
 * ApiHost.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

/// <summary>
/// The team's shared memory: members, their computers, the company key,
/// the bids and the log, all kept in this one place.
/// </summary>
public sealed class MemoryHub
{
    /// <summary>
    /// Caller identity sent with each request: MemberId is checked against Members, MachineId keys
    /// the PC table, and Master unlocks the Master-only actions.
    /// </summary>
    public sealed record Who(string MemberId, string Name, string MachineId, bool Master);

    /// <summary>
    /// Call rejects any caller whose id is not here or whose member is Gone, and assign will not
    /// pick a member who is Leaving or Gone.
    /// </summary>
    public readonly List<Member> Members = new();
    /// <summary>
    /// Keyed by machine id; a non-null Wrapped means that PC holds the company key.
    /// </summary>
    private readonly Dictionary<string, Pc> pcs = new();
    /// <summary>
    /// Keyed by the Clean form of the bid id, so every lookup must Clean its input first.
    /// </summary>
    private readonly Dictionary<string, Bid> bids = new();
    /// <summary>
    /// Entries are only ever appended, so each entry's Id is its 1-based position.
    /// </summary>
    public readonly List<Entry> Log = new();
    /// <summary>
    /// The policy action stores only "readonly" or "remove".
    /// </summary>
    public string LeavePolicy { get; set; } = "remove";
    public string? TeamRef { get; set; } = "team-1";
    public string? Company { get; set; } = "Sample Tile Co.";
    public List<string> MergedFrom { get; } = new();

    /// <summary>
    /// Opaque recovery blob, set by create and replaced by newRecovery.
    /// </summary>
    private Dictionary<string, object?>? recovery;
    /// <summary>
    /// Emergency blob from create or the emergency action; null means no emergency key is set.
    /// </summary>
    private Dictionary<string, object?>? emergency;
    /// <summary>
    /// Set by printed to the time of the request and cleared by newRecovery, since a new blob has
    /// not been printed yet.
    /// </summary>
    private string? recoveryPrinted;
    /// <summary>The public key of the company's emergency key — the
    /// private half isn't here.</summary>
    public (string Pub, string Wrap)? EmergencyPub { get; set; }
    /// <summary>While set the hub can't be reached and every call fails
    /// as offline.</summary>
    public bool Offline { get; set; }
    /// <summary>
    /// Null when there is no emergency blob or its "sealed" value is not a dictionary; the indexer
    /// throws if the blob has no "sealed" key.
    /// </summary>
    public Dictionary<string, object?>? EmergencySealed => emergency?["sealed"] as Dictionary<string, object?>;
    /// <summary>
    /// Set once by create and never reset, which makes a second create fail; the key version is
    /// always reported as 1.
    /// </summary>
    private bool made;

    public sealed class Member { public string Id = "", Name = ""; public bool Leaving, Gone; }
    /// <summary>
    /// KeyVer is set to 1 whenever a wrapped key is stored.
    /// </summary>
    private sealed class Pc { public string MemberId = "", Name = "", Pub = ""; public string? Wrapped, WrapperPub; public int? KeyVer; }
    private sealed class Bid
    {
        /// <summary>
        /// Deleted and HiddenBy hold the name of whoever purged or hid the bid, and null means the
        /// bid is not deleted or not hidden.
        /// </summary>
        public string Id = "", Owner = "", OwnerName = "", Author = "", AuthorName = "", UpdatedBy = "";
        /// <summary>
        /// Pending is set by a hand-over and cleared by accept or undo.
        /// </summary>
        public int Version; public DateTime Updated; public bool Pending;
        public string? HandedFrom, HandedBy, HandedAt, HiddenBy, Deleted;
    }
    /// <summary>
    /// Detail holds the JSON text of the note's detail object, and Bids holds how many bids the
    /// entry covers.
    /// </summary>
    public sealed record Entry(int Id, string Action, string Who, string? Detail, int? Bids);

    // The one call the computer makes. Everything it needs comes back,
    // already gated by who's asking.
    public TeamResult Call(Who c, string action, Dictionary<string, object?> args)
    {
        // Offline is checked before anything else, so even non-members get the offline reply.
        if (Offline) return new(false, null, "offline", "Can't reach the BidWise license server.");
        args ??= new();
        var me = Members.FirstOrDefault(m => m.Id == c.MemberId);
        if (me is null || me.Gone)
            return new(false, null, "not_on_team", "This computer is not on a BidWise team.");
        // Only HubFail is turned into a failure result here; any other exception from Run
        // propagates to the caller.
        try { return new(true, JsonSerializer.SerializeToElement(Run(c, action, me, args), ApiHost.Json), null, null); }
        catch (HubFail f) { return new(false, null, f.Code, f.Message); }
    }

    /// <summary>
    /// Carries the error code that Call copies into the failed result.
    /// </summary>
    private sealed class HubFail(string code, string m) : Exception(m) { public string Code = code; }

    /// <summary>
    /// Typed as returning object so it can sit in a return statement or switch arm, but it always
    /// throws.
    /// </summary>
    internal static object Fail(string code, string msg) => throw new HubFail(code, msg);

    /// <summary>
    /// Runs the change, then returns the result of then, or { ok = true } when then is absent or
    /// returns null.
    /// </summary>
    private static object Do(Action act, Func<object?>? then = null)
    { act(); return then?.Invoke() ?? new { ok = true }; }

    /// <summary>
    /// JSON strings are unwrapped and other JSON values become their raw text, so the number 3
    /// gives "3" and true gives "true"; a missing key gives "".
    /// </summary>
    private static string S(Dictionary<string, object?> a, string k) => a.GetValueOrDefault(k) switch
    {
        JsonElement j => j.ValueKind == JsonValueKind.String ? j.GetString()! : j.GetRawText(),
        null => "",
        var v => v.ToString()!
    };

    /// <summary>
    /// A JsonElement that is not an array throws from EnumerateArray, and any other value type
    /// gives an empty list.
    /// </summary>
    private static IEnumerable<string> L(Dictionary<string, object?> a, string k) => a.GetValueOrDefault(k) switch
    {
        IEnumerable<string> s => s,
        JsonElement j => j.EnumerateArray().Select(x => x.GetString()!),
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// "AB-12-cd" becomes "ab12cd", so ids match whatever their dashes or case.
    /// </summary>
    private static string Clean(string id) => id.Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Anything that is not already a dictionary is round-tripped through JSON, so its nested
    /// values come back as JsonElement.
    /// </summary>
    private static Dictionary<string, object?> Obj(object? v) =>
        v as Dictionary<string, object?>
        ?? JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(v, ApiHost.Json))!;

    /// <summary>
    /// A missing "items" serializes as null and deserializes to null, which gives an empty list.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> Items(Dictionary<string, object?> a)
    {
        var v = a.GetValueOrDefault("items");
        return v as IEnumerable<Dictionary<string, object?>>
            ?? JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(JsonSerializer.Serialize(v, ApiHost.Json)) ?? new();
    }

    /// <summary>
    /// Guarded case labels are tried before the unguarded label for the same action, so the
    /// unguarded one only answers callers who failed the guard.
    /// </summary>
    private object Run(Who c, string action, Member me, Dictionary<string, object?> a)
    {
        switch (action)
        {
            case "state": return State(c);

            // Any computer may introduce itself again.
            case "register": return Do(() => pcs[c.MachineId] = new Pc { MemberId = c.MemberId, Name = c.Name, Pub = S(a, "pub") });

            case "create":
                if (!c.Master) return Fail("not_master", "Only your company's Master user can do this.");
                if (made) return Fail("key_exists", "Already made.");
                return Do(() =>
                {
                    // The indexer throws if this machine never registered.
                    var p = pcs[c.MachineId];
                    made = true;
                    p.Wrapped = S(a, "wrapped"); p.WrapperPub = S(a, "wrapperPub"); p.KeyVer = 1;
                    // The indexer throws if args has no "recovery" entry.
                    recovery = Obj(a["recovery"]);
                    emergency = a.GetValueOrDefault("emergency") is { } e ? Obj(e) : null;
                    Note("created_key", c.Name);
                });

            // The check is re-evaluated for each item, so order matters: a Master without a key
            // who lists "self" first stores its own key, and the items after that pass the check;
            // with "self" last, the first other item throws.
            case "wrap":
                return Do(() =>
                {
                    foreach (var it in Items(a))
                    {
                        var m = S(it, "machineId") == "self" ? c.MachineId : S(it, "machineId");
                        // Machines that never registered are skipped without error.
                        if (!pcs.TryGetValue(m, out var p)) continue;
                        // Only a PC that already holds the key may hand it on;
                        // the Master may seed its own.
                        if (pcs.GetValueOrDefault(c.MachineId)?.Wrapped is null && !(c.Master && m == c.MachineId))
                            throw new HubFail("no_key", "This PC does not have the company key yet.");
                        p.Wrapped = S(it, "wrapped"); p.WrapperPub = S(it, "wrapperPub"); p.KeyVer = 1;
                    }
                });

            case "recovery" when c.Master && made:
            {
                // Each "recovery" read copies the stored blob and adds keyVer; only the salt, iter
                // and wrapped entries of the emergency blob go back, and those indexers throw if a
                // key is missing.
                var r = new Dictionary<string, object?>(recovery!) { ["keyVer"] = 1 };
                r["emergency"] = emergency is null ? null : new Dictionary<string, object?>
                    { ["salt"] = emergency["salt"], ["iter"] = emergency["iter"], ["wrapped"] = emergency["wrapped"] };
                return r;
            }
            case "recovery" when c.Master: return Fail("no_key", "Not made.");
            case "recovery": return Fail("not_master", "Master only.");

            // The when guard applies to the whole or-pattern, so all three actions share this
            // Master check.
            case "printed" or "newRecovery" or "emergency" when !c.Master: return Fail("not_master", "Master only.");
            case "printed": return Do(() => recoveryPrinted = DateTime.UtcNow.ToString("o"), () => State(c));
            case "newRecovery": return Do(() => { recovery = Obj(a["recovery"]); recoveryPrinted = null; }, () => State(c));
            // Accepts a boolean true or anything whose S form is "true"; any other value clears
            // the emergency blob.
            case "emergency": return Do(() => emergency = a.GetValueOrDefault("on") is true || S(a, "on") == "true" ? Obj(a["emergency"]) : null, () => State(c));

            case "put":
                return Put(c, a);

            // A Master with an empty or missing ownerId sees all bids and can filter by owner;
            // others see only their own. Deleted and hidden bids are left out.
            case "list":
                return new
                {
                    bids = bids.Values.Where(b => b.Deleted is null && b.HiddenBy is null
                        && (c.Master ? S(a, "ownerId") is not { Length: > 0 } o || b.Owner == o : b.Owner == c.MemberId))
                        .Select(Out).ToList()
                };

            case "deleted":
                if (!c.Master) return Fail("not_master", "Master only.");
                // Lists soft-deleted bids only; hidden is always false in this reply.
                return new { deleted = bids.Values.Where(b => b.Deleted is not null).Select(b => new { bidId = b.Id, hidden = false, deletedBy = b.Deleted }).ToList() };

            case "show" when c.Master:
                return Do(() =>
                {
                    // Ids that match no bid are skipped but still counted in the log entry.
                    var ids = L(a, "bidIds").Select(Clean).ToList();
                    foreach (var id in ids) if (bids.TryGetValue(id, out var b)) b.HiddenBy = null;
                    Note("shown", c.Name, new { ids }, ids.Count);
                });
            case "show":
                return Fail("not_master", "Master only.");
            case "purge" when c.Master:
                // The confirmation must be exactly "DELETE"; the purge only marks bids as deleted,
                // and restore clears that mark.
                if (S(a, "confirm") != "DELETE") return Fail("confirm", "Type DELETE to delete these bids for good.");
                return Do(() =>
                {
                    var ids = L(a, "bidIds").Select(Clean).ToList();
                    foreach (var id in ids) if (bids.TryGetValue(id, out var b)) b.Deleted = c.Name;
                    Note("deleted", c.Name, new { ids }, ids.Count);
                });
            case "purge":
                return Fail("not_master", "Master only.");
            case "restore" when c.Master:
                return Do(() =>
                {
                    var ids = L(a, "bidIds").Select(Clean).ToList();
                    foreach (var id in ids) if (bids.TryGetValue(id, out var b)) b.Deleted = null;
                    Note("restored", c.Name, new { ids }, ids.Count);
                });
            case "restore":
                return Fail("not_master", "Master only.");

            case "undo" when c.Master: return Undo(c, a);
            case "undo": return Fail("not_master", "Master only.");

            case "policy" when c.Master:
                // Any value other than "readonly" sets the policy back to "remove".
                return Do(() => LeavePolicy = S(a, "leavePolicy") == "readonly" ? "readonly" : "remove", () => State(c));
            case "policy":
                return Fail("not_master", "Master only.");

            case "assign": return Assign(c, a);

            case "inbox":
                return new
                {
                    bids = bids.Values.Where(b => b.Owner == c.MemberId && b.Deleted is null && b.HiddenBy is null).Select(Out).ToList()
                };
            case "accept":
                // The assignment inside !(b.Pending = false) clears the flag and evaluates to
                // true, so each of the caller's pending bids is cleared and counted once; a
                // repeated id finds Pending already false and is not counted.
                return new { ok = true, n = L(a, "bidIds").Select(Clean).Count(id => bids.TryGetValue(id, out var b) && b.Owner == c.MemberId && b.Pending && !(b.Pending = false)) };
            case "hide":
                return Do(() =>
                {
                    // An unknown bid, or a non-Master hiding someone else's bid, returns without
                    // change and still replies ok.
                    if (!bids.TryGetValue(Clean(S(a, "bidId")), out var b) || !c.Master && b.Owner != c.MemberId) return;
                    b.HiddenBy = c.Name;
                    Note("hidden", c.Name, new { bidIds = new[] { b.Id }, label = S(a, "label") }, 1);
                });

            case "summary": return Summary();

            // Any member may log a saved or refused file; a bids value that does not parse as an
            // integer is logged as null.
            case "log" when S(a, "kind") is "file" or "refused":
                return Do(() => Note(S(a, "kind") == "file" ? "saved_file" : "refused_file", c.Name,
                    S(a, "detail"), int.TryParse(S(a, "bids"), out var n) ? n : null));
            case "log" when c.Master:
                // Newest first; Entry stores no time, so date is the time of this request.
                return new { entries = Log.AsEnumerable().Reverse().Select(e => new { e.Id, date = DateTime.UtcNow.ToString("o"), e.Action, e.Who, e.Detail, e.Bids }).ToList() };
            case "log":
                return Fail("not_master", "Only your company's Master user can see this list.");

            default: return Fail("not_found", "Unknown action.");
        }
    }

    private object Put(Who c, Dictionary<string, object?> a)
    {
        // Uses HubFail directly instead of Fail because Put returns an anonymous object.
        if (!made) throw new HubFail("no_key", "Your company key has not been made yet.");
        // version must parse as an integer, or int.Parse throws.
        var id = Clean(S(a, "bidId")); var ver = int.Parse(S(a, "version"));
        if (bids.TryGetValue(id, out var b))
        {
            // Checks run in this order: deleted, then ownership, then version; a non-Master
            // writing someone else's bid gets wrong with the owner's name.
            if (b.Deleted is not null) return new { ok = true, status = "deleted" };
            if (b.Owner != c.MemberId && !c.Master) return new { ok = false, wrong = true, name = b.OwnerName };
            // A stored version 3 turns away a put of 3 or less with "older"; only 4 or more is
            // stored.
            if (b.Version >= ver) return new { ok = true, status = "older", version = b.Version };
        }
        else
        {
            // A new bid's first writer becomes both its owner and its author.
            bids[id] = b = new Bid { Id = id, Owner = c.MemberId, OwnerName = c.Name, Author = c.MemberId, AuthorName = c.Name };
        }
        b.Version = ver; b.Updated = DateTime.UtcNow; b.UpdatedBy = c.Name;
        return new { ok = true, version = ver };
    }

    private object Assign(Who c, Dictionary<string, object?> a)
    {
        // The target must be a member who is neither Gone nor Leaving.
        var to = Members.FirstOrDefault(m => m.Id == S(a, "toMemberId") && !m.Gone && !m.Leaving)
            ?? throw new HubFail("no_member", "Pick someone who is on your team.");
        int moved = 0; var ids = new List<string>();
        foreach (var id in L(a, "bidIds").Select(Clean))
        {
            // Unknown bids, deleted bids and bids the target already owns are skipped.
            if (!bids.TryGetValue(id, out var b) || b.Deleted is not null || b.Owner == to.Id) continue;
            if (!c.Master && b.Owner != c.MemberId) continue;
            b.HandedFrom = b.OwnerName; b.HandedBy = c.Name; b.HandedAt = DateTime.UtcNow.ToString("o");
            // The hand-over marks the bid as pending for the new owner and unhides it.
            b.Owner = to.Id; b.OwnerName = to.Name; b.Pending = true; b.HiddenBy = null;
            moved++; ids.Add(id);
        }
        // One log entry per hand-over, by whoever did it; that's what
        // Undo reads back.
        if (moved > 0) Note("handed", c.Name, new { to = to.Name, toId = to.Id, ids }, moved);
        return new { ok = true, n = moved, name = to.Name };
    }

    private object Undo(Who c, Dictionary<string, object?> a)
    {
        // The entry is matched by comparing its Id as text with logId and must be a "handed"
        // entry; its Detail JSON supplies ids and toId.
        var e = Log.FirstOrDefault(x => x.Id.ToString() == S(a, "logId") && x.Action == "handed")
            ?? throw new HubFail("no_entry", "That handover was not found.");
        var d = JsonDocument.Parse(e.Detail!).RootElement;
        int back = 0;
        foreach (var id in d.GetProperty("ids").EnumerateArray().Select(x => x.GetString()!))
        {
            // Only bids the recipient still owns are reverted; any bid handed on since then is
            // left alone.
            if (!bids.TryGetValue(id, out var b) || b.Owner != d.GetProperty("toId").GetString()) continue;
            // Who it's going back to is recorded by NAME at the time, so
            // match on that; failing that it goes back to the author.
            var prev = Members.FirstOrDefault(m => m.Name == b.HandedFrom);
            // When several members share the recorded name the first one wins; when none has it,
            // the bid goes back to its author.
            b.Owner = prev?.Id ?? b.Author; b.OwnerName = prev?.Name ?? b.AuthorName;
            // Clears the hand-over fields but does not restore HiddenBy.
            b.Pending = false; b.HandedAt = b.HandedFrom = b.HandedBy = null;
            back++;
        }
        // Undo is logged even when no bid moved back, and the same entry can be undone again.
        Note("undone", c.Name, new { entry = e.Id }, back);
        return new { ok = true, n = back };
    }

    private void Note(string action, string who, object? detail = null, int? n = null)
    {
        // Id = Count + 1 stays unique only because entries are never removed.
        Log.Add(new Entry(Log.Count + 1, action, who, detail is null ? null : JsonSerializer.Serialize(detail, ApiHost.Json), n));
    }

    // ------------------------------------------------------------------
    // The small shapes the computer reads back.

    private object State(Who c)
    {
        // Builds the caller's view of the key: key is returned only when this PC holds one, and
        // only then does pcPubs list the live members' PCs that still lack a key, so this PC can
        // wrap the key for them.
        var p = pcs.GetValueOrDefault(c.MachineId);
        bool wrapped = p?.Wrapped is not null;
        // Live means neither Gone nor Leaving.
        var live = Members.Where(m => !m.Gone && !m.Leaving).Select(m => m.Id).ToHashSet();
        (string Pub, string Wrap)? e = EmergencyPub;
        return new
        {
            keyExists = made,
            keyVer = made ? 1 : (int?)null,
            master = c.Master,
            memberId = c.MemberId, hasPc = p is not null, myPub = p?.Pub,
            key = wrapped ? new { wrapped = p!.Wrapped, wrapperPub = p.WrapperPub, ver = 1 } : null,
            pcPubs = wrapped
                ? pcs.Where(p => p.Value.Wrapped is null && live.Contains(p.Value.MemberId))
                    .Select(p => new { machineId = p.Key, name = p.Value.Name, pub = p.Value.Pub }).ToList()
                : new(),
            recoveryPrinted, leavePolicy = LeavePolicy,
            team = TeamRef,
            company = Company,
            mergedFrom = MergedFrom,
            emergency = new { has = emergency is not null, pub = (string?)null, by = (string?)null, sealed_ = (string?)null },
            emergencyPub = e is null ? null : new { pub = e.Value.Pub, by = e.Value.Wrap },
            mine = new { bids = bids.Values.Count(b => b.Owner == c.MemberId && b.Deleted is null), latest = (string?)null },
        };
    }

    /// <summary>
    /// Times use the round-trip "o" format; the hand-over time is already stored as such a string.
    /// </summary>
    private static object Out(Bid b) => new
    {
        bidId = b.Id, version = b.Version, owner = b.Owner, ownerName = b.OwnerName, author = b.Author, authorName = b.AuthorName,
        updated = b.Updated.ToString("o"), pending = b.Pending, handedFrom = b.HandedFrom, handedBy = b.HandedBy, handedAt = b.HandedAt,
        hiddenBy = b.HiddenBy
    };

    /// <summary>
    /// Groups visible bids by owner. gone is true when no member has that id, and leaves is set to
    /// now plus 26 days for a member who is leaving.
    /// </summary>
    private object Summary()
    {
        var groups = bids.Values.Where(b => b.Deleted is null && b.HiddenBy is null)
            .GroupBy(b => b.Owner).Select(g =>
            {
                var m = Members.FirstOrDefault(x => x.Id == g.Key);
                return new
                {
                    memberId = g.Key, name = g.First().OwnerName, bids = g.Count(),
                    latest = g.Max(b => b.Updated).ToString("o"),
                    pending = g.Count(b => b.Pending),
                    gone = m is null || m.Gone, leaves = m is { Leaving: true } ? DateTime.UtcNow.AddDays(26).ToString("o") : null
                };
            }).ToList();
        // Looks at every bid, including deleted and hidden ones.
        var latest = bids.Values.OrderByDescending(b => b.Updated).FirstOrDefault();
        return new
        {
            keyExists = made ? DateTime.UtcNow.ToString("o") : null,
            recoveryPrinted, leavePolicy = LeavePolicy,
            emergency = emergency is not null,
            totalBids = groups.Sum(g => g.bids),
            latest = latest is null ? null : new { when = latest.Updated.ToString("o"), by = latest.UpdatedBy, version = latest.Version },
            groups
        };
    }
}
