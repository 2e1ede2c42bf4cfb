/*
 * Immutable record pairing a nullable Total with a non-nullable Profit.
 */
namespace Lorrazo.Calc;

public sealed record SubResult(decimal? Total, decimal Profit);
