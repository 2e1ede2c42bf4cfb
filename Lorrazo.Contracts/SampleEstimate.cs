/*
 * Builds a fixed sample flooring estimate in memory. Header supplies the bid and project details.
 * Lines builds the priced line items through the L helper, with Sub, Sub2 and Bold marking each
 * item's indent and emphasis. Sheet wraps those lines with subcontractor quotes, miscellaneous
 * charges, rates, project notes and a commission system. All members are static and share no
 * state, and each call builds new objects, so a caller can edit a result without changing what
 * later calls return.
 */
using System.Collections.Generic;
using System.Linq;
namespace Lorrazo.Contracts
{
    /// <summary>
    /// Line-level percentages are written as fractions, such as .22 for LaborGp or .05 for
    /// AtticPct, while the sheet-level rates in Sheet are written as whole numbers, such as
    /// TaxPct=8M.
    /// </summary>
    public static class SampleEstimate
    {
        /// <summary>
        /// Returns a new header on each call, filled only with fixed placeholder values. No field
        /// depends on the line items or the sheet.
        /// </summary>
        public static EstimateHeader Header() => new()
        {
            BidNumber="123456", ProjectNumber="987654",
            Project="Sample Project - Office Building Addition",
            Location="123 Sample Street",
            City="Anytown, CA 95555",
            Salesman="Alex Rivera", Initials="AR", Estimator="Jordan Lee",
            Company="Sample General Contractor", Contact="Sample Contact",
            Phone="(552) 555-5555", Fax="(552) 444-4444",
            Email="contact@example.com",
            BidDueDate=new System.DateTime(2025,9,7),
            Sections="09630, 09650, 09651", Addendums="1, 2, 3",
            Architect="Sample Architect",
            PlanDate=new System.DateTime(2025,2,3), JobStart="2026",
            FobToJobsite="Yes", FurnishInstalled="Both", PrevailingWage="No",
            PerformanceBond="Yes", TaxExempt="No", InHouseOrSubs="In-House",
            Status="Sent"
        };

        // helper
        internal static LineItem L(string d,decimal? qty,string? u,decimal? attic,decimal? roll,
            decimal? lab,decimal? prep,decimal? lgp,decimal? mat,decimal? fr,
            decimal? pq,decimal? pc,decimal? aq,decimal? ac,decimal? mgp,string? labor) =>
            new LineItem{ Description=d,Qty=qty,Units=u,AtticPct=attic,RollOveragePct=roll,
                LaborCost=lab,PrepLabor=prep,LaborGp=lgp,MatCost=mat,Freight=fr,
                PrepQty=pq,PrepCost=pc,AdhQty=aq,AdhCost=ac,MatGp=mgp,LaborDescription=labor };
        /// <summary>
        /// Changes the item it is given and returns that same instance, so the call can wrap L
        /// directly inside the switch in Lines.
        /// </summary>
        internal static LineItem Sub(LineItem l) { l.IsSubLine=true; return l; }
        /// <summary>
        /// Sets IsSubLine as well as SubLevel 2, so a level-2 item still counts as a sub line. Rows
        /// 29 and 30 use it to sit under row 28, which is itself a Sub line.
        /// </summary>
        internal static LineItem Sub2(LineItem l) { l.IsSubLine=true; l.SubLevel=2; return l; }
        /// <summary>
        /// Sets only Bold. Row 24 uses it on an item whose quantities and costs are all null, so
        /// that row has a description and no figures, and Sub rows 25 and 26 follow it.
        /// </summary>
        internal static LineItem Bold(LineItem l) { l.Bold=true; return l; }

