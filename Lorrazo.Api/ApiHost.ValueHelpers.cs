/*
 * Small helpers read numbers and text from JSON request bodies and write cleaned numeric figures
 * into an estimate's Extra dictionary as invariant-culture strings. Other helpers read company and
 * "tv." settings and parse stored UTC time stamps without throwing. The nested classes and records
 * are plain data shapes for password, lock, settings-history, away, usage and sheet data, with no
 * behavior of their own.
 */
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
        /// <summary>A number in <paramref name="x"/>: a JSON number or a numeric string; 0 if absent.</summary>
        private static decimal Num(JsonElement x, string n)
        {
            JsonElement v;
            decimal d;
            // The ternary picks the parser by value kind: a JSON number goes through
            // TryGetDecimal, and anything else through GetString and invariant decimal parsing, so
            // "1,250.5" gives 1250.5. A missing property or a failed parse returns zero.
            if (!(x.TryGetProperty(n, out v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetDecimal(out d) : decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d))))
            {
                return decimal.Zero;
            }
            return d;
        }

        /// <summary>A dollar or percent figure typed for a bid, kept in its extra field: blank removes it.</summary>
        private static void SdKeep(string key, string val, EstimateDocument d)
        {
            // Stripping "$", "," and "%" lets "$48,500" or "22%" parse. Whitespace-only input
            // counts as blank and removes the key.
            string s = (val ?? "").Replace("$", "").Replace(",", "").Replace("%", "").Trim();
            if (s.Length == 0)
            {
                d.Extra.Remove(key);
                return;
            }
            decimal x;
            // The error text depends on the key: SalesSubKey gets the dollar hint, and every other
            // key gets the profit-% hint.
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
                throw new UserError(key == SalesSubKey
                    ? "Type the Job Sub Total in dollars (before tax, bond, burden and contingency), for example 48,500."
                    : "Type the profit % as a number, for example 22.");
            // Math.Round uses midpoint-to-even by default, so 22.456 is stored as "22.46" but
            // 2.125 as "2.12".
            d.Extra[key] = Math.Round(x, 2).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A value of <paramref name="cm"/> as text: a string, or a number as written; null otherwise.</summary>
        private static string? D(JsonElement cm, string n)
        {
            JsonElement v;
            if (!cm.TryGetProperty(n, out v)) return null;
            // GetRawText keeps the number exactly as written, so 1.50 stays "1.50" rather than
            // becoming "1.5".
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
            return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>A number into the bid's extra field; anything that is not a number leaves it as it was.</summary>
        private static void Dc(string key, string? v, EstimateDocument d)
        {
            decimal x;
            // A null or non-numeric v fails TryParse and leaves Extra unchanged. Unlike SdKeep, no
            // symbols are stripped and nothing is rounded.
            if (decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
                d.Extra[key] = x.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing setting becomes "", so callers always get a non-null string.
        /// </summary>
        private string Company(string k) { return core.Settings.Get("company." + k) ?? ""; }

        /// <summary>A stored UTC time stamp; <see cref="DateTime.MinValue"/> when it cannot be read.</summary>
        internal static DateTime StampOf(string s)
        {
            DateTime d;
            // AssumeUniversal treats a stamp with no offset as UTC, and AdjustToUniversal converts
            // one with an offset to UTC.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Unlike Company, this passes through whatever Settings.Get returns for a missing key.
        /// </summary>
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
    }
}
