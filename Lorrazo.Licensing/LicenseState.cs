namespace Lorrazo.Licensing;

/// <summary>Where a seat's license stands, as the server signed it.</summary>
public enum LicenseState
{
    None,
    Trial,
    TrialEnded,
    Active,
    PastDue,
    Disabled,
    Expired,
    /// <summary>The demo's own license.</summary>
    Licensed,
    /// <summary>The free Sales edition.</summary>
    Free,
}

/// <summary>What the program may do under a license.</summary>
public enum AccessMode
{
    Full,
    ReadOnly,
    /// <summary>The trial has ended: only the Estimate Quote still works.</summary>
    Limited,
    /// <summary>The demo while it runs (all functions).</summary>
    Active = Full,
    /// <summary>The demo once it has run out (read-only).</summary>
    Offline = ReadOnly,
}

/// <summary>A bid handed to this seat by a teammate.</summary>
public sealed record HandoffInfo
{
    public string Id { get; init; } = "";
    public int Version { get; init; }
    public string Bid { get; init; } = "";
    public string From { get; init; } = "";
}
