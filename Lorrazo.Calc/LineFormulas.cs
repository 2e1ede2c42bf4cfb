/*
 * Lets an estimator replace the standard computed columns of one estimate line with typed
 * formulas. Normalize checks a typed formula for a column. The Parser turns the text into a tree
 * of Node objects, builds a tidy text with "{r}" in place of row numbers, and collects the cell
 * letters it reads; ForRow puts a row number back. Apply parses the stored formulas again in the
 * order of Computed and evaluates each against the line's entered cells and the running computed
 * values. After each one, Recompute refreshes the later columns that have no formula of their own,
 * so every formula sees the columns to its left already settled.
 */
using System.Globalization;
using System.Text;
using Lorrazo.Contracts;

namespace Lorrazo.Calc;

/****An editable formula for one estimate line's computed columns.*/
public static class LineFormulas
{
    /****The computed columns in sheet order; a formula may use only the columns before its own.*/
    public static readonly string[] Computed = ["P", "S", "U", "AB", "AD", "AF"];

    /****Inputs a formula may use: this row's own entered cells. Percent cells are read as percentages.*/
    private static readonly Dictionary<string, Func<Lorrazo.Contracts.LineItem, decimal?>> Inputs =
        new Dictionary<string, Func<Lorrazo.Contracts.LineItem, decimal?>>(StringComparer.Ordinal)
        {
            ["E"] = L => L.Qty, ["K"] = L => L.NetQty, ["L"] = L => L.AtticPct is null ? null : EstimateCalculator.Pct(L.AtticPct), ["Q"] = L => L.LaborCost, ["R"] = L => L.PrepLabor,
            ["T"] = L => L.LaborGp is null ? null : EstimateCalculator.Pct(L.LaborGp),
            ["V"] = L => L.MatCost, ["W"] = L => L.Freight, ["X"] = L => L.PrepQty, ["Y"] = L => L.PrepCost,
            ["Z"] = L => L.AdhQty, ["AA"] = L => L.AdhCost, ["AC"] = L => L.MatGp is null ? null : EstimateCalculator.Pct(L.MatGp),
        };

    /// <summary>
    /// Function names with their least and greatest argument counts, checked once a call's
    /// arguments are read: ROUND(Q{r}) and ROUND(Q{r}, 2) pass, ROUND with three values fails.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> Funcs =
        new Dictionary<string, (int, int)>(StringComparer.Ordinal) { ["SUM"] = (1, 30), ["MIN"] = (1, 30), ["MAX"] = (1, 30), ["ABS"] = (1, 1), ["ROUND"] = (1, 2), ["IF"] = (2, 3) };

    /****Checks a typed formula for a column and returns it in its tidy form, "= …".*/
    public static string Normalize(string column, string text, int row)
    {
        // The position in Computed drives the ordering check below, and any column outside
        // Computed is refused.
        int own = Array.IndexOf(Computed, column);
        if (own < 0) throw new FormulaError("Column " + column + " has no formula to change.");
        string body = (text ?? "").Trim();
        // The leading "=" is optional, so "= Q18" and "Q18" give the same body.
        if (body.StartsWith('=')) body = body[1..].Trim();
        if (body.Length == 0) throw new FormulaError("Type a formula, for example = (Q18 + R18) × E18.");
        // The row is passed so that a cell written with a different row number is refused while
        // parsing.
        Parser parser = new Parser(body, row);
        parser.ParseAll();
        // Each reference must be an entered input or a computed column to the left of this one:
        // for U (position 2), S passes, while U itself or AB is refused. A repeated reference
        // simply repeats the check.
        foreach (string r in parser.Refs)
        {
            if (Inputs.ContainsKey(r)) continue;
            int at = Array.IndexOf(Computed, r);
            if (at < 0) throw new FormulaError(r + " is not a cell on this row that a formula can use.");
            if (at >= own)
                throw new FormulaError($"{column} cannot use {r}: {r} is worked out from {column}" + (at == own ? " itself." : "."));
        }
        // For example, "(Q18+R18)*E18" comes back as "= (Q{r} + R{r}) × E{r}".
        return "= " + parser.Canonical;
    }

