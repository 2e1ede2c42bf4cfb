using System.Text.Json;

namespace Lorrazo.Licensing;

/// <summary>
/// Team-licence membership — the answers behind the program's
/// "seat N of M" display, seat removal countdown, and master
/// role management. All values are immutable snapshots; read
/// next time you want fresh data.
/// </summary>
public sealed record TeamInfo
{
    public string Company { get; init; } = "";      // team licence this computer belongs to
    public int Seats { get; init; }                 // seats the licence pays for
    public int Used { get; init; }                  // seats currently occupied
    public string Role { get; init; } = "";         // "master" or "member"
    public bool IsMaster { get; init; }             // true when running as master (even without coordinating)
    public string MemberId { get; init; } = "";     // this computer's stable member id
    public string MemberName { get; init; } = "";   // this computer's name as the team recorded it
    public int SeatNo { get; init; }                // seat this computer occupies (0 if none)
    public DateTimeOffset? RemoveAt { get; init; }  // UTC deadline if this computer's seat removal is pending
    public string OwnerName { get; init; } = "";
    public string? MasterFrom { get; init; }
    public DateTimeOffset? MasterAt { get; init; }
    /// <summary>
    /// Defaults to null despite the non-nullable type; the null-forgiving initializer only silences
    /// the compiler, so a TeamInfo built without setting Access holds null.
    /// </summary>
    public TeamAccess Access { get; init; } = null!;
    /// <summary>
    /// These JSON values are kept unparsed; null means the property was never set.
    /// </summary>
    public JsonElement? Covers { get; init; }
    public JsonElement? StandIn { get; init; }
    public JsonElement? Out { get; init; }
    public JsonElement? BackupMaster { get; init; }
    public JsonElement? Takeover { get; init; }
}

/// <summary>
/// The access a seat has been granted (master only). The
/// program applies the same capability rules as a direct
/// licence's access list, so restrictions and overrides carry
/// over the moment a computer receives a seat.
/// </summary>
public sealed record TeamAccess
{
    public string Role { get; init; } = "estimator";              // "estimator" or "preparator"
    /// <summary>
    /// Record equality compares these arrays by reference, so two TeamAccess values with the same
    /// areas compare unequal unless they share the same array.
    /// </summary>
    public string[] Areas { get; init; } = Array.Empty<string>(); // work and the non-preparator tools
    /// <summary>
    /// Prices and AiApply default to true, so an object initializer that omits them grants both.
    /// </summary>
    public bool Prices { get; init; } = true;
    public string AcctUntil { get; init; } = "";                  // accounting end date (empty = none)
    public bool AiApply { get; init; } = true;
    public bool Unset { get; init; }                              // no access decided yet
    public string[] Extra { get; init; } = Array.Empty<string>(); // additional permitted capabilities
    public string ExtraUntil { get; init; } = "";                 // those capabilities' end date (empty = none)
}

/// <summary>
/// A computer seen by a member's live view: whether it is
/// this computer, whether it is presently in use, and when it was
/// last seen (null = not seen yet). For the send-license-to-a-
/// member picker.
/// </summary>
public sealed record ComputerInfo(string? Name, bool ThisPc, bool InUse, DateTimeOffset? LastSeen);

/// <summary>
/// This computer's standby lease on another computer: whether
/// it holds one, who is holding the lease it was waiting on,
/// and when that computer was last seen active. For the
/// takeover panel of the standby screen.
/// </summary>
public sealed record LeaseInfo(bool Holder, string? OtherName, DateTimeOffset? OtherLastSeen);
