/*
 * Holds a fixed catalog of default production rates used as starting values for labor estimating.
 * Each entry pairs a task description with a decimal rate and a unit code. The section comments
 * only group entries by flooring category, so list order is simply declaration order. The catalog
 * is built once, when the class is first used, and is exposed as a read-only list; nothing in this
 * file looks entries up or changes them.
 */
namespace Lorrazo.Contracts;

/// <summary>
/// Default Man Day Rates — units of work per day.
/// </summary>
public static class DefaultManDayRates
{
    /// <summary>
    /// Each rate is per man day in that entry's own unit, so equal numbers mean different volumes
    /// across units: 1000 for "Install VCT - Standard" is in SF, while 150 for the first broadloom
    /// entry is in SY. For example, 2,000 SF of VCT at 1000 per day is 2 man days, and 6 corners at
    /// 6 EACH per day is 1 man day. Descriptions are distinct strings, but near-duplicates such as
    /// "Install Broadloom Carpet &amp; Pad" and "Install Broadloom Carpet - with Pad" share the
    /// rate 200, so a lookup must match the exact text.
    /// </summary>
    public static readonly IReadOnlyList<ManDayRate> All = new List<ManDayRate>
    {
        // ===== CARPET =====
        new("Install Broadloom Carpet - 12' Roll - No PR", 150m, "SY"),
        new("Install Broadloom Carpet - 12' Roll - with PR", 120m, "SY"),
        new("Install Powerbond Carpet - 6' Rolls - No PR", 170m, "SY"),
        new("Install Broadloom Carpet", 250m, "SY"),
        new("Install Broadloom Carpet & Pad", 200m, "SY"),
        new("Install Carpet Tile - Square - Monolithic/QT/Ashlar", 150m, "SY"),
        new("Install Carpet Tile - Planks - Monolithic/Ashlar", 120m, "SY"),
        new("Install Carpet Tile - Entry Mats", 100m, "SY"),

        // ===== RUBBER / ATHLETIC FLOORING =====
        new("Install Rubber Flooring - Sheets", 400m, "SF"),
        new("Install Rubber Flooring - Tiles", 500m, "SF"),
        new("Install Rubber Flooring - Tiles - Interlocking", 450m, "SF"),
        new("Seam Welding Rubber rolls (bricks on seams)", 500m, "LF"),
        new("Seam Welding Rubber rolls (no bricks - simple)", 850m, "LF"),
        new("Seam Welding Rubber - cold welding", 1500m, "LF"),

        // ===== SHEET VINYL / LINOLEUM =====
        new("Install Sheet Vinyl/Lino - Flat laid", 250m, "SY"),
        new("Install Sheet Vinyl/Lino - Integral Flash Coved", 180m, "SY"),
        new("Flash Coving - Integral base @ 4\" high", 400m, "LF"),
        new("Flash Coving - Integral base @ 6\" high", 250m, "LF"),
        new("Flash Coving - Inside corners @ 4\" high", 12m, "EACH"),
        new("Flash Coving - Inside corners @ 6\" high", 10m, "EACH"),
        new("Flash Coving - Outside corners @ 4\" high", 8m, "EACH"),
        new("Flash Coving - Outside corners @ 6\" high", 6m, "EACH"),
        new("Install Cove Stick", 1000m, "LF"),
        new("Install Cap", 1000m, "LF"),
        new("Seam Welding - hot weld - sheet goods", 700m, "LF"),
        new("Seam Welding - cold weld - sheet goods", 1400m, "LF"),
        new("Install Transitions - vinyl", 600m, "LF"),
        new("Install Transitions - metal", 400m, "LF"),
        new("Install Stair Nosing - vinyl", 500m, "LF"),
        new("Install Stair Nosing - metal", 350m, "LF"),

        // ===== VCT / SDT / LVT =====
        new("Install VCT - Standard", 1000m, "SF"),
        new("Install SDT", 1000m, "SF"),
        new("Install LVT - straight, brick/ashlar", 500m, "SF"),
        new("Install LVT - herringbone", 350m, "SF"),

        // ===== BASE =====
        new("Install 2\" Rubber Base", 800m, "LF"),
        new("Install 3\" Rubber Base", 800m, "LF"),
        new("Install 4\" Rubber Base", 800m, "LF"),
        new("Install 6\" Rubber Base", 600m, "LF"),
        new("Install 2\" Millwork Base", 700m, "LF"),
        new("Install 4\" Millwork Base", 1000m, "LF"),
        new("Install 6\" Millwork Base", 500m, "LF"),

        // ===== ADDITIONAL =====
        new("Install Broadloom Carpet - with Pad", 200m, "SY"),
        new("Install LVT", 500m, "SF"),
        new("Install Wood Flooring - straight install", 1200m, "SF"),
        new("Install Wood Flooring - herringbone", 900m, "SF"),
        new("Install Wood Flooring - ashlar/brick", 100m, "SF"),
        new("Install Solid Wood Flooring - nail down", 700m, "SF"),
        new("Install Solid Wood Flooring - glue down", 800m, "SF"),
        new("Install Sports Flooring - rubber sheets", 300m, "SF"),
        new("Install Sports Flooring - wood plates", 300m, "SF"),

        // ===== DEMO =====
        new("Demo Carpet Tile", 500m, "SY"),
        new("Demo VCT", 2000m, "SF"),
        new("Demo Sheet Vinyl", 300m, "SY"),
        new("Demo LVP", 5000m, "SF"),
        new("Demo Wood Flooring (Solid)", 3000m, "SF"),
    };
}