    /****Applies the line's formulas over the computed result; a formula that fails to parse is skipped.*/
    public static LineResult Apply(Lorrazo.Contracts.LineItem l, LineResult d, IReadOnlyDictionary<string, string> formulas, Lorrazo.Contracts.ProfitMode mode)
    {
        // Seeded with the standard results, so columns without a formula keep them and formulas
        // can read them.
        Dictionary<string, decimal?> row = new Dictionary<string, decimal?>(StringComparer.Ordinal)
        {
            ["P"] = d.MatQty, ["S"] = d.LaborSub, ["U"] = d.LaborTotal, ["AB"] = d.MatSub, ["AD"] = d.MatTotal, ["AF"] = d.LineTotal,
        };
        bool ran = false;
        foreach (string col in Computed)
        {
            // A missing or blank formula leaves that column's standard value in place.
            if (!formulas.TryGetValue(col, out string? text) || string.IsNullOrWhiteSpace(text)) continue;
            Parser parser;
            Node node;
            try
            {
                // No row is given here, so any row number is accepted, and a stored tidy form with
                // "{r}" parses as well. TrimStart removes every leading "=".
                parser = new Parser(text.Trim().TrimStart('=').Trim(), null);
                node = parser.ParseAll();
            }
            catch (FormulaError) { continue; }
            // Entered inputs come from the line item; other names come from the running row, and a
            // name found in neither reads as empty.
            decimal? Value(string r) => Inputs.TryGetValue(r, out var f) ? f(l) : row.GetValueOrDefault(r);
            List<decimal?> vs = parser.Refs.Select(Value).ToList();
            decimal? val;
            // When every referenced cell is empty, the result is empty rather than 0; a formula
            // with no references, such as "= 5", still evaluates. Inside Eval, empty cells count
            // as 0. Division by zero, overflow or bad ROUND digits leave the cell empty instead of
            // failing the line.
            if (vs.Count > 0 && vs.All(x => x is null)) val = null;
            else try { val = node.Eval(r => Value(r).GetValueOrDefault()); }
                catch (DivideByZeroException) { val = null; } catch (OverflowException) { val = null; } catch (ArgumentOutOfRangeException) { val = null; }
            row[col] = val;
            ran = true;
            // Refreshing right after each formula lets a later formula read values that follow
            // from this one.
            Recompute(l, row, col, formulas, mode);
        }
        // When no formula ran, the standard result is returned untouched.
        if (!ran) return d;
        // Freight is worked out again because P may have changed, with empty values counting as 0:
        // a freight of 0.5 and a P of 120 give 60.
        decimal freight = l.Freight.GetValueOrDefault() * row["P"].GetValueOrDefault();
        return d with { MatQty = row["P"], LaborSub = row["S"], LaborTotal = row["U"], MatSub = row["AB"], MatTotal = row["AD"], LineTotal = row["AF"], FreightAmount = freight };
    }

    /****Works the columns after the changed one out again, unless they hold a formula of their own.*/
    private static void Recompute(Lorrazo.Contracts.LineItem l, Dictionary<string, decimal?> row, string changed, IReadOnlyDictionary<string, string> formulas, Lorrazo.Contracts.ProfitMode mode)
    {
        // Uses the same test Apply uses to decide that a column has its own formula, so such a
        // column is never overwritten here.
        bool Own(string col) => formulas.TryGetValue(col, out string? text) && !string.IsNullOrWhiteSpace(text);
        // Gives empty when either side is empty, so a prep or adhesive pair with a blank cell adds
        // nothing.
        static decimal? Mul(decimal? a, decimal? b) => a.HasValue && b.HasValue ? a.Value * b.Value : null;

        // Starts just after the changed column; earlier columns are left as they are.
        for (int i = Array.IndexOf(Computed, changed) + 1; i < Computed.Length; i++)
        {
            string col = Computed[i];
            if (Own(col)) continue;
            switch (col)
            {
                case "U":
                    row["U"] = EstimateCalculator.Sell(row["S"], l.LaborGp, mode);
                    break;
                // AB depends on P, not on S or U, so it is rebuilt only when P changed. Example: a
                // material cost of 2, freight of 0.5 and P of 100, plus prep of 10 × 3 with no
                // adhesive, give 2.5 × 100 + 30 = 280.
                case "AB" when changed == "P":
                    decimal? prep = Mul(l.PrepQty, l.PrepCost);
                    decimal? adh = Mul(l.AdhQty, l.AdhCost);
                    // Stays empty only when the line has no material, freight, prep or adhesive
                    // figures at all.
                    row["AB"] = l.MatCost is null && l.Freight is null && prep is null && adh is null
                        ? null
                        : (l.MatCost.GetValueOrDefault() + l.Freight.GetValueOrDefault()) * row["P"].GetValueOrDefault()
                          + prep.GetValueOrDefault() + adh.GetValueOrDefault();
                    break;
                case "AD":
                    row["AD"] = EstimateCalculator.Sell(row["AB"], l.MatGp, mode);
                    break;
                case "AF":
                    // The line total is AD + U, empty only when both are empty.
                    row["AF"] = row["AD"] is null && row["U"] is null
                        ? null
                        : row["AD"].GetValueOrDefault() + row["U"].GetValueOrDefault();
                    break;
            }
        }
    }

