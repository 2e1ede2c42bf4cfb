/*
 * Builds ready-made sample estimates for the Essential and Standard templates, each returned as a
 * new EstimateDocument flagged as a sample. Each template fills a dictionary keyed by sheet row
 * number. Rows turns that dictionary into a list that starts at row 18 and has blank lines in any
 * gaps. That list, the sub-quote slots and the fixed miscellaneous rows from Misc go into an
 * EstimateSheet. Doc then joins the sheet with a header from Header, stamps today's date and
 * copies the sheet's percentages into the document's change orders.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace Lorrazo.Contracts
{
    /// <summary>
    /// The public builders create a new header, sheet and lists on every call, so changing one
    /// returned sample leaves the lists of the next one untouched.
    /// </summary>
    public static class SampleTemplates
    {
        public const string EssentialName = "Essential";
        public const string StandardName = "Standard";
        public const string ComprehensiveName = "Comprehensive";

        /// <summary>
        /// Only the project title and the sections string vary between templates; every other
        /// header field is fixed placeholder text, and Status starts as Draft.
        /// </summary>
        static EstimateHeader Header(string project, string sections)
        {
            return new EstimateHeader
            {
                BidNumber = "123456",
                Project = project,
                Location = "123 Sample Street",
                City = "Anytown, CA 95555",
                Salesman = "Sam Rivera",
                Initials = "SR",
                Estimator = "Pat Lee",
                Company = "Sample General Contractor",
                Contact = "Sample Contact",
                Phone = "(552) 555-5555",
                Email = "contact@example.com",
                Sections = sections,
                Architect = "Sample Architect",
                FobToJobsite = "Yes",
                FurnishInstalled = "Both",
                PrevailingWage = "No",
                PerformanceBond = "No",
                TaxExempt = "No",
                InHouseOrSubs = "In-House",
                Status = "Draft",
            };
        }

        /// <summary>
        /// Turns a sparse row-number map into a dense list whose index 0 is sheet row 18, so an
        /// item's list position is its row number minus 18.
        /// </summary>
        static List<LineItem> Rows(System.Collections.Generic.Dictionary<int, LineItem> rows)
        {
            var list = new List<LineItem>();
            // Needs at least one key, because Max on an empty key collection throws
            // InvalidOperationException; keys below 18 are never read.
            for (int r = 18; r <= rows.Keys.Max(); r++)
            {
                LineItem li;
                // A row number with no entry becomes an empty LineItem so positions stay aligned
                // with sheet rows: in Standard key 27 is absent, so index 9 is a blank line
                // between the seam welding row and the first rubber base row.
                list.Add(rows.TryGetValue(r, out li) ? li : new LineItem());
            }
            return list;
        }

        /// <summary>
        /// Returns the same six rows in the same order on every call; only the Value of the travel
        /// and disposal rows comes from the arguments, e.g. Standard passes disposal 2 and travel 1
        /// while Essential passes 1 and 0, and the last row sets nothing but its name.
        /// </summary>
        static List<MiscItem> Misc(decimal disposal, decimal travel)
        {
            return new List<MiscItem>
            {
                new MiscItem { Name = "Carpet Assessment Fee", Units = "sy", Amount = 0.35m, GpPct = 0m },
                new MiscItem { Name = "Subsistence Pay", Value = 0m, Amount = 0m, GpPct = 0m },
                new MiscItem { Name = "Travel / Zone Pay", Value = travel, Amount = 150, GpPct = 0.20m },
                new MiscItem { Name = "Disposal Costs", Value = disposal, Amount = 450, GpPct = 0.20m },
                new MiscItem { Name = "Moisture Tests", Value = 0m, Amount = 0m, GpPct = 0m },
                new MiscItem { Name = "Other" },
            };
        }

        /// <summary>
        /// Sets EstimateDate on the header passed in, so a sample carries the date it was built
        /// rather than a fixed one.
        /// </summary>
        static EstimateDocument Doc(EstimateHeader h, EstimateSheet s)
        {
            var doc = new EstimateDocument { IsSample = true, Header = h, Main = s };
            doc.Header.EstimateDate = DateTime.Today;
            // Copies tax, bond, burden and contingency from the sheet into whatever change orders
            // the new document already holds, so those change orders start with the main sheet's
            // percentages.
            foreach (var co in doc.ChangeOrders)
            {
                co.TaxPct = s.TaxPct;
                co.BondPct = s.BondPct;
                co.BurdenPct = s.BurdenPct;
                co.ContingencyPct = s.ContingencyPct;
            }
            return doc;
        }

        /// <summary>
        /// Two empty sub-quote slots; Standard also supplies two entries with the second blank, so
        /// both templates carry the same number of slots.
        /// </summary>
        static List<SubQuote> NoSubs() => new List<SubQuote> { new SubQuote(), new SubQuote() };

        // ---- Essential: a small carpet, vinyl and rubber base tenant improvement ---- //
        public static EstimateDocument Essential()
        {
            // Quantities for the first three rows; rows 21 and 22 pass their quantities as
            // literals.
            const int carpet = 450, vinyl = 1200, rubber = 600;
            // Keys 18 to 22 are contiguous, so Rows yields five line items with no blank rows.
            var rows = new Dictionary<int, LineItem>()
            {
                [18] = SampleEstimate.L("CPT-1 Carpet Tile, STYLE TBD, COLOR TBD (24\"x24\" monolithic)", carpet, "sy", .05m,
                    null, 7m, .15m, .22m, 24.50m, 1.75m, null, null, 2, 350, .25m, "Install Carpet Tile - Square - Monolithic/QT/Ashlar"),
                [19] = SampleEstimate.L("LVT-1 Luxury Vinyl Plank, STYLE TBD, COLOR TBD (7\"x48\")", vinyl, "sf", .05m,
                    null, 2.25m, null, .22m, 3.95m, .20m, null, null, 4, 185, .22m, "Install LVT - straight, brick/ashlar"),
                [20] = SampleEstimate.L("RB-1 4\" Rubber Wall Base, Cove, COLOR TBD", rubber, "lf", null,
                    null, 1m, null, .25m, .85m, .15m, null, null, 4, 10, .25m, "Install 4\" Rubber Base"),
                [21] = SampleEstimate.L("TS-1 Carpet to LVT Transition, TBD", 24, "lf", null,
                    null, 2m, null, .25m, 1.35m, null, null, null, null, null, .25m, "Install Transitions - vinyl"),
                [22] = SampleEstimate.L("Floor Prep / Patch", 1000, "sf", null,
                    null, .75m, null, .20m, null, null, 1000, .35m, null, null, .25m, null),
            };
            // Bond and contingency are zero here, and Doc copies these same four percentages onto
            // each change order.
            var sheet = new EstimateSheet
            {
                Mode = ProfitMode.Margin,
                Lines = Rows(rows),
                Subs = NoSubs(),
                Misc = Misc(disposal: 1, travel: 0),
                TaxPct = 8,
                BondPct = 0m,
                ContingencyPct = 0m,
                BurdenPct = 3.5m,
                ProjectNotes = new List<string>
                {
                    "Change the quantities and colors, then send.",
                    "Confirm the floor prep allowance with the GC.",
                },
                Commission = CommissionSystem.TierIncentive,
            };
            // Header receives only the project title and the sections string; the date and sample
            // flag are applied inside Doc.
            return Doc(Header("Sample Project - Tenant Improvement", "09 65 00, 09 68 13"), sheet);
        }

        // ---- Standard: an office renovation with carpet, LVT, VCT, sheet vinyl and a tile sub ---- //
        public static EstimateDocument Standard()
        {
            // Several constants feed more than one row, so editing one changes all of them:
            // carpetDays, carpetSf and carpetOt go to rows 18 and 19, cove goes to rows 23 to 25,
            // and carpetPersons goes to rows 18 and 22 in different argument positions.
            const int carpet = 900, carpet2 = 300, carpet2Qty = 1, carpet2Upcharge = 2, carpetDays = 7, carpetPersons = 3,
                      carpetSf = 25, carpetSpeed = 4, carpetOt = 350,
                      lvt = 2500, lvtDays = 8, lvtSpeed = 185,
                      vct = 800, vctSpeed = 200,
                      sv = 220, svDays = 18, svPersons = 27, svSpeed = 500,
                      flash = 150, cove = 180, cap = 240, seam = 85,
                      rb4 = 1400, rb4Speed = 9, rb4Ot = 10,
                      rb6 = 300;
            // Rows 23 to 26 are wrapped by Sub or Sub2 rather than added directly, and key 27 is
            // left out, so Rows places a blank line between them and the rubber base rows.
            var rows = new Dictionary<int, LineItem>
            {
                [18] = SampleEstimate.L("CPT-1 Carpet Tile, STYLE TBD, COLOR TBD (24\"x24\" monolithic)", carpet, "sy", .05m,
                    null, carpetDays, .15m, .22m, 25.99m, 1.75m, carpetPersons, carpetSf, carpetSpeed, carpetOt, .25m, "Install Carpet Tile - Square - Monolithic/QT/Ashlar"),
                [19] = SampleEstimate.L("CPT-2 Carpet Tile, STYLE TBD, COLOR TBD (50cm x 50cm ashlar)", carpet2, "sy", .05m,
                    null, carpetDays, .15m, .22m, 22.50m, 1.75m, carpet2Qty, carpetSf, carpet2Upcharge, carpetOt, .18m, "Install Carpet Tile - Square - Monolithic/QT/Ashlar"),
                [20] = SampleEstimate.L("LVT-1 Luxury Vinyl Plank, STYLE TBD, COLOR TBD (7\"x48\")", lvt, "sf", .05m,
                    null, 2.25m, null, .22m, 4.10m, .20m, null, null, lvtDays, lvtSpeed, .22m, "Install LVT - straight, brick/ashlar"),
                [21] = SampleEstimate.L("VCT-1 Vinyl Composition Tile, Standard Excelon, COLOR TBD", vct, "sf", .05m,
                    null, 1, .10m, .25m, 1.40m, .25m, null, null, 2, vctSpeed, .22m, "Install VCT - Standard"),
                [22] = SampleEstimate.L("SV-1 Sheet Vinyl, STYLE TBD, COLOR TBD, 6\' wide", sv, "sy", null,
                    null, svDays, .20m, .20m, svPersons, .50m, 1, svSpeed, carpetPersons, flash, .18m, "Install Sheet Vinyl/Lino - Flat laid"),
                [23] = SampleEstimate.Sub(
                    SampleEstimate.L("Flash cove · 6\" high", cove, "lf", null,
                    null, 4.5m, null, .20m, 3, null, null, null, null, null, .18m, "Flash Coving - Integral base @ 6\" high")),
                [24] = SampleEstimate.Sub2(
                    SampleEstimate.L("Cove stick @ flash coving", cove, "lf", null,
                    null, .35m, null, .20m, .45m, null, null, null, null, null, .20m, "Install Cove Stick")),
                [25] = SampleEstimate.Sub2(
                    SampleEstimate.L("Metal/Plastic Cap @ flash coving", cove, "lf", null,
                    null, .50m, null, .20m, .85m, null, null, null, null, null, .20m, "Install Cap")),
                [26] = SampleEstimate.Sub(
                    SampleEstimate.L("Seam Welding", cap, "lf", null,
                    null, 1.5m, null, .25m, null, null, 2, seam, null, null, .20m, "Seam Welding - hot weld - sheet goods")),
                [28] = SampleEstimate.L("RB-1 4\" Rubber Wall Base, Cove, COLOR TBD", rb4, "lf", null,
                    null, 1, null, .25m, .85m, .15m, null, null, rb4Speed, rb4Ot, .25m, "Install 4\" Rubber Base"),
                [29] = SampleEstimate.L("RB-2 6\" Rubber Wall Base, Cove, COLOR TBD", rb6, "lf", null,
                    null, 1.25m, null, .25m, 1.20m, .15m, null, null, 2, 10, .25m, "Install 6\" Rubber Base"),
                [30] = SampleEstimate.L("TS-1 Transition Strips, TBD", 80, "lf", null,
                    null, 2, null, .25m, 1.35m, null, null, null, null, null, .25m, "Install Transitions - vinyl"),
                [31] = SampleEstimate.L("Floor Prep / Patch", 2500, "sf", null,
                    null, .75m, null, .20m, null, null, 2500, .35m, null, null, .25m, null),
            };
            // Unlike Essential, this sheet has a filled first sub-quote with an amount of 18500
            // and a ProfitPct of 0.15, a BondPct of 1, and disposal and travel values of 2 and 1.
            var sheet = new EstimateSheet
            {
                Mode = ProfitMode.Margin,
                Lines = Rows(rows),
                Subs = new List<SubQuote>
                {
                    new SubQuote { Name = "Sample Tile Sub-contractor", QuoteNumber = "Q-2001", Amount = 18500, ProfitPct = 0.15m },
                    new SubQuote()
                },
                Misc = Misc(disposal: 2, travel: 1),
                TaxPct = 8,
                BondPct = 1,
                ContingencyPct = 0m,
                BurdenPct = 3.5m,
                ProjectNotes = new List<string>
                {
                    "Change the quantities and colors, then send.",
                    "Tile restrooms by Sub #1: update the quote amount.",
                    "Confirm the flash cove height with the architect.",
                },
                Commission = CommissionSystem.TierIncentive,
            };
            // Doc copies this sheet's percentages, so Standard's BondPct of 1 lands on each change
            // order the document holds.
            return Doc(Header("Sample Project - Office Renovation", "09 30 00, 09 65 00, 09 68 13"), sheet);
        }
    }
}
