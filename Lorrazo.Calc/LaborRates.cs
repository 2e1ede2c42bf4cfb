/*
 * Prices labor per hour and per day from a base rate chosen by in-house or sub and standard or
 * prevailing wage, times a time multiplier, and converts a labor cost to man-days.
 */
namespace Lorrazo.Calc;
public sealed class LaborRates
{
    public static readonly string[] Times = { "Regular", "Overtime", "Weekend", "Double Time" };
    public static readonly string[] Wages = { "Standard Wage", "Prevailing Wage" };

    public decimal InHouseStandard   { get; set; } = 65;
    public decimal InHousePrevailing { get; set; } = 80;
    public decimal SubStandard       { get; set; } = 70;
    public decimal SubPrevailing     { get; set; } = 85;
    public decimal OvertimeMult      { get; set; } = 1.5m;
    public decimal WeekendMult       { get; set; } = 1.5m;
    public decimal DoubleTimeMult    { get; set; } = 2.0m;
    public decimal HoursPerDay       { get; set; } = 8m;

    /// <summary>
    /// Trimmed, case-sensitive match; Regular and unrecognised text give 1.
    /// </summary>
    public decimal Multiplier(string time) => time.Trim() switch
    {
        "Overtime"    => OvertimeMult,
        "Weekend"     => WeekendMult,
        "Double Time" => DoubleTimeMult,
        _             => 1m
    };

    /// <summary>
    /// With defaults, in-house prevailing overtime is 80 × 1.5 = 120 per hour, 960 per day.
    /// </summary>
    public decimal HourlyRate(bool inHouse, bool prevailing, string time)
        => (inHouse ? (prevailing ? InHousePrevailing : InHouseStandard)
                    : (prevailing ? SubPrevailing    : SubStandard)) * Multiplier(time);

    public decimal DailyRate(bool inHouse, bool prevailing, string time)
        => HourlyRate(inHouse, prevailing, time) * HoursPerDay;

    public decimal? PayableManDays(decimal jobLaborCost, bool inHouse,
                                   bool prevailing, string time)
    {
        decimal daily = DailyRate(inHouse, prevailing, time);
        // Null when the daily rate is zero; 1920 at 960 per day is 2 man-days.
        return daily == 0 ? null : jobLaborCost / daily;
    }
}
