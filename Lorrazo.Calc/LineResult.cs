/*
 * Immutable result record for one line; every amount except FreightAmount is nullable and may be
 * null.
 */
namespace Lorrazo.Calc;

public sealed record LineResult(
    decimal? AtticTotal,
    decimal? RollTotal,
    decimal? MatQty,
    decimal? LaborSub,
    decimal? LaborTotal,
    decimal? MatSub,
    decimal? MatTotal,
    decimal? LineTotal,
    decimal FreightAmount
);
