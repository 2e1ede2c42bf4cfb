namespace Lorrazo.Contracts;

/// <summary>
/// Vendor/subcontractor sub-quote with optional markup.
/// </summary>
public sealed class SubQuote
{
    public string? Name { get; set; }         // vendor/sub name (e.g. "LVT Supply Co")
    public string? QuoteNumber { get; set; }  // quote/PO number
    public decimal? Amount { get; set; }      // quote amount
    /// <summary>
    /// Null means not entered, kept apart from an explicit 0% markup.
    /// </summary>
    public decimal? ProfitPct { get; set; }   // GP markup % (optional)
}
