/*
 * One commission system's result row; figures not applicable or not derivable stay null.
 */
using Lorrazo.Contracts;
namespace Lorrazo.Calc;
public sealed record CommissionColumn(
    CommissionSystem System, decimal JobTotal, decimal? ProfitPctAtClose,
    decimal? GrossProfit, decimal? ShopTake, decimal? NetProfit,
    decimal? SalesmanPct, decimal? Multiplier, decimal? Commission);