        /// <summary>
        /// Range(18,26) yields the keys 18 through 43, so the list always has 26 entries, and index
        /// i holds key 18+i. For example, key 24 lands at index 6. Only 19 keys have cases. The
        /// other 7 keys (20, 23, 35, 36, 39, 41 and 42) fall to the default arm and become empty
        /// LineItems, so the keyed rows keep their positions. Adding a case past 43 has no effect
        /// unless the count passed to Range is raised to match.
        /// </summary>
        public static List<LineItem> Lines() => Enumerable.Range(18,26).Select(k=>k switch {
            18 => L("CPT-1 SHAW CONTRACT, STYLE TBD, COLOR TBD (24\"x24\" monolithic)",1200,"sy",.05M,null,7,.15M,.22M,25.99M,1.75M,4,25,5,350,.25M,"Install Carpet Tile - Square - Monolithic/QT/Ashlar"),
            19 => L("CPT-2 MILLIKEN, STYLE TBD, COLOR TBD (50cm x 50cm ashlar)",650,"sy",.05M,null,7,.15M,.22M,22.5M,1.75M,2,25,3,350,.18M,"Install Carpet Tile - Square - Monolithic/QT/Ashlar"),
            21 => L("VCT-1 Armstrong Std. Excelon, Imperial Texture, Blue 51725",90,"sf",null,null,1,.1M,.25M,1.4M,.25M,null,null,2,200,.22M,"Install VCT - Standard"),
            22 => L("VCT-2 Armstrong Std. Excelon, Imperial Texture, White 51825",225,"sf",null,null,1,.1M,.25M,1.4M,.25M,null,null,null,null,.22M,"Install VCT - Standard"),
            24 => Bold(L("LVT-1 INTERFACE LEVEL SET, 25cm x 1m planks (2 colors)",null,null,null,null,null,null,null,null,null,null,null,null,null,null,null)),
            25 => Sub(L("Color 1 · Natural Woodgrain Oak",450,"sf",null,null,2.25M,null,.22M,4.1M,.2M,null,null,3,185,.22M,"Install LVT - straight, brick/ashlar")),
            26 => Sub(L("Color 2 · Walnut",300,"sf",null,null,2.25M,null,.22M,4.1M,.2M,null,null,2,185,.22M,"Install LVT - straight, brick/ashlar")),
            27 => L("SV-1 PARTERRE T-703 Dark Classic Maple, 6' wide",650,"sy",null,null,18,.2M,.2M,27,.5M,2,500,7,150,.18M,"Install Sheet Vinyl/Lino - Flat laid"),
            28 => Sub(L("Flash cove · 6\" high",300,"lf",null,null,4.5M,null,.2M,3,null,null,null,null,null,.18M,"Flash Coving - Integral base @ 6\" high")),
            29 => Sub2(L("Cove stick @ flash coving",300,"lf",null,null,.35M,null,.2M,.45M,null,null,null,null,null,.2M,"Install Cove Stick")),
            30 => Sub2(L("Metal/Plastic Cap @ flash coving",300,"lf",null,null,.5M,null,.2M,.85M,null,null,null,null,null,.2M,"Install Cap")),
            31 => Sub(L("Seam Welding",620,"lf",null,null,1.5M,null,.25M,null,null,5,85,null,null,.2M,"Seam Welding - hot weld - sheet goods")),
            32 => Sub(L("Integral Inside Corners",16,"each",null,null,15,null,.2M,null,null,null,null,null,null,null,"Flash Coving - Inside corners @ 6\" high")),
            33 => Sub(L("Integral Outside Corners",6,"each",null,null,20,null,.2M,null,null,null,null,null,null,null,"Flash Coving - Outside corners @ 6\" high")),
            34 => L("SF-1 MONDO Sport Impact 011, Medium Grey (4' rolls x 10mm)",1000,"sf",null,null,2.25M,.5M,.18M,3.5M,1.75M,1,85,1,175,.22M,"Install Rubber Flooring - Sheets"),
            37 => L("RB-1 4\" Johnsonite Wall Base, Straight, Black #40",1800,"lf",null,null,1,null,.25M,.85M,.15M,null,null,12,10,.25M,"Install 4\" Rubber Base"),
            38 => L("RB-2 4\" Johnsonite Wall Base, Cove, Black #40",1500,"lf",null,null,1,null,.25M,.85M,.15M,null,null,10,10,.25M,"Install 4\" Rubber Base"),
            40 => L("TS-1 Carpet to Resilient Transition, TBD",60,"lf",null,null,2,null,.25M,1.35M,null,null,null,null,null,.25M,"Install Transitions - vinyl"),
            43 => L("Heavy Prep/Leveling",3000,"sf",null,null,1.5M,null,.2M,null,null,3000,.75M,null,null,.25M,null),
            _ => new LineItem()
        }).ToList();

        /// <summary>
        /// Calls Lines() for a new list each time. The Misc entries carry Value, Amount and GpPct,
        /// and some carry Units. The last entry, "Other", sets only Name. IncludeLaborTax is false
        /// even though LaborTaxPct is set to 2M.
        /// </summary>
        public static EstimateSheet Sheet() => new()
        {
            Mode=ProfitMode.Margin,
            Lines=Lines(),
            Subs=new(){
                new() { Name="Sample Sub-contractor #1", QuoteNumber="Q-1001", Amount=100000, ProfitPct=0.18M },
                new() { Name="Sample Sub-contractor #2", QuoteNumber="Q-1002", Amount=50000, ProfitPct=0.20M }
            },
            Misc=new(){
                new() { Name="Carpet Assessment Fee", Value=1850, Units="sy", Amount=.35M, GpPct=0 },
                new() { Name="Subsistence Pay", Value=0, Amount=0, GpPct=0 },
                new() { Name="Travel / Zone Pay", Value=2, Amount=150, GpPct=.20M },
                new() { Name="Disposal Costs", Value=3, Amount=450, GpPct=.20M },
                new() { Name="Moisture Tests", Value=0, Amount=0, GpPct=0 },
                new() { Name="Other" }
            },
            TaxPct=8M,LaborTaxPct=2M,IncludeLaborTax=false,
            BondPct=1M,ContingencyPct=0M,BurdenPct=3.5M,
            ProjectNotes=new(){"Confirm moisture testing scope with GC before bid due date.",
                "Sub #1 quote valid 30 days; re-check pricing if bid moves.",
                "Architect to confirm SV-1 flash cove height (6\" shown)."},
            Commission=CommissionSystem.TierIncentive
        };
    }
}
