/*
 * Reads track identity and sector boundaries from game session data, given either as an object or
 * through a path-based lookup delegate. TrackIdentity.Field tries four candidate locations in
 * order and returns the first text that is non-blank after whitespace cleanup. Those locations are
 * the session's Dictionnary.WeekendInfo, its WeekendInfo, and then the same two paths through the
 * delegate. Read builds a JSON object of name, short name, layout and id from those fields.
 * TrackSectors resolves the session the same way, then takes the first sector list whose start
 * fractions form a gap-free, strictly rising series beginning with sector 0 at 0.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DalvaTra {
    public static class TrackIdentity {
        /// <summary>
        /// Any exception from the lookup delegate is swallowed and treated as a missing value, so
        /// one failing path does not break the fallback chain.
        /// </summary>
        static object Get(Func<string, object> get, string suffix) {
            try { return get("DataCorePlugin.GameRawData.SessionData." + suffix); }
            catch { return null; }
        }
        /// <summary>
        /// Converts with the invariant culture, so numbers format the same on any locale, then
        /// collapses each whitespace run to one space and trims; null becomes an empty string. For
        /// example, two words separated by a newline and several spaces come back joined by a
        /// single space.
        /// </summary>
        static string Text(object value) {
            return Regex.Replace(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", @"\s+", " ").Trim();
        }
        public static string Field(Func<string, object> get, object session, string key) {
            // Fills in a null session from the lookup delegate before the object-based candidates
            // are read.
            session = TrackSectors.Session(get, session);
            // All four candidates are evaluated when the array is built, even when the first one
            // already has text.
            object[] values = {
                Telemetry.Get(Telemetry.Get(Telemetry.Get(session, "Dictionnary"), "WeekendInfo"), key),
                Telemetry.Get(Telemetry.Get(session, "WeekendInfo"), key),
                Get(get, "Dictionnary.WeekendInfo." + key),
                Get(get, "WeekendInfo." + key)
            };
            foreach (object value in values) {
                string text = Text(value);
                if (text.Length > 0) return text;
            }
            return "";
        }
        public static JObject Read(Func<string, object> get, object session, string fallback) {
            string name = Field(get, session, "TrackDisplayName");
            string shortName = Field(get, session, "TrackDisplayShortName");
            // The short name stands in when the full display name is blank, while trackShortName
            // still reports the short field as read.
            if (name.Length == 0) name = shortName;
            fallback = Text(fallback);
            // The fallback is used only when both names are blank, it contains at least one
            // capital letter in A–Z or the accented Latin capital range, and it has no backslash.
            // A path-like value is therefore rejected, while a plain name such as Monza is
            // accepted.
            if (name.Length == 0 && Regex.IsMatch(fallback, @"[A-ZÀ-Ý]") && !fallback.Contains("\\"))
                name = fallback;
            return new JObject(new JProperty("trackName", name), new JProperty("trackShortName", shortName),
                new JProperty("trackLayout", Field(get, session, "TrackConfigName")), new JProperty("trackId", Field(get, session, "TrackID")));
        }
    }

    public static class TrackSectors {
        /// <summary>
        /// Tries the SessionData path directly, then the SessionData member of the GameRawData
        /// object, ignoring any lookup failure; returns null if both miss.
        /// </summary>
        public static object Session(Func<string, object> get, object session) {
            if (session == null) { try { session = get("DataCorePlugin.GameRawData.SessionData"); } catch { } }
            if (session == null) { try { session = Telemetry.Get(get("DataCorePlugin.GameRawData"), "SessionData"); } catch { } }
            return session;
        }
        static object Get(Func<string, object> get, string suffix) {
            try { return get("DataCorePlugin.GameRawData.SessionData." + suffix); }
            catch { return null; }
        }
        /// <summary>
        /// Returns null, meaning the source is rejected, for a non-enumerable value, a string, or
        /// any entry whose SectorNum is not a whole number in 0..255. It also rejects any entry
        /// whose SectorStartPct lies outside [0, 1), and any duplicate sector number.
        /// </summary>
        static JArray Read(object value) {
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string) return null;
            // The sorted dictionary orders sectors by number whatever the input order.
            SortedDictionary<int, double> map = new SortedDictionary<int, double>();
            foreach (object source in values) {
                double? rawNumber = Values.N(Values.T(Telemetry.Get(source, "SectorNum")));
                double? rawStart = Values.N(Values.T(Telemetry.Get(source, "SectorStartPct")));
                if (!rawNumber.HasValue || !rawStart.HasValue || rawNumber.Value < 0d || rawNumber.Value >= 256d ||
                        Math.Floor(rawNumber.Value) != rawNumber.Value || rawStart.Value < 0d || rawStart.Value >= 1d)
                    return null;
                int number = (int)rawNumber.Value;
                if (map.ContainsKey(number)) return null;
                map.Add(number, rawStart.Value);
            }
            // Sector 0 must be present and must start at exactly 0.
            if (map.Count == 0 || map.First().Key != 0 || map.First().Value != 0d) return null;
            JArray result = new JArray();
            int expected = 0;
            // -1 lies below every accepted start, so sector 0 at 0 always passes the first
            // comparison.
            double previous = -1f;
            foreach (KeyValuePair<int, double> item in map) {
                // Numbers must run 0, 1, 2… without a gap, and starts must rise strictly. Example:
                // {0: 0, 1: 0.4, 2: 0.7} yields [0, 0.4, 0.7], but dropping sector 1 or giving it
                // a start of 0 rejects the whole list.
                if (item.Key != expected++ || item.Value <= previous)
                    return null;
                result.Add(item.Value);
                previous = item.Value;
            }
            return result;
        }
        public static JArray Read(Func<string, object> get, object session) {
            session = Session(get, session);
            object[] sources = { Telemetry.Get(Telemetry.Get(Telemetry.Get(session, "Dictionnary"), "SplitTimeInfo"), "Sectors"),
                    Telemetry.Get(Telemetry.Get(session, "SplitTimeInfo"), "Sectors"), Get(get, "Dictionnary.SplitTimeInfo.Sectors"),
                    Get(get, "SplitTimeInfo.Sectors") };
            // Sources are tried in the same order as in Field; an empty array means none passed
            // validation.
            foreach (object source in sources) {
                JArray sectors = Read(source);
                if (sectors != null) return sectors;
            }
            return new JArray();
        }
    }
}
