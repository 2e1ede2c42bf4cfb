/*
 * Builds the demo data: a factory for estimate sheets with fixed default rates, two helpers that
 * fill a sheet's misc rows and sub quotes in place, and Specs, which returns 40 project
 * descriptions. Specs numbers each project by the order in which it is added, so inserting or
 * moving an entry shifts the N of every later project. The projects come in four blocks: 25
 * awarded jobs grouped by Phase, 5 drafts, 6 active bids, and 4 lost or parked jobs. Misc and SubQ
 * change the sheet passed to them and return nothing.
 */
using Lorrazo.Api;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    /// <summary>
    /// Only the line items differ between sheets. Profit mode, tax, labor tax, bond, contingency,
    /// burden, misc defaults and commission system are the same for all of them, so a change here
    /// reaches every sheet this factory builds. Subs starts with two blank quotes, so indices 0 and
    /// 1 already exist before SubQ writes to them.
    /// </summary>
    EstimateSheet Sheet(List<LineItem> lines) => new()
    {
        Mode = ProfitMode.Margin,
        Lines = lines,
        TaxPct = TX, LaborTaxPct = 2m, BondPct = 1m, ContingencyPct = 0, BurdenPct = 3.5m,
        Subs = new() { new(), new() },
        Misc = MiscItem.Defaults(), Commission = CommissionSystem.TierIncentive
    };

    /// <summary>
    /// Fills one misc row on the sheet. It prefers a row that already has the given name and
    /// otherwise takes an unused "Other" row and renames it. Example: with no row named "Dumpster"
    /// and two unused Other rows, the first call takes the first Other row and sets its Value. A
    /// second call with a different new name then passes over that row and takes the next one.
    /// </summary>
    static void Misc(EstimateSheet s, string name, decimal value, string? units, decimal amount, decimal gp)
    {
        // The name match is tried first, so calling again with a name that is already filled
        // updates that row in place and does not use up another Other slot.
        var m = s.Misc.FirstOrDefault(x => x.Name == name) ?? s.Misc.FirstOrDefault(x => x.Name == "Other" && x.Value == null);
        // If there is neither a matching name nor an unused Other row, the call returns without a
        // change or a signal. Entries beyond the free slots are dropped quietly.
        if (m is null) return;
        // All five fields are overwritten, GpPct included, so a name match replaces the row's
        // earlier values rather than adding to them. Setting Value to a non-null amount is what
        // marks a claimed Other row as taken.
        m.Name = name; m.Value = value; m.Units = units; m.Amount = amount; m.GpPct = gp;
    }
    /// <summary>
    /// Puts a sub quote at position i and pads the list with blank SubQuote entries until that
    /// index exists. Example: on a fresh sheet with two subs, i = 3 adds blanks at 2 and 3 and then
    /// replaces 3, which leaves 2 blank. A negative i skips the loop, and the indexer then throws.
    /// </summary>
    static void SubQ(EstimateSheet s, int i, string name, string q, decimal amt, decimal pct)
    {
        while (s.Subs.Count <= i) s.Subs.Add(new SubQuote());
        // The slot receives a new SubQuote object, so any field set on the earlier entry at that
        // index is discarded rather than merged.
        s.Subs[i] = new SubQuote { Name = name, QuoteNumber = q, Amount = amt, ProfitPct = pct };
    }

    /// <summary>
    /// Returns the demo projects in a fixed order. Each Proj is written as an object initializer,
    /// and any field left unset keeps the default that Proj declares. The awarded projects come
    /// first, followed by drafts, active bids and lost or parked jobs.
    /// </summary>
    List<Proj> Specs()
    {
        // P is captured by the local function A, which is the only place that adds to it.
        var P = new List<Proj>();
        // A sets N to P.Count + 1 before adding the project, so the first call gets 1 and the
        // fortieth gets 40. N depends only on call order. Projects must be added through A to keep
        // the numbers unique and without gaps.
        Proj A(Proj p) { p.N = P.Count + 1; P.Add(p); return p; }

        // ---------- Awarded projects ----------
        A(new Proj
        {
            Name = "Maple Grove Elementary – Classroom Wing Modernization",
            Street = "4600 Blossom Hill Dr", Town = "Maple Grove", Gc = "Northwind Builders", Kit = "school",
            Sf = 24000, Detailed = true, Arch = 0, Status = "Won", Phase = "done", Sm = "Mark Delgado",
            Addenda = 2, Prevailing = true, SubName = "LevelLine Concrete Prep", SubAmt = 9800m,
            Crew = "A", Note = "Summer install while school is out. Moisture test every slab (12 tests).",
            Cos = { Co("Alternate #1","Accepted","Alt 1: sheet vinyl in the library workroom instead of VCT", ("SV-1 Corvane Hygiena – library workroom (Alt 1)",60,"sy",SVC,34.50m), ("VCT-1 Tilecraft – library workroom deleted (Alt 1)",-520,"sf",VCT,1.08m)),
                    Co("Alternate #2","Denied","Alt 2: rubber flooring in all corridors", ("Tessera Endurance rubber – corridors (Alt 2)",3800,"sf",RUB,4.95m)),
                    Co("Change Order #1","Accepted","+ Add: carpet tile in the teachers' lounge (RFI 07)", ("CPT-1 Kestrel Mills Chalkboard – teachers' lounge",85,"sy",CT,23.95m),("RB-1 Northbay 4\" base",140,"lf",RB4,0.92m)) }
        });
        // A change order takes a title, a status and a description, followed by one or more line
        // tuples. A deduct uses a negative quantity, as with the -60 sy of owner-furnished carpet
        // in the second entry here.
        A(new Proj
        {
            Name = "Riverbend Medical Office – 2nd Floor TI",
            Street = "3000 Willow Creek Pkwy, Suite 200", Town = "Riverbend", Gc = "Bluestone Construction", Kit = "medical",
            Sf = 9000, Detailed = true, Arch = 3, Status = "Won", Phase = "done", Sm = "Jenna Price",
            Addenda = 1, Crew = "B", Payer = "ACH", Note = "Occupied building: noisy work after 6 PM only.",
            Cos = { Co("Change Order #1","Accepted","+ Add LVT in break room 214 and copy 216", ("LVT-1 Ridgeline Meadow Ash – break room 214 and copy 216",420,"sf",LVT,3.45m),("RB-1 Northbay 4\" base",160,"lf",RB4,0.98m)),
                    Co("Change Order #2","Accepted","– Deduct: owner furnishes carpet in Suite 240", ("CPT-1 Kestrel Quietude – Suite 240 deleted (owner furnished)",-60,"sy",CT,24.10m)) }
        });
        // Short one-line projects leave out Detailed, Arch, Addenda and Cos. This one also sets
        // Ret = 0 and Full, which no other project in the list sets.
        A(new Proj { Name = "Brewhouse Coffee – Lakemont Store #12", Street = "2795 Lakeshore Blvd, Suite 140", Town = "Lakemont", Gc = "Silver Fern Construction", Kit = "retail", Sf = 1900,
            Status = "Won", Phase = "done", Sm = "Tony Ruiz", Ret = 0, Full = true, Payer = "Credit card", Note = "Night work 10 PM – 6 AM." });
        // Phase changes from "done" to "ret" here. The awarded block runs through the phases in
        // the order done, ret, bill, punch, install, sched, ready, coming, order, subm, contract,
        // hold, with one to three projects in each.
        A(new Proj
        {
            Name = "Granite Peak Senior Living – Clubhouse",
            Street = "8800 Juniper Ridge Rd", Town = "Pinecrest", Gc = "Granite Peak Contractors", Kit = "multifamily",
            Sf = 7500, Detailed = true, Arch = 2, Status = "Won", Phase = "ret", Sm = "Jenna Price",
            Addenda = 1, Crew = "A",
            Cos = { Co("Change Order #1","Accepted","– Deduct: leasing office 104 changed to LVT by the owner", ("CPT-1 Brightloom Commons – office 104 deleted",-40,"sy",BL,21.50m),("LVT-1 Ridgeline Cascade – office 104 added",360,"sf",LVT,2.95m)) }
        });
        A(new Proj { Name = "Pinecrest Dental Group – Suite 140", Street = "1420 Cedar Bluff Way, Suite 140", Town = "Pinecrest", Gc = "Cobalt Ridge Builders", Kit = "medical", Sf = 3200, Status = "Won", Phase = "ret", Sm = "Tony Ruiz", Crew = "B", Payer = "ACH" });
        // An accepted alternate that swaps one product for another is written as an added line and
        // a negative line in different units, here +70 sy of carpet against -600 sf of LVT.
        A(new Proj
        {
            Name = "Harborview Office Tower – Floor 6",
            Street = "4005 Harbor Light Way", Town = "Riverbend", Gc = "Harborview Builders", Kit = "office",
            Sf = 14000, Detailed = true, Arch = 3, Status = "Won", Phase = "bill", Sm = "Jenna Price",
            Addenda = 2, Crew = "A", Payer = "ACH",
            Cos = { Co("Alternate #1","Accepted","Alt 1: carpet planks in the boardroom instead of LVT", ("CPT-1 Kestrel Fieldstone – boardroom (Alt 1)",70,"sy",CTP,27.40m),("LVT-1 Ridgeline Harbor Oak – boardroom deleted (Alt 1)",-600,"sf",LVT,3.35m)),
                    Co("Change Order #1","Accepted","+ Add: tenant suite 610 (ASI 3)", ("CPT-1 Kestrel Fieldstone – suite 610",140,"sy",CTP,27.40m),("RB-1 Northbay 4\" base",260,"lf",RB4,0.95m)) }
        });
        A(new Proj { Name = "Lakemont Public Library – Children's Room", Street = "891 Story Lane", Town = "Lakemont", Gc = "Meridian General Contractors", Kit = "office", Sf = 3800, Status = "Won", Phase = "bill", Sm = "Mark Delgado", Prevailing = true, Crew = "B" });
        // The change-order statuses used in this list are Accepted, Denied, Submitted and Draft.
        // This project's only change order is still Submitted.
        A(new Proj
        {
            Name = "Stonegate Fitness Center – Weight Room & Studios",
            Street = "1625 Ironworks Rd", Town = "Stonegate", Gc = "Granite Peak Contractors", Kit = "fitness",
            Sf = 9500, Detailed = true, Arch = 1, Status = "Won", Phase = "punch", Sm = "Tony Ruiz", Crew = "A",
            Cos = { Co("Change Order #1","Submitted","+ Add: rubber flooring in the spin studio (owner request)", ("Tessera Endurance 8mm – spin studio",900,"sf",RUB,4.95m)) }
        });
        A(new Proj { Name = "Oak Hollow Pediatrics – New Clinic", Street = "9250 Laurel Springs Dr", Town = "Oak Hollow", Gc = "Bluestone Construction", Kit = "medical", Sf = 6200, Status = "Won", Phase = "punch", Sm = "Jenna Price", Crew = "B", Payer = "ACH" });
        // Labor = "In & Subs" appears only on the two projects that also give a SubName and
        // SubAmt. The first project sets SubName and SubAmt but leaves Labor at its default.
        A(new Proj
        {
            Name = "Fairview Ridge University – Aspen Residence Hall",
            Street = "6000 College Green", Town = "Fairview Ridge", Gc = "Meridian General Contractors", Kit = "multifamily",
            Sf = 52000, Detailed = true, Arch = 0, Status = "Won", Phase = "install", Sm = "Jenna Price",
            Addenda = 3, Labor = "In & Subs", SubName = "Brightwater Tile & Stone", SubAmt = 186500m,
            Crew = "C", Payer = "ACH", Note = "Floors 1–5 released one floor at a time. Restroom and shower tile by Brightwater Tile & Stone.",
            Cos = { Co("Alternate #1","Accepted","Alt 1: LVT in the lounges instead of carpet", ("LVT-1 Ridgeline Cascade – lounges (Alt 1)",3200,"sf",LVT,2.95m),("CPT-1 Brightloom Commons – lounges deleted (Alt 1)",-355,"sy",BL,21.50m)),
                    Co("Alternate #2","Denied","Alt 2: rubber flooring in all corridors", ("Tessera Endurance – corridors (Alt 2)",9400,"sf",RUB,4.95m)),
                    Co("Change Order #1","Accepted","+ Add: RA offices 110, 210, 310 to carpet (RFI 22)", ("CPT-1 Brightloom Commons – RA offices",96,"sy",BL,21.50m)),
                    Co("Change Order #2","Accepted","+ Add: moisture mitigation on floor 3", ("Moisture mitigation, SmoothSet MVR sealer (floor 3)",9200,"sf",LVT,2.65m)) }
        });
        // The Draft deduct here is the only change order in the list with that status. Its -620 lf
        // of base uses the same 0.98 rate as the accepted add before it.
        A(new Proj
        {
            Name = "Willowbrook Community Church – Sanctuary",
            Street = "9100 Chapel Hill Rd", Town = "Willowbrook", Gc = "Silver Fern Construction", Kit = "church",
            Sf = 8800, Detailed = true, Arch = 1, Status = "Won", Phase = "install", Sm = "Tony Ruiz", Crew = "B",
            Note = "Work Monday–Thursday only (services Friday–Sunday).",
            Cos = { Co("Change Order #1","Accepted","+ Add: nursery and classrooms 4–6 carpet tile", ("CPT-2 Kestrel Mills Chalkboard tile – nursery and classrooms 4–6",260,"sy",CT,23.95m),("RB-1 Northbay 4\" base",340,"lf",RB4,0.98m)),
                    Co("Change Order #2","Draft","– Deduct: owner keeps existing base in the fellowship hall", ("RB-1 rubber base – fellowship hall deleted",-620,"lf",RB4,0.98m)) }
        });
        // Tag is set on only three projects (here, the middle school gym and the credit union),
        // and each time it equals that project's Phase.
        A(new Proj
        {
            Name = "Northwind Corporate Campus – Building C Lobby",
            Street = "500 Commerce Circle", Town = "Maple Grove", Gc = "Northwind Builders", Kit = "wood",
            Sf = 6400, Detailed = true, Arch = 4, Status = "Won", Phase = "sched", Sm = "Jenna Price", Crew = "A", Tag = "sched",
            Cos = { Co("Change Order #1","Submitted","+ Add: wood at the reception desk platform", ("WD-1 Timberway white oak – reception platform",180,"sf",WOOD,6.85m)) }
        });
        A(new Proj { Name = "Riverbend Animal Hospital", Street = "77 Paw Print Ln", Town = "Riverbend", Gc = "Harborview Builders", Kit = "medical", Sf = 4100, Status = "Won", Phase = "sched", Sm = "Tony Ruiz", Crew = "B" });
        A(new Proj { Name = "Lakemont City Hall – Council Chambers", Street = "1 Civic Plaza", Town = "Lakemont", Gc = "Meridian General Contractors", Kit = "office", Sf = 5200, Detailed = true, Arch = 2, Status = "Won", Phase = "ready", Sm = "Mark Delgado", Prevailing = true, Addenda = 1, Crew = "A" });
        A(new Proj { Name = "Pinecrest Pet Supply – Store #4", Street = "3355 Market Square", Town = "Pinecrest", Gc = "Silver Fern Construction", Kit = "retail", Sf = 3000, Status = "Won", Phase = "ready", Sm = "Tony Ruiz", Crew = "B" });
        // This project uses Tag "coming" to match its Phase, and its Note names the same sub as
        // SubName.
        A(new Proj
        {
            Name = "Stonegate Middle School – Gym & Locker Rooms",
            Street = "6402 Bulldog Way", Town = "Stonegate", Gc = "Meridian General Contractors", Kit = "school",
            Sf = 16000, Detailed = true, Arch = 0, Status = "Won", Phase = "coming", Sm = "Mark Delgado", Prevailing = true,
            Addenda = 2, Labor = "In & Subs", SubName = "Summit Sports Surfaces", SubAmt = 148500m, Crew = "A", Tag = "coming",
            Note = "Gym wood floor (maple) by Summit Sports Surfaces."
        });
        A(new Proj { Name = "Harbor Point Apartments – Building B (36 units)", Street = "1920 Pier View Ave", Town = "Riverbend", Gc = "Harborview Builders", Kit = "multifamily", Sf = 30000, Detailed = true, Arch = 3, Status = "Won", Phase = "coming", Sm = "Jenna Price", Crew = "B", Payer = "ACH" });
        A(new Proj { Name = "Fairview Ridge Urgent Care", Street = "880 Hillcrest Blvd", Town = "Fairview Ridge", Gc = "Cobalt Ridge Builders", Kit = "medical", Sf = 3600, Status = "Won", Phase = "coming", Sm = "Tony Ruiz", Crew = "A" });
        A(new Proj { Name = "Oak Hollow Bank – Branch Remodel", Street = "212 Main Street", Town = "Oak Hollow", Gc = "Northwind Builders", Kit = "office", Sf = 2800, Status = "Won", Phase = "order", Sm = "Mark Delgado", Crew = "B" });
        A(new Proj { Name = "Maple Grove Fire Station 3", Street = "4060 Engine House Rd", Town = "Maple Grove", Gc = "Granite Peak Contractors", Kit = "fitness", Sf = 5000, Detailed = true, Arch = 4, Status = "Won", Phase = "order", Sm = "Tony Ruiz", Prevailing = true, Crew = "A" });
        A(new Proj { Name = "Silver Fern Hotel – Lobby & Ballroom", Street = "1801 Lakeshore Dr", Town = "Lakemont", Gc = "Silver Fern Construction", Kit = "church", Sf = 11000, Detailed = true, Arch = 3, Status = "Won", Phase = "subm", Sm = "Jenna Price", Addenda = 1, Crew = "B" });
        A(new Proj { Name = "Willowbrook Library – Teen Center", Street = "455 Reading Rd", Town = "Willowbrook", Gc = "Meridian General Contractors", Kit = "office", Sf = 4200, Status = "Won", Phase = "subm", Sm = "Mark Delgado", Prevailing = true, Crew = "A" });
        A(new Proj { Name = "Stonegate Credit Union – Main Office", Street = "300 Ledger Ave", Town = "Stonegate", Gc = "Cobalt Ridge Builders", Kit = "office", Sf = 7800, Detailed = true, Arch = 2, Status = "Won", Phase = "contract", Sm = "Jenna Price", Crew = "B", Tag = "contract" });
        A(new Proj { Name = "Riverbend Yoga Studio", Street = "62 Lotus Ct", Town = "Riverbend", Gc = "Harborview Builders", Kit = "fitness", Sf = 1800, Status = "Won", Phase = "contract", Sm = "Tony Ruiz", Crew = "A" });
        // The last awarded project keeps Status "Won" but has Phase "hold" and a Hold reason. The
        // final project in the list is parked differently, through Status "On Hold".
        A(new Proj { Name = "Pinecrest Charter School – Science Building", Street = "1200 Discovery Dr", Town = "Pinecrest", Gc = "Northwind Builders", Kit = "school", Sf = 12000, Detailed = true, Arch = 1, Status = "Won", Phase = "hold", Sm = "Mark Delgado", Crew = "A",
            Hold = "The school board paused the project until the spring budget vote." });

        // ---------- Drafts ----------
        A(new Proj { Name = "Lakemont Senior Center – Dining & Activity Rooms", Street = "1400 Golden Years Way", Town = "Lakemont", Gc = "Silver Fern Construction", Kit = "medical", Sf = 6000,
            Status = "Draft", Sm = "Tony Ruiz", Takeoff = "callidus", Note = "Try it: import the Callidus takeoff in this bid's Job Folder (Takeoff & seaming)." });
        // Drafts set neither Phase nor Crew. Four of the five carry a Takeoff key, each a
        // different one, and the two with a Note tell the user to import that takeoff in the Job
        // Folder.
        A(new Proj { Name = "Maple Grove Dog Park Clubhouse", Street = "18 Fetch Ln", Town = "Maple Grove", Gc = "Northwind Builders", Kit = "retail", Sf = 1500,
            Status = "Draft", Sm = "Mark Delgado", Takeoff = "rfms", Note = "Try it: import the RFMS Measure takeoff in this bid's Job Folder." });
        A(new Proj { Name = "Oak Hollow Middle School – Library Refresh", Street = "2300 Acorn Way", Town = "Oak Hollow", Gc = "Meridian General Contractors", Kit = "school", Sf = 8000,
            Detailed = true, Arch = 0, Status = "Draft", Sm = "Mark Delgado", Prevailing = true, Addenda = 1, Takeoff = "msq" });
        A(new Proj { Name = "Harborview Marina – Ship Store", Street = "9 Dockside Walk", Town = "Riverbend", Gc = "Harborview Builders", Kit = "retail", Sf = 2200, Status = "Draft", Sm = "Tony Ruiz", Takeoff = "floorright" });
        // The fifth draft has no Takeoff key but is Detailed with two addenda.
        A(new Proj { Name = "Granite Peak Office Park – Building 2", Street = "4500 Boulder Run", Town = "Pinecrest", Gc = "Granite Peak Contractors", Kit = "office", Sf = 18000, Detailed = true, Arch = 4, Status = "Draft", Sm = "Jenna Price", Addenda = 2 });

        // ---------- Active bids ----------
        A(new Proj { Name = "Fairview Ridge Townhomes – Model Units", Street = "77 Garden Row", Town = "Fairview Ridge", Gc = "Cobalt Ridge Builders", Kit = "multifamily", Sf = 6500, Status = "Sent", Sm = "Jenna Price" });
        // Active bids use Status "Sent" or "Follow-up". Only the Follow-up ones carry a Follow
        // text.
        A(new Proj { Name = "Stonegate Veterinary Clinic", Street = "510 Meadowlark Rd", Town = "Stonegate", Gc = "Granite Peak Contractors", Kit = "medical", Sf = 3400, Detailed = true, Arch = 2, Status = "Sent", Sm = "Tony Ruiz", Addenda = 1 });
        A(new Proj { Name = "Willowbrook Rec Center – Multipurpose Room", Street = "300 Playfield Dr", Town = "Willowbrook", Gc = "Meridian General Contractors", Kit = "fitness", Sf = 4400, Status = "Sent", Sm = "Mark Delgado", Prevailing = true });
        A(new Proj { Name = "Maple Grove High School – Admin Offices", Street = "1 Panther Pkwy", Town = "Maple Grove", Gc = "Northwind Builders", Kit = "office", Sf = 5600, Detailed = true, Arch = 0, Status = "Follow-up", Sm = "Mark Delgado", Prevailing = true, Follow = "Dana says the district board approves the contract at next week's meeting." });
        A(new Proj { Name = "Cobalt Ridge Apartments – Leasing Office", Street = "2200 Cobalt Way", Town = "Fairview Ridge", Gc = "Cobalt Ridge Builders", Kit = "multifamily", Sf = 2400, Status = "Follow-up", Sm = "Jenna Price", Follow = "Kevin is comparing 2 bids; ours had the better lead time." });
        A(new Proj { Name = "Pinecrest Ice Cream Parlor", Street = "88 Sundae St", Town = "Pinecrest", Gc = "Silver Fern Construction", Kit = "retail", Sf = 1200, Status = "Follow-up", Sm = "Tony Ruiz", Follow = "Owner wants to start right after the holidays." });

        // ---------- Lost / parked ----------
        A(new Proj { Name = "Lakemont Courthouse – Jury Assembly", Street = "200 Justice Way", Town = "Lakemont", Gc = "Meridian General Contractors", Kit = "office", Sf = 7200,
            Status = "Lost", Sm = "Mark Delgado", Prevailing = true, Lost = "Price", Winner = "Sample Floors Inc.", LostFactor = 0.93m, LostNote = "We were 7% high. Their carpet was an alternate product." });
        // Lost projects record a Lost reason, a Winner, a LostFactor and a LostNote. In the first
        // of them, 0.93 is 7% under 1, which matches its note. The schedule loss below has a
        // factor of 1.04.
        A(new Proj { Name = "Oak Hollow Dental Suites", Street = "640 Smile Ave", Town = "Oak Hollow", Gc = "Cobalt Ridge Builders", Kit = "medical", Sf = 2900,
            Status = "Lost", Sm = "Tony Ruiz", Lost = "GC used their usual sub", Winner = "GC's in-house crew", LostFactor = 0.98m, LostNote = "GC self-performed the flooring. Our number was in line." });
        A(new Proj { Name = "Stonegate Elementary – Kindergarten Wing", Street = "45 Crayon Ct", Town = "Stonegate", Gc = "Granite Peak Contractors", Kit = "school", Sf = 6800,
            Status = "Lost", Sm = "Mark Delgado", Prevailing = true, Lost = "Schedule", Winner = "Example Flooring Co.", LostFactor = 1.04m, LostNote = "District wanted it done over 2 weekends; we could commit 3." });
        // The final project is parked with Status "On Hold" and a Hold reason. Like the larger
        // jobs, it sets Detailed and Arch.
        A(new Proj { Name = "Riverbend Boutique Hotel – Guest Floors", Street = "33 Lantern Row", Town = "Riverbend", Gc = "Harborview Builders", Kit = "church", Sf = 15000, Detailed = true, Arch = 3,
            Status = "On Hold", Sm = "Jenna Price", Hold = "Owner put the project on hold until next year's budget." });

        // P now holds all 40 projects, with N running from 1 to 40 in the order of the A calls
        // above.
        return P;
    }
}