    /****Puts a row number in place of the "{r}" marks of a tidy formula.*/
    public static string ForRow(string formula, int row) =>
        formula.Replace("{r}", row.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// A parsed formula tree. Eval is handed a lookup from cell letters to values, so one tree can
    /// be evaluated against any row.
    /// </summary>
    private abstract class Node
    {
        public abstract decimal Eval(Func<string, decimal> cell);
    }

    /// <summary>
    /// For a percentage literal, the stored value is already divided by 100.
    /// </summary>
    private sealed class Num : Node
    {
        private readonly decimal value;
        public Num(decimal v) { value = v; }
        public override decimal Eval(Func<string, decimal> cell) => value;
    }

    /// <summary>
    /// The cell is read through the lookup at evaluation time, not during parsing.
    /// </summary>
    private sealed class Ref : Node
    {
        private readonly string column;
        public Ref(string c) { column = c; }
        public override decimal Eval(Func<string, decimal> cell) => cell(column);
    }

    private sealed class Neg : Node
    {
        private readonly Node operand;
        public Neg(Node a) { operand = a; }
        public override decimal Eval(Func<string, decimal> cell) => -operand.Eval(cell);
    }

    /// <summary>
    /// The operator is one character; &lt;=, &gt;= and &lt;&gt; are stored as 'l', 'g' and 'n'.
    /// </summary>
    private sealed class Bin : Node
    {
        private readonly char op;
        private readonly Node left;
        private readonly Node right;

        public Bin(char op, Node a, Node b)
        {
            this.op = op;
            left = a;
            right = b;
        }

        /// <summary>
        /// Both sides are evaluated before the operator is applied. Comparisons give 1 or 0, which
        /// lets IF test them. Division by zero throws, and Apply turns that into an empty cell.
        /// </summary>
        public override decimal Eval(Func<string, decimal> cell)
        {
            decimal a = left.Eval(cell);
            decimal b = right.Eval(cell);
            return op switch
            {
                '+' => a + b,
                '-' => a - b,
                '*' => a * b,
                '/' => b != 0 ? a / b : throw new DivideByZeroException(),
                '<' => a < b ? 1 : 0,
                '>' => a > b ? 1 : 0,
                'l' => a <= b ? 1 : 0,
                'g' => a >= b ? 1 : 0,
                '=' => a == b ? 1 : 0,
                'n' => a != b ? 1 : 0,
                _ => throw new FormulaError("Unknown sign."),
            };
        }
    }

    private sealed class Fn : Node
    {
        private readonly string name;
        private readonly List<Node> args;

        public Fn(string name, List<Node> args)
        {
            this.name = name;
            this.args = args;
        }

        /// <summary>
        /// IF treats any nonzero test as true, evaluates only the chosen branch and gives 0 without
        /// a third value. ROUND truncates its digits to an int and rounds halves away from zero:
        /// ROUND(2.5) is 3.
        /// </summary>
        public override decimal Eval(Func<string, decimal> cell) => name switch
        {
            "SUM" => args.Sum(a => a.Eval(cell)),
            "MIN" => args.Min(a => a.Eval(cell)),
            "MAX" => args.Max(a => a.Eval(cell)),
            "ABS" => Math.Abs(args[0].Eval(cell)),
            "ROUND" => Math.Round(args[0].Eval(cell), args.Count > 1 ? (int)args[1].Eval(cell) : 0, MidpointRounding.AwayFromZero),
            "IF" => args[0].Eval(cell) != 0 ? args[1].Eval(cell) : args.Count > 2 ? args[2].Eval(cell) : 0,
            _ => throw new FormulaError(name + " is not a function this sheet knows."),
        };
    }

    /****Reads a formula and writes its tidy form alongside, cells as "Q{r}".*/
    private sealed class Parser
    {
        /// <summary>
        /// The text being read.
        /// </summary>
        private readonly string s;
        private readonly int? row;
        /// <summary>
        /// A cursor into the text, moved forward by each parse step.
        /// </summary>
        private int i;
        /// <summary>
        /// The tidy text, written in parse order as each token is read.
        /// </summary>
        private readonly StringBuilder canon = new StringBuilder();
        /// <summary>
        /// Each cell letter in reading order, with repeats.
        /// </summary>
        public readonly List<string> Refs = new List<string>();

        public Parser(string text, int? row)
        {
            s = text;
            this.row = row;
        }

        public string Canonical => canon.ToString().Trim();

        /// <summary>
        /// Text left over after one whole expression is refused; for example, "Q18 Q18" stops at
        /// the second Q18.
        /// </summary>
        public Node ParseAll()
        {
            Node node = Compare();
            Skip();
            if (i < s.Length) throw new FormulaError("Did not understand “" + s[i..] + "”.");
            return node;
        }

        private void Skip()
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Skips spaces first, so the cursor rests on the returned character; callers move past it
        /// themselves. Returns '\0' at the end of the text.
        /// </summary>
        private char Peek()
        {
            Skip();
            return i >= s.Length ? '\0' : s[i];
        }

        private void Emit(string t) => canon.Append(t);

        /// <summary>
        /// The loosest level, joining from the left. The two-character signs are tested before a
        /// lone '&lt;', so "&lt;=" is not read as "&lt;" followed by "=". For example, "Q18 &lt;
        /// R18 = 1" groups as (Q18 &lt; R18) = 1.
        /// </summary>
        private Node Compare()
        {
            Node left = Sum();
            while (true)
            {
                char c = Peek();
                char op;
                if (c == '<' && i + 1 < s.Length && s[i + 1] == '=') { op = 'l'; i += 2; Emit(" <= "); }
                else if (c == '>' && i + 1 < s.Length && s[i + 1] == '=') { op = 'g'; i += 2; Emit(" >= "); }
                else if (c == '<' && i + 1 < s.Length && s[i + 1] == '>') { op = 'n'; i += 2; Emit(" <> "); }
                else if (c is '<' or '=' or '>') { op = c; i++; Emit($" {c} "); }
                else return left;
                left = new Bin(op, left, Sum());
            }
        }

        /// <summary>
        /// A hyphen, an en dash and a minus sign all mean subtraction; the tidy form writes the
        /// minus sign.
        /// </summary>
        private Node Sum()
        {
            Node left = Product();
            while (true)
            {
                char c = Peek();
                if (c == '+')
                {
                    i++;
                    Emit(" + ");
                    left = new Bin('+', left, Product());
                }
                else if (c is '-' or '–' or '−')
                {
                    i++;
                    Emit(" − ");
                    left = new Bin('-', left, Product());
                }
                else break;
            }
            return left;
        }

        private Node Product()
        {
            Node left = Unary();
            while (true)
            {
                char c = Peek();
                // A letter x counts only when IsTimesX agrees: in "Q18 x E18" it multiplies, but
                // in "Q18xE18" the loop stops and ParseAll refuses the rest.
                if (c is '*' or 'x' or '×' && (c != 'x' || IsTimesX()))
                {
                    i++;
                    Emit(" × ");
                    left = new Bin('*', left, Unary());
                    continue;
                }
                if (c is not ('/' or '÷')) break;
                i++;
                Emit(" ÷ ");
                left = new Bin('/', left, Unary());
            }
            return left;
        }

        /****An 'x' is a times sign only when no letter follows it.*/
        private bool IsTimesX() => i + 1 < s.Length && !char.IsLetter(s[i + 1]);

        /// <summary>
        /// A leading minus binds tighter than × or ÷ and is written with no space; a leading plus
        /// is dropped from the tidy form.
        /// </summary>
        private Node Unary()
        {
            char c = Peek();
            if (c is '-' or '–' or '−')
            {
                i++;
                Emit("−");
                return new Neg(Unary());
            }
            if (c == '+')
            {
                i++;
                return Unary();
            }
            return Atom();
        }

        private Node Atom()
        {
            char c = Peek();
            if (c == '(')
            {
                i++;
                Emit("(");
                Node inner = Compare();
                if (Peek() != ')') throw new FormulaError("A bracket “(” is not closed.");
                i++;
                Emit(")");
                return inner;
            }
            // A number may end in %, so "15%" evaluates as 0.15 while the tidy form keeps "15%". A
            // second dot makes TryParse fail.
            if (char.IsDigit(c) || c == '.')
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                string digits = s[start..i];
                bool pct = i < s.Length && s[i] == '%';
                if (pct) i++;
                if (!decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                    throw new FormulaError("“" + digits + "” is not a number.");
                Emit(digits + (pct ? "%" : ""));
                return new Num(pct ? number / 100 : number);
            }
            // A run of letters is read as one upper-case word; it is a function call only when a
            // known name is followed by "(".
            if (char.IsLetter(c))
            {
                int start = i;
                while (i < s.Length && char.IsLetter(s[i])) i++;
                string name = s[start..i].ToUpperInvariant();
                if (Peek() == '(' && Funcs.TryGetValue(name, out var arity))
                {
                    i++;
                    Emit(name + "(");
                    List<Node> args = new List<Node>();
                    // An empty list such as SUM() parses, then fails the count check because every
                    // function needs at least one value.
                    if (Peek() != ')')
                    {
                        while (true)
                        {
                            args.Add(Compare());
                            char sep = Peek();
                            if (sep is not (',' or ';')) break;
                            i++;
                            Emit(", ");
                        }
                    }
                    if (Peek() != ')') throw new FormulaError(name + "( is not closed with “)”.");
                    i++;
                    Emit(")");
                    if (args.Count < arity.Min || args.Count > arity.Max)
                        throw new FormulaError($"{name} takes {(arity.Min == arity.Max ? arity.Min.ToString() : $"{arity.Min} to {arity.Max}")} value{(arity.Max == 1 ? "" : "s")}.");
                    return new Fn(name, args);
                }
                if (Funcs.ContainsKey(name))
                    throw new FormulaError(name + " needs brackets, for example " + name + "(Q18, 2).");
                // One or two letters are taken as a cell name, and Normalize later checks that
                // name against the inputs and computed columns.
                if (name.Length > 2)
                    throw new FormulaError(name + " is not a cell or a function. Use this row's cells (Q18, AB18…) and SUM, ROUND, IF, MIN, MAX or ABS.");
                // "{r}" is accepted in place of a row number, so stored tidy formulas read back
                // in.
                if (i < s.Length && s[i] == '{')
                {
                    if (!s[i..].StartsWith("{r}", StringComparison.Ordinal))
                        throw new FormulaError("Did not understand “{”.");
                    i += 3;
                }
                else
                {
                    int digitsStart = i;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    // With no row given, the example message uses 18.
                    if (digitsStart == i)
                        throw new FormulaError($"Write the cell with its row number, for example {name}{row.GetValueOrDefault(18)}.");
                    int written = int.Parse(s[digitsStart..i], CultureInfo.InvariantCulture);
                    // Rows are compared only when a row was given, as in Normalize.
                    if (row is int own && written != own)
                        throw new FormulaError($"{name}{written} is on another row. A line formula uses the cells of its own row ({name}{own}).");
                }
                Refs.Add(name);
                // The row number is dropped from the tidy form and written as "{r}".
                Emit(name + "{r}");
                return new Ref(name);
            }
            throw new FormulaError(c != '\0' ? $"Did not understand “{c}”." : "The formula ends too early.");
        }
    }
}

/****A formula the line cannot use; the message is shown to the estimator.*/
public sealed class FormulaError : Exception
{
    /// <summary>
    /// Apply catches this while parsing and skips the formula; Normalize lets it reach the caller.
    /// </summary>
    public FormulaError(string message) : base(message)
    {
    }
}
