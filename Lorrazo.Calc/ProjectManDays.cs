namespace Lorrazo.Calc;

/// <summary>Installing man-days: MatQty divided by the quantity one man-day installs; blank when
/// either is missing or the rate is zero.</summary>
public static class ProjectManDays
{
    /// <summary>
    /// Zero rate returns null instead of throwing DivideByZeroException; 120 qty at 40 per man-day
    /// gives 3.
    /// </summary>
    public static decimal? ManDays(decimal? matQty, decimal? qtyPerManDay)
        => matQty is not null && qtyPerManDay is not null && qtyPerManDay != 0 ? matQty / qtyPerManDay : null;
}
