using System.Text.Json;

namespace Lorrazo.Licensing;

/// <summary>The outcome of a request that returns nothing on success.</summary>
public sealed record LicenseResult(bool Ok, string? ErrorCode = null, string? Message = null)
{
    /// <summary>
    /// Records compare by value, so any new(true) with no code or message equals this.
    /// </summary>
    public static readonly LicenseResult Success = new(true);
}

/// <summary>
/// What a team request answered with.
/// </summary>
public sealed record TeamResult(bool Ok, JsonElement? Data = null, string? ErrorCode = null, string? Message = null);
