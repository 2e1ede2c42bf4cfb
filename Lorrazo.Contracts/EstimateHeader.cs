/*
 * Carries the identifying, contact and bid-condition fields of one estimate as plain settable
 * properties, with no validation or logic. Optional text and dates stay null until set, while the
 * choice fields start at "Select" and the status starts at "Draft".
 */
namespace Lorrazo.Contracts;

public sealed class EstimateHeader
{
    public string? BidNumber { get; set; }
    public string? ProjectNumber { get; set; }
    public DateTime? EstimateDate { get; set; }
    public string? Project { get; set; }
    public string? Location { get; set; }
    public string? City { get; set; }
    public string? Salesman { get; set; }
    public string? Initials { get; set; }
    public string? Estimator { get; set; }
    public string? CallidusEstimator { get; set; }
    public string? Company { get; set; }
    public string? Contact { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }

    // Bid/proposal details
    public DateTime? BidDueDate { get; set; }
    public string? Sections { get; set; }
    public string? Addendums { get; set; }
    public string? Architect { get; set; }
    public string? InteriorDesigner { get; set; }
    public DateTime? PlanDate { get; set; }
    public string? JobStart { get; set; }
    /// <summary>
    /// These choice fields are plain strings, so any text is accepted and the listed values hold
    /// only if callers keep to them. "Select" marks a field where no choice has been made yet.
    /// </summary>
    public string FobToJobsite { get; set; } = "Select"; // "Select" | "Yes" | "No"
    public string FurnishInstalled { get; set; } = "Select"; // "Select" | "FI" | "FOB"
    public string PrevailingWage { get; set; } = "Select"; // "Select" | "Yes" | "No"
    public string PerformanceBond { get; set; } = "Select"; // "Select" | "Yes" | "No"
    public string TaxExempt { get; set; } = "Select"; // "Select" | "Yes" | "No"
    public string InHouseOrSubs { get; set; } = "Select"; // "Select" | "In House" | "Subs"

    // Status tracking
    public string Status { get; set; } = "Draft"; // "Draft" | "Sent" | "Accepted" | "Declined"
}
