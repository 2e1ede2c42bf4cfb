using System.Collections.Generic;

namespace Lorrazo.Data;

/// <summary>A page of estimate rows and the total count.</summary>
public sealed record BidPage(List<EstimateRow> Rows, int Total);
