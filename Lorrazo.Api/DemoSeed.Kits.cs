/*
 * Builds the demo line items for one named flooring kit, scaled from a square-foot figure. Each
 * case appends lines in order to a single list. Headings, sub-lines, trims and removal labor are
 * added only when a detailed list is asked for. The summary form is then cut down to its first
 * three lines. Quantities come from the two local helpers, and several counts are derived from
 * those same quantities with Math.Ceiling.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrazo.Contracts;
namespace Lorrazo.Api;
public sealed partial class DemoSeed {
  /// <summary>
  /// Returns an empty list when kit matches no case, since nothing is added and the final filter
  /// has nothing to keep. The order in which a case adds lines is the order returned, which matters
  /// because the summary form keeps only the leading three.
  /// </summary>
  List<LineItem> Kit(string kit,int sf,bool detailed,int n){
    // sf is widened to decimal once so all quantity math stays in decimal. sy divides the scaled
    // area by 9, turning square feet into square yards, before handing it to Rd with 5; f hands
    // the plain scaled area to Rd with 10. For sf 10000, f(0.30m) passes 3000 and sy(0.55m) passes
    // 5500/9, about 611.1.
    decimal S=sf;decimal sy(decimal part)=>Rd(S*part/9,5);decimal f(decimal part)=>Rd(S*part,10);
    var lines=new List<LineItem>();
    switch(kit){
      // 1. Commercial office / corporate
      case "office":
        if(detailed)lines.Add(Head("Open office, private offices and corridors"));
        // Counts built with Math.Ceiling round a quotient up to a whole number, so any positive
        // remainder adds one. If sy(0.55m) comes back as 611, the divide by 400 gives 2 and the
        // divide by 140 gives 5.
        lines.Add(L("CPT-1 Kestrel Mills Fieldstone carpet planks, Granite (25cm x 1m, ashlar)",sy(0.55m),"sy",CTP,27.40m,0.92m,0.04m,Math.Ceiling(sy(0.55m)/400),35,Math.Ceiling(sy(0.55m)/140),285));
        lines.Add(L("LVT-1 Ridgeline Harbor Oak, Driftwood (7\"x48\")",f(0.30m),"sf",LVT,3.35m,0.15m,0.05m,f(0.30m),0.22m,Math.Ceiling(f(0.30m)/350),155));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Charcoal #20",f(0.11m),"lf",RB4,0.95m,0.06m,null,null,null,Math.Ceiling(f(0.11m)/120),12));
        // Trim and demolition lines are added only in the detailed list, so the summary form never
        // sees them.
        if(detailed){
          lines.Add(L("TS-1 EdgeLine carpet-to-LVT reducer, vinyl",f(0.012m),"lf",TRV,2.35m,0));
          lines.Add(Labor("Remove existing carpet tile",sy(0.55m),"sy",DEMO_CT,0.22m));
        }
        break;
      // 2. K-12 school district
      case "school":
        if(detailed)lines.Add(Head("Classrooms, library and corridors"));
        lines.Add(L("CPT-1 Kestrel Mills Chalkboard carpet tile, Slate (24\"x24\", quarter turn)",sy(0.35m),"sy",CT,23.95m,0.95m,0.05m,Math.Ceiling(sy(0.35m)/400),35,Math.Ceiling(sy(0.35m)/140),285));
        lines.Add(L("VCT-1 Tilecraft Standard, Cool White (12\"x12\")",f(0.45m),"sf",VCT,1.08m,0.12m,0.03m,f(0.45m),0.18m,Math.Ceiling(f(0.45m)/450),95));
        // SubL wraps an ordinary L result, so a sub-line takes the same argument pattern as a
        // top-level line; like every SubL call here, it is added only in the detailed branch.
        if(detailed)lines.Add(SubL(L("VCT-2 Tilecraft Standard accent, Lagoon Blue",f(0.06m),"sf",VCT,1.08m,0.12m,0.03m),1));
        if(detailed){
          lines.Add(L("SV-1 Corvane Hygiena sheet vinyl, Sandstone (6' wide) – restrooms",sy(0.05m),"sy",SVC,34.50m,0.85m,null,2,125,Math.Ceiling(sy(0.05m)/70),145));
          lines.Add(SubL(L("Integral flash cove 6\" with cove stick and cap",f(0.04m),"lf",FC6,1.25m,0),1));
          lines.Add(SubL(L("Heat weld seams",f(0.025m),"lf",WELD,0.42m,0),1));
        }
        lines.Add(L("RB-1 Northbay 4\" rubber base, Black Brown #63",f(0.12m),"lf",RB4,0.92m,0.06m,null,null,null,Math.Ceiling(f(0.12m)/120),12));
        if(detailed)lines.Add(L("TS-1 EdgeLine reducer, carpet to VCT",f(0.012m),"lf",TRV,2.35m,0));
        if(detailed)lines.Add(Labor("Remove existing VCT and adhesive",f(0.45m),"sf",DEMO_VCT,0.22m));
        break;
      // 3. Medical / healthcare
      case "medical":
        lines.Add(L("SV-1 Corvane Clinica sheet vinyl, Pewter (6'6\" wide) – exam rooms",sy(0.30m),"sy",SVC,31.20m,0.85m,null,Math.Ceiling(sy(0.3m)/200),125,Math.Ceiling(sy(0.3m)/70),145));
        // Cove stick and metal cap get 2 from SubL while the flash cove and weld lines get 1. The
        // order keeps each level-2 line right after the level-1 line before it.
        if(detailed){lines.Add(SubL(L("Integral flash cove 6\"",f(0.16m),"lf",FC6,1.25m,0),1));lines.Add(SubL(L("Cove stick",f(0.16m),"lf",STICK,0.38m,0),2));lines.Add(SubL(L("Metal cap",f(0.16m),"lf",CAP,0.82m,0),2));lines.Add(SubL(L("Heat weld seams",f(0.09m),"lf",WELD,0.42m,0),1));}
        lines.Add(L("LVT-1 Ridgeline Meadow Ash, Linen (7\"x48\") – waiting and corridors",f(0.45m),"sf",LVT,3.45m,0.15m,0.05m,f(0.45m),0.22m,Math.Ceiling(f(0.45m)/350),155));
        // A fixed 1 stands here, and in a few other cases, where most lines pass a Math.Ceiling
        // count, so that figure does not grow with sf.
        if(detailed)lines.Add(L("CPT-1 Kestrel Mills Quietude tile, Soft Pewter – offices",sy(0.12m),"sy",CT,24.10m,0.95m,0.05m,1,35,Math.Ceiling(sy(0.12m)/140),285));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Pewter #78",f(0.12m),"lf",RB4,0.98m,0.06m,null,null,null,Math.Ceiling(f(0.12m)/120),12));
        if(detailed)lines.Add(L("TS-1 EdgeLine reducer, satin aluminum",f(0.01m),"lf",TRM,6.90m,0));
        break;
      // 4. Multifamily / residential
      case "multifamily":
        if(detailed)lines.Add(Head("Units, corridors and amenity rooms"));
        lines.Add(L("LVT-1 Ridgeline Cascade Plank, Sandbar (6\"x48\") – units",f(0.78m),"sf",LVT,2.95m,0.14m,0.03m,f(0.78m),0.18m,Math.Ceiling(f(0.78m)/350),155));
        lines.Add(L("CPT-1 Brightloom Commons 12' broadloom, Harbor Grey – corridors",sy(0.12m),"sy",BL,21.50m,0.85m,0.07m,null,null,Math.Ceiling(sy(0.12m)/60),95));
        // The pad line passes a longer argument list than most, ending in three extra decimals;
        // the church pad repeats the same pattern, and the interlocking rubber tiles pass two.
        if(detailed)lines.Add(SubL(L("Pad: 7/16\" 8 lb rebond",sy(0.12m),"sy",BLP,3.10m,0,null,null,null,null,null,0.22m,0.25m,0.4m),1));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Fawn #94",f(0.20m),"lf",RB4,0.98m,0.06m,null,null,null,Math.Ceiling(f(0.2m)/120),12));
        if(detailed)lines.Add(L("Stair nosing, EdgeLine vinyl, stairs 1 and 2",f(0.006m),"lf",NOSE,8.20m,0));
        break;
      // 5. Gym / fitness
      case "fitness":
        lines.Add(L("Rubber flooring, Tessera Endurance 8mm, Grey Fleck – weight room",f(0.50m),"sf",RUB,4.95m,0.25m,0.05m,null,null,Math.Ceiling(f(0.5m)/300),165));
        if(detailed)lines.Add(SubL(L("Seam welding (cold weld)",f(0.10m),"lf",RUBW,0.65m,0),1));
        if(detailed)lines.Add(L("Rubber tiles, Tessera Lockstep 3/4\" interlocking, Black – free weights",f(0.10m),"sf",RUBT,7.40m,0.25m,null,null,null,null,null,0.22m,0.25m));
        lines.Add(L("LVT-1 Ridgeline Slate Stone, Smoke (12\"x24\") – lobby and studios",f(0.30m),"sf",LVT,3.85m,0.15m,0.05m,f(0.30m),0.22m,Math.Ceiling(f(0.3m)/350),155));
        lines.Add(L("RB-1 Northbay 6\" rubber base, Black #100",f(0.09m),"lf",RB6,1.45m,0.06m,null,null,null,Math.Ceiling(f(0.09m)/100),12));
        break;
      // 6. Retail
      case "retail":
        lines.Add(L("LVT-1 Ridgeline Terrace Tile, Spruce (12\"x24\") – sales floor",f(0.75m),"sf",LVT,3.85m,0.15m,0.05m,f(0.75m),0.25m,Math.Ceiling(f(0.75m)/350),155));
        lines.Add(L("SV-1 Corvane Stronghold slip-resistant, Dark Grey – back of house",sy(0.07m),"sy",SVC,46.00m,0.85m,null,1,125,Math.Ceiling(sy(0.07m)/70),145));
        if(detailed)lines.Add(SubL(L("Flash cove 6\" with cap",f(0.05m),"lf",FC6,1.25m,0),1));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Black #40",f(0.10m),"lf",RB4,0.92m,0.06m,null,null,null,Math.Ceiling(f(0.1m)/120),12));
        break;
      // 7. Church / faith
      case "church":
        // Only the leading arguments are given, so unlike the multifamily broadloom this line
        // carries no Math.Ceiling counts.
        lines.Add(L("CPT-1 Brightloom Grandview 12' broadloom, Burgundy – sanctuary",sy(0.40m),"sy",BL,26.75m,0.85m,0.08m));
        if(detailed)lines.Add(SubL(L("Pad: 3/8\" 8 lb rebond",sy(0.40m),"sy",BLP,3.10m,0,null,null,null,null,null,0.22m,0.25m,0.4m),1));
        lines.Add(L("LVT-1 Ridgeline Timber Rigid, Sapwood (7\"x48\") – fellowship hall",f(0.40m),"sf",LVT,3.35m,0.15m,0.05m,f(0.4m),0.22m,Math.Ceiling(f(0.4m)/350),155));
        if(detailed)lines.Add(L("Stair nosing, EdgeLine vinyl, platform steps",f(0.012m),"lf",NOSE,8.20m,0));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Chocolate #48",f(0.10m),"lf",RB4,0.98m,0.06m,null,null,null,Math.Ceiling(f(0.1m)/120),12));
        if(detailed)lines.Add(Labor("Remove existing carpet and pad (sanctuary)",sy(0.40m),"sy",DEMO_CT,0.22m));
        break;
      // 8. Adaptive reuse / mixed commercial
      case "wood":
        lines.Add(L("WD-1 Timberway engineered white oak, Natural (7\" wide) – lobby and lounge",f(0.40m),"sf",WOOD,6.85m,0.25m,0.05m,f(0.4m),0.22m,Math.Ceiling(f(0.4m)/250),175));
        lines.Add(L("CPT-1 Kestrel Mills Fieldstone planks, Pebble – offices",sy(0.35m),"sy",CTP,27.40m,0.92m,0.04m,1,35,Math.Ceiling(sy(0.35m)/140),285));
        lines.Add(L("RB-1 Northbay 4\" rubber base, Walnut #45",f(0.10m),"lf",RB4,0.98m,0.06m,null,null,null,Math.Ceiling(f(0.1m)/120),12));
        break;
    }
    // In the summary form every kit adds exactly three lines, because headings, SubL lines and
    // Labor lines are all guarded by detailed, so Take(3) keeps all of them. The Bold, IsSubLine
    // and removal-labor checks still drop any such item that reaches this point. The result is a
    // new list, not the one filled above.
    if(!detailed) lines=lines.Where(l=>!l.Bold&&!l.IsSubLine&&l.LaborDescription!=DEMO_CT&&l.LaborDescription!=DEMO_VCT).Take(3).ToList();
    return lines;
  }
}
