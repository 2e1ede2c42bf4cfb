/*
 * Holds the filters, sort and paging for a bid list; by default it sorts by date, descending,
 * fifty to a page, starting at page one.
 */
using Lorrazo.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Lorrazo.Data;

public sealed class BidQuery
{
    public string? Search { get; set; }
    public string? Status { get; set; }
    public string? Salesman { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool IncludeIgnored { get; set; }
    public string Sort { get; set; } = "date";
    public bool Desc { get; set; } = true;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
