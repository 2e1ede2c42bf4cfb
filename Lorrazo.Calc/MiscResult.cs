/*
 * Immutable record pairing a nullable Cost and Total with a non-nullable Profit.
 */
namespace Lorrazo.Calc;

public sealed record MiscResult(decimal? Cost, decimal? Total, decimal Profit);
