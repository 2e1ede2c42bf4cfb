/*
 * Immutable record types carry license data: a purchasable plan option, and a license status
 * snapshot that holds a list of those options plus team, computer, lease and handoff details. Two
 * status properties map to short JSON names for System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrazo.Licensing;

/// <summary>
/// The trailing parameters default to null, so callers can leave out regular price, savings and
/// edition. Prices are kept as text.
/// </summary>
public sealed record PlanOption(
    string Id,
    string Label,
    int Months,
    string Price,
    string CheckoutUrl,
    string? RegularPrice = null,
    string? Savings = null,
    string? Edition = null);

public sealed record LicenseStatus
{
    public int V { get; init; }
    /// <summary>
    /// Serialized as "mid" and "iat" rather than by property name.
    /// </summary>
    [JsonPropertyName("mid")] public string MachineId { get; init; } = "";
    [JsonPropertyName("iat")] public DateTimeOffset IssuedAt { get; init; }
    public LicenseState State { get; init; }
    public string Plan { get; init; } = "";
    public string PlanLabel { get; init; } = "";
    public bool AutoRenew { get; init; }
    /// <summary>
    /// Nullable, so a missing end date stays distinct from a default DateTimeOffset.
    /// </summary>
    public DateTimeOffset? PeriodEnd { get; init; }
    public DateTimeOffset? GraceEnd { get; init; }
    public string Email { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public string PortalUrl { get; init; } = "";
    public string UpdatePaymentUrl { get; init; } = "";
    /// <summary>
    /// Empty-array defaults keep Plans and Computers non-null when the JSON omits them.
    /// </summary>
    public IReadOnlyList<PlanOption> Plans { get; init; } = Array.Empty<PlanOption>();
    public string Edition { get; init; } = "";
    public bool SuperMaster { get; init; }
    public bool IsTeam { get; init; }
    public bool SubscriptionCancelled { get; init; }
    public TeamInfo? Team { get; init; }
    public IReadOnlyList<ComputerInfo> Computers { get; init; } = Array.Empty<ComputerInfo>();
    public LeaseInfo? Lease { get; init; }
    public HandoffInfo? Handoff { get; init; }
    public bool RemovedFromTeam { get; init; }
}
