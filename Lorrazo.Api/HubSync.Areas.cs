using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// What the company data sync carries, whose account the bids on this PC belong to, and the
/// shapes the company folder's files are written in.
/// </summary>
public sealed partial class HubSync
{
    /// <summary>The areas of company data kept in step through the company folder, each in its own
    /// locked file: the rows it holds by kind, the settings by key or key prefix.</summary>
    public static readonly List<SyncArea> Areas =
    [
        new() { Id = "company", Name = "Company profile", What = "Company name, address and logo, proposal wording, names, tax, labor rates and estimate defaults",
                Prefixes = ["company.", "proposal.", "names.", "tax.", "labor.", "defaults."] },
        new() { Id = "ci", Name = "Client Info", What = "GCs and other clients, with their contacts",
                Kinds = ["ci.gc", "ci.other"] },
        new() { Id = "subs", Name = "Sub Library", What = "Subcontractors, their quotes and what is asked of them",
                Kinds = ["sub", "subquote"], Prefixes = ["subs."] },
        new() { Id = "papers", Name = "Paperwork", What = "The company's papers for GCs and from subs",
                Kinds = ["paper:gc", "paper:sub"] },
        new() { Id = "tpl", Name = "Templates", What = "Estimate templates",
                Prefixes = ["tpl."] },
        new() { Id = "bb", Name = "Job Bid Board", What = "The bids on the board and its rules",
                Keys = [BidBoard.SettingsKey], Prefixes = [BidBoard.Prefix] },
    ];

    /// <summary>Parts of a setting's key that keep it on this PC: passwords, sign-in tokens and keys
    /// never go into the company folder, whatever area they would fall in.</summary>
    public static readonly string[] NeverSync = ["password", "token", "secret", "oauth", "smtp.", "mail.", "backup.", "hub.", "cs.", "ws.", "lock.", "sync."];

    /// <summary>A won bid is a job; every other status is still a bid.</summary>
    public static bool IsJobStatus(string? status) => string.Equals(status, "Won", StringComparison.OrdinalIgnoreCase);

    // --- whose bids these are ---------------------------------------------------

    /// <summary>Bids that came from this PC's own Personal license before it joined a team.</summary>
    private HashSet<string> PersonalIds
    {
        // The set is stored as a JSON array of ids in N form. No setting reads as an empty set.
        get => JsonSerializer.Deserialize<HashSet<string>>(core.Settings.Get("ws.personal") ?? "[]") ?? new();
        // An empty set removes the setting instead of storing an empty array.
        set => core.Settings.Set("ws.personal", value.Count == 0 ? null! : JsonSerializer.Serialize(value));
    }

    /// <summary>Remembers the account this PC syncs as. When the PC starts syncing as another account,
    /// the bids already here stay with the account they were made under: they are kept out of the new
    /// account's company copy and read-only (<see cref="OtherAccountWhy"/>). During a company move
    /// (<see cref="NoteMoving"/>) they go along with the new account instead.</summary>
    public void NoteAccount()
    {
        var st = core.License?.Current.Status;
        // A team is known by its reference and a Personal license by its email. With neither there
        // is nothing to compare, so nothing is recorded.
        var acct = IsTeam ? TeamRef is { } t ? "team:" + t : null
                 : st?.Email is { Length: > 0 } e ? "personal:" + e : null;
        if (acct == null) return;
        var was = Account;
        // The first account seen is only recorded. Bids are marked only when a remembered account
        // changes to another.
        if (was != null && was != acct)
        {
            // During a company move the bids are not marked, so they follow the new account.
            if (core.Settings.Get("hub.moving") != "1")
            {
                var other = OtherMap;
                var personal = PersonalIds;
                // This is still the previous account's contact, because ws.acctWho is rewritten
                // only further down, and the order matters.
                var who = core.Settings.Get("ws.acctWho") ?? "";
                int n = 0;
                // TryAdd keeps a bid with the account it was first marked for. A bid marked on an
                // earlier switch is neither counted again nor moved to this account.
                foreach (var id in core.Db.Estimates.Where(x => !x.IsSample).Select(x => x.Id).AsEnumerable().Select(N))
                    if (other.TryAdd(id, who))
                    {
                        n++;
                        // A Personal license's bids on a PC that joined a team can be brought into the team's.
                        if (was.StartsWith("personal:", StringComparison.Ordinal) && IsTeam) personal.Add(id);
                    }
                OtherMap = other;
                PersonalIds = personal;
                Log.Information("This PC now syncs as another account; {Count} bids stay with the one they were made under", n);
            }
            // Any account change uses up the move flag, whether or not the flag was set.
            core.Settings.Set("hub.moving", null!);
        }
        core.Settings.Set("ws.acct", acct);
        // Who to ask about this account's bids, should the PC ever sync as another one.
        var admin = IsTeam ? st?.Team?.OwnerName is { Length: > 0 } o ? o : CompanyName : core.User?.FullName ?? "";
        // Stored as admin|phone|email, and Parse in OtherAccountWhy reads it back in that order.
        core.Settings.Set("ws.acctWho", string.Join("|", admin, core.Settings.Get("company.phone") ?? "", st?.Email ?? ""));
    }

