/*
 * Carries one change order's amount and profit percentage into commission calculations.
 */
namespace Lorrazo.Calc;
public sealed record CoAdjust(decimal Amount, decimal ProfitPct);
