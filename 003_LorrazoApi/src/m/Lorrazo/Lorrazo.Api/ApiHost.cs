using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api
{
    public sealed partial class ApiHost
    {
        private static decimal JsonDecimal(string n, ref uj scope)
        {
            JsonElement v;
            decimal x;
            if (!(scope.x.TryGetProperty(n, out v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetDecimal(out x) : decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out x))))
            {
                return decimal.Zero;
            }
            return x;
        }

        private static void SetAmountExtra(string key, string val, ref uk scope)
        {
            string s = (val ?? "").Replace("$", "").Replace(",", "").Replace("%", "").Trim();
            if (s.Length == 0)
            {
                scope.d.Extra.Remove(key);
                return;
            }
            decimal d;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                throw new UserError(key == SalesSubKey
                    ? "Type the Job Sub Total in dollars (before tax, bond, burden and contingency), for example 48,500."
                    : "Type the profit % as a number, for example 22.");
            scope.d.Extra[key] = Math.Round(d, 2).ToString(CultureInfo.InvariantCulture);
        }

        private static string JsonText(string n, ref uk scope)
        {
            JsonElement v;
            if (!scope.cm.TryGetProperty(n, out v)) return null;
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
            return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static void SetDecimalExtra(string key, string v, ref uk scope)
        {
            decimal d;
            if (decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                scope.d.Extra[key] = d.ToString(CultureInfo.InvariantCulture);
        }

        private string Company(string k) { return core.Settings.Get("company." + k) ?? ""; }

        internal static DateTime ParseUtc(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? d : DateTime.MinValue;
        }

        private static string FieldText(string k, ref vi scope)
        {
            JsonElement v;
            if (scope.d.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.String) return v.GetString();
            return (scope.d.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.Number) ? v.GetRawText() : null;
        }

        string TvSetting(string k) => core.Settings.Get("tv." + k);

        private sealed class AcctPw
        {
            public string Hash { get; set; } = "";
            public string Recovery { get; set; } = "";
            public int Tries { get; set; }
            public string LockedUntil { get; set; }
            public string SetAt { get; set; } = "";
        }

        public sealed record SettingsHistory(string At, string By, string What, Dictionary<string, string> Prev);

        private sealed record AwayPrefs(bool On, string From, string To, bool Pause, bool Line, bool Move, bool Show, string Text);

        private sealed record ClPart(string Kind, string Path, string Name);

        private sealed class SlkState
        {
            public bool On { get; set; }
            public string Hash { get; set; } = "";
            public int Minutes { get; set; } = 10;
            public int Tries { get; set; }
            public string WaitUntil { get; set; }
            public string SetAt { get; set; } = "";
            public List<string> Log { get; set; } = new List<string>();
        }

        private sealed partial record RateMeUsage(int SignIns, int Quotes, int Days);

        private sealed record XSheet(string Key, string Sheet, string Title, List<string> Head, List<string> Fmt, List<List<object>> Rows);

        private sealed record ILists(string Name, string Kind, List<string> Head, List<List<string>> Rows);
    }
}