    /// <summary>Why a bid belongs to another account than the one this PC syncs as, or null when it is this account's.</summary>
    public string? OtherAccountWhy(Guid id)
    {
        var key = N(id);
        if (!OtherMap.TryGetValue(key, out var v)) return null;
        var (admin, phone, email) = Parse(v);
        // With no name stored, the text reads "another".
        var name = admin.Length > 0 ? admin + "'s" : "another";
        // Empty parts are dropped. With only an email the brackets hold just the email, and with
        // neither the brackets are left out.
        var contact = string.Join(", ", new[] { phone, email }.Where(x => x.Length > 0));
        // A Personal bid gets the Personal wording, whatever contact was stored.
        return PersonalIds.Contains(key)
            ? $"This bid is from {name} LORRAZO BidWise Personal license and is not one of the company's bids yet."
            : $"This bid belongs to {name} LORRAZO BidWise account{(contact.Length > 0 ? " (" + contact + ")" : "")}.";
    }

    /// <summary>Marks a company move as under way: the new account the next round sees takes the bids along.</summary>
    public void NoteMoving(bool moving) => core.Settings.Set("hub.moving", moving ? "1" : null!);

    /// <summary>How many bids on this PC are still from its own Personal license, kept out of the team's bids.</summary>
    public int PersonalBidsHere
    {
        get
        {
            var personal = PersonalIds;
            if (personal.Count == 0) return 0;
            var other = OtherMap;
            // Only bids still on this PC and still kept out are counted. Ids of deleted or already
            // brought-in bids are not.
            return core.Db.Estimates.Where(e => !e.IsSample).Select(e => e.Id).AsEnumerable()
                .Count(g => personal.Contains(N(g)) && other.ContainsKey(N(g)));
        }
    }

    /// <summary>Makes the bids from this PC's Personal license the team's: they open for editing and go up
    /// with the next round. Returns how many came in.</summary>
    public int BringPersonalIn()
    {
        var other = OtherMap;
        var personal = PersonalIds;
        int n = 0;
        foreach (var id in personal)
            if (other.Remove(id)) n++;
        OtherMap = other;
        PersonalIds = new();
        Log.Information("{Count} bids from the Personal license brought into the team's bids", n);
        return n;
    }

    /// <summary>What one lock tick saw: each area's lock, whether the server has more, how many keys were handed on.</summary>
    public sealed partial record LockState(Dictionary<string, (bool locked, bool done)> Areas, bool More, int Handed, JsonElement? Access);
}

/// <summary>A bid in the company folder, sealed with the company key: its details and its estimate.</summary>
public sealed record LockedFile(string Type, int V, string Id, int Version, string? Meta, string Blob);

/// <summary>The company copy could not be reached: nothing is wrong but the connection.</summary>
public sealed class HubOffline : Exception
{
    public HubOffline(string message) : base(message) { }
}

/// <summary>One area of company data the sync keeps in step: the price book kinds it holds
/// ("paper:gc" = papers of that owner) and the settings by exact key or key prefix.</summary>
public sealed class SyncArea
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string What { get; init; } = "";
    /// <summary>
    /// An area sets only some of these lists; the rest stay empty lists, never null.
    /// </summary>
    public List<string> Kinds { get; init; } = [];
    public List<string> Keys { get; init; } = [];
    public List<string> Prefixes { get; init; } = [];
}

/// <summary>An area's locked file in the company folder: the last version of each of its points.</summary>
public sealed class AreaFile
{
    public string Area { get; set; } = "";
    /// <summary>Read under the key the file no longer belongs under; the next write moves it over.</summary>
    [JsonIgnore] public bool OldKey { get; set; }
    public Dictionary<string, Rec> Recs { get; set; } = new();
}

/// <summary>A point's last version: its text (null = removed), hash, when, who, on which PC, and its name.</summary>
public sealed class Rec
{
    /// <summary>
    /// T null marks a removed point.
    /// </summary>
    public string? T { get; set; }
    public string? H { get; set; }
    public string? At { get; set; }
    public string? By { get; set; }
    public string? Pc { get; set; }
    public string? Name { get; set; }
}

/// <summary>A version kept for restoring: one that lost to a newer change, or a point that was removed.</summary>
public sealed class HistoryItem
{
    public string Id { get; set; } = "";
    public string Area { get; set; } = "";
    public string? Name { get; set; }
    public string? Old { get; set; }
    public string At { get; set; } = "";
    public string? By { get; set; }
    public string Why { get; set; } = "";
}
