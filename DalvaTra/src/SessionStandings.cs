/*
 * Builds and keeps standings for timed practice and qualifying sessions from telemetry. Candidates
 * turns session result entries into driver rows keyed by Key, and can patch those entries with
 * live per-car lap arrays; it leaves out pace cars and spectators. Apply merges each frame's rows
 * into the stored dictionary, keeping each driver's lowest positive best lap and highest lap count
 * across frames. It then re-ranks every class and writes standings, class count, class best and
 * the player's position back into the frame. Stored rows and the player key persist between Apply
 * calls until Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace DalvaTra {
    public class SessionStandings {
        /// <summary>
        /// Rows by result key, accumulated across Apply calls; each value is a clone held here, not
        /// the frame's own object.
        /// </summary>
        private readonly Dictionary<string, JObject> stored = new Dictionary<string, JObject>();
        /// <summary>
        /// Result key of the player from the latest frame that identified one; a later frame that
        /// identifies none leaves it unchanged.
        /// </summary>
        private string player = "";
        public void Clear() { stored.Clear(); player = ""; }
        private static double? Number(object v) { return Values.N(Values.T(v)); }
        private static string Text(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Apply handles only these session names and leaves frames of any other session untouched.
        /// </summary>
        public static bool Timed(string session) { return session == "Practice" || session == "Qualy" || session == "Solo Qualy"; }
        public static object Session(object raw, double? number, string type) {
            // Session data may be wrapped in a "Dictionnary" member; otherwise raw is read
            // directly.
            var root = Telemetry.Get(raw, "Dictionnary") ?? raw;
            var source = Telemetry.Get(Telemetry.Get(root, "SessionInfo"), "Sessions") as IEnumerable;
            if (source == null) return null;
            var sessions = source.Cast<object>().ToList();
            // With an explicit number the match is exact and no type fallback is tried, so an
            // unknown number yields null.
            if (number != null) return sessions.FirstOrDefault(s => Number(Telemetry.Get(s, "SessionNum")) == number);
            // Without a number, Practice matches types containing "practice" and any other type
            // matches "qual"; zero or several matches return null.
            var fallback = sessions.Where(s => Text(Telemetry.Get(s, "SessionType")).IndexOf(type == "Practice" ? "practice" : "qual", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return fallback.Count == 1 ? fallback[0] : null;
        }
        public static string Key(object metadata, string fallback) {
            var user = Number(Telemetry.Get(metadata, "UserID"));
            // UserID 123 gives "user:123"; a missing or non-positive id gives "driver:" plus the
            // fallback name, and rows are compared by this string.
            return user > 0 ? "user:" + user.Value.ToString(CultureInfo.InvariantCulture) : "driver:" + fallback;
        }
        public static void Name(JObject row, string full) {
            // Last word is the surname by default, so "Ana Lima" splits into "Ana" and "Lima"; a
            // single word leaves given empty.
            var parts = (full ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int split = Math.Max(0, parts.Length - 1);
            // Only middle words are checked, and the first particle starts the surname: "Ana de la
            // Cruz" gives given "Ana", surname "de la Cruz".
            for (int i = 1; i < parts.Length - 1; i++)
                if (new[] { "da", "de", "del", "dos", "das", "van", "von", "di", "du", "der", "den" }.Contains(parts[i].ToLowerInvariant())) { split = i; break; }
            row["given"] = string.Join(" ", parts.Take(split));
            row["surname"] = string.Join(" ", parts.Skip(split));
        }
        public static JArray Candidates(JArray rows, List<object> metadata, object session, int playerIndex, Dictionary<string, int> ranks, Func<string, object> raw = null) {
            // Metadata entries that can be real drivers: non-negative car index, not the pace car,
            // not a spectator.
            var metaRows = metadata.Where(m => Number(Telemetry.Get(m, "CarIdx")) >= 0 && Number(Telemetry.Get(m, "CarIsPaceCar")) != 1 && Number(Telemetry.Get(m, "IsSpectator")) != 1).ToList();
            var valid = new HashSet<string>(metaRows.Select(m => Key(m, Text(Telemetry.Get(m, "UserName")))));
            // Incoming rows are cloned and kept only if their key matches such a driver; with no
            // metadata at all every row is kept.
            var output = new JArray(rows.OfType<JObject>().Where(r => metadata.Count == 0 || valid.Contains(Values.S(r["resultKey"]))).Select(r => r.DeepClone()));
            var local = metadata.FirstOrDefault(m => Number(Telemetry.Get(m, "CarIdx")) == playerIndex);
            string localKey = local == null ? "" : Key(local, Text(Telemetry.Get(local, "UserName")));
            // Self is recomputed from the local car's key only when metadata holds the local car.
            if (localKey.Length > 0) foreach (var row in output.OfType<JObject>()) row["self"] = Values.S(row["resultKey"]) == localKey;
            var positions = Telemetry.Get(session, "ResultsPositions") as IEnumerable;
            var results = positions == null ? new List<object>() : positions.Cast<object>().ToList();
            // Live arrays are indexed by car index; they add cars missing from session results and
            // improve those already there.
            if (raw != null) {
                var bestTimes = raw("CarIdxBestLapTime") as IList;
                var laps = raw("CarIdxLapCompleted") as IList;
                foreach (var metaRow in metaRows) {
                    int car = (int)Number(Telemetry.Get(metaRow, "CarIdx")).Value;
                    double? time = bestTimes == null || car >= bestTimes.Count ? null : Number(bestTimes[car]);
                    double? count = laps == null || car >= laps.Count ? null : Number(laps[car]);
                    // Cars with neither a positive lap time nor a completed lap are skipped.
                    if (!(time > 0) && !(count > 0)) continue;
                    int i = results.FindIndex(r => Number(Telemetry.Get(r, "CarIdx")) == car);
                    // Added entries carry no ClassPosition, so their rows get no pos from this
                    // method.
                    if (i < 0) results.Add(new JObject(new JProperty("CarIdx", car), new JProperty("FastestTime", time), new JProperty("LapsComplete", count)));
                    else {
                        var old = results[i];
                        double? oldTime = Number(Telemetry.Get(old, "FastestTime"));
                        // Keeps the lower positive fastest time and the higher lap count, e.g. old
                        // 92.4 with live 91.8 keeps 91.8; ClassPosition and LastTime come from the
                        // old entry.
                        results[i] = new JObject(new JProperty("CarIdx", car), new JProperty("ClassPosition", Number(Telemetry.Get(old, "ClassPosition"))), new JProperty("FastestTime", time > 0 && (!(oldTime > 0) || time < oldTime) ? time : oldTime), new JProperty("LapsComplete", Math.Max(count ?? 0, Number(Telemetry.Get(old, "LapsComplete")) ?? 0)), new JProperty("LastTime", Number(Telemetry.Get(old, "LastTime"))));
                    }
                }
            }
            foreach (var item in results) {
                // A missing car index becomes -1, which the next check skips.
                int car = (int)(Number(Telemetry.Get(item, "CarIdx")) ?? -1);
                var meta = metadata.FirstOrDefault(m => Number(Telemetry.Get(m, "CarIdx")) == car);
                if (car < 0 || meta == null || Number(Telemetry.Get(meta, "CarIsPaceCar")) == 1 || Number(Telemetry.Get(meta, "IsSpectator")) == 1) continue;
                double? best = Number(Telemetry.Get(item, "FastestTime")), laps = Number(Telemetry.Get(item, "LapsComplete"));
                string key = Key(meta, Text(Telemetry.Get(meta, "UserName")));
                var row = output.OfType<JObject>().FirstOrDefault(r => Values.S(r["resultKey"]) == key);
                // A driver found in results but not in the incoming rows gets a fresh row, marked
                // disconnected, with no gap and no flags.
                if (row == null) {
                    string name = Text(Telemetry.Get(meta, "UserName")), cls = Text(Telemetry.Get(meta, "CarClassID")), licence = Text(Telemetry.Get(meta, "LicString"));
                    // Rating is IRating divided by 1000, e.g. 2350 gives 2.35, and null when not
                    // positive; licence keeps only its first letter, uppercased.
                    row = new JObject(new JProperty("id", name), new JProperty("resultKey", Key(meta, name)), new JProperty("carIndex", car), new JProperty("classId", cls),
                        new JProperty("category", Text(Telemetry.Get(meta, "CarClassShortName"))), new JProperty("rank", ranks.TryGetValue(cls, out var rank) ? rank : 0),
                        new JProperty("number", Text(Telemetry.Get(meta, "CarNumber"))), new JProperty("country", Nationalities.FromDriver(meta)),
                        new JProperty("brand", Telemetry.Brand(Text(Telemetry.Get(meta, "CarScreenName")) + " " + Text(Telemetry.Get(meta, "CarPath")))),
                        new JProperty("licence", licence.Length > 0 ? licence.Substring(0, 1).ToUpperInvariant() : ""), new JProperty("rating", Number(Telemetry.Get(meta, "IRating")) > 0 ? Number(Telemetry.Get(meta, "IRating")) / 1000 : null),
                        new JProperty("self", car == playerIndex), new JProperty("connected", false), new JProperty("gap", null), new JProperty("flags", new JArray()));
                    Name(row, name);
                    output.Add(row);
                }
                // Best only improves: it is replaced when the new time is positive and either
                // lower or no positive best is set yet.
                if (best > 0 && (!(Values.N(row["best"]) > 0) || best < Values.N(row["best"]))) row["best"] = Values.T(best);
                row["participated"] = true;
                row["completedLaps"] = Math.Max(Values.Num(row["completedLaps"], 0d), laps ?? 0);
                row["last"] = Values.T(Number(Telemetry.Get(item, "LastTime")));
                // ClassPosition is zero-based, so 0 becomes pos 1; a missing or negative value
                // leaves pos unchanged.
                if (Number(Telemetry.Get(item, "ClassPosition")) >= 0) row["pos"] = Values.T(Number(Telemetry.Get(item, "ClassPosition")) + 1);
            }
            return output;
        }
        public void Apply(JObject frame) {
            if (!Timed(Values.S(frame["session"]))) return;
            // Rows come from standingsDrivers when present, otherwise from drivers.
            var rows = (frame["standingsDrivers"] as JArray ?? frame["drivers"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var key = Values.S(frame["playerResultKey"]);
            // Player key is resolved in order: explicit result key, reference driver id as a user
            // key, then the one row flagged self; several self rows resolve nothing.
            if (key.Length == 0 && Values.N(frame["referenceDriverId"]) > 0) key = "user:" + Values.Num(frame["referenceDriverId"], 0d).ToString(CultureInfo.InvariantCulture);
            if (key.Length == 0) { var own = rows.Where(r => Values.B(r["self"])).Select(r => Values.S(r["resultKey"]).Length > 0 ? Values.S(r["resultKey"]) : Values.S(r["id"])).Distinct().ToList(); if (own.Count == 1) key = own[0]; }
            if (key.Length > 0) player = key;
            // Live fields are reset on every stored row so drivers absent from this frame do not
            // keep a stale self flag, gap or flags.
            foreach (var row in stored.Values) { row["self"] = false; row["connected"] = false; row["flags"] = new JArray(); row["gap"] = JValue.CreateNull(); }
            foreach (var row in rows) {
                string rowKey = Values.S(row["resultKey"]); if (rowKey.Length == 0) rowKey = Values.S(row["id"]); if (rowKey.Length == 0) continue;
                stored.TryGetValue(rowKey, out var existing);
                // A new key is stored only with some sign of activity (participated, connected,
                // positive best or laps), except the player's own row.
                if (existing == null && !Values.B(row["participated"]) && !Values.B(row["connected"]) && !(Values.N(row["best"]) > 0) && Values.Num(row["completedLaps"], 0d) <= 0 && rowKey != player) continue;
                var merged = (JObject)row.DeepClone();
                // Keeps the lower positive best and the higher lap count, so a frame with worse or
                // missing values cannot undo earlier progress.
                if (existing != null && Values.N(existing["best"]) > 0 && (!(Values.N(merged["best"]) > 0) || Values.N(existing["best"]) < Values.N(merged["best"]))) merged["best"] = existing["best"].DeepClone();
                if (existing != null) merged["completedLaps"] = Math.Max(Values.Num(existing["completedLaps"], 0d), Values.Num(merged["completedLaps"], 0d));
                stored[rowKey] = merged;
            }
            foreach (var item in stored) item.Value["self"] = player.Length > 0 && item.Key == player;
            // Positions restart at 1 in each class: best ascending with no-best rows last, then
            // previous pos, then id; bests 90.1, none, 89.7 give pos 2, 3, 1.
            foreach (var group in stored.Values.GroupBy(r => Values.S(r["classId"])))
            {
                int i = 1;
                foreach (var row in group.OrderBy(r => Values.N(r["best"]) > 0 ? Values.Num(r["best"], 0d) : double.MaxValue).ThenBy(r => Values.N(r["pos"]) > 0 ? Values.Num(r["pos"], 0d) : double.MaxValue).ThenBy(r => Values.S(r["id"]))) row["pos"] = i++;
            }
            // Class figures use the frame's playerClass; classBest is the lowest positive best
            // there, or null when none is set.
            var classRows = stored.Values.Where(r => Values.S(r["classId"]) == Values.S(frame["playerClass"])).ToList();
            // Clones are written so later edits to the frame do not alter stored rows.
            frame["standingsDrivers"] = new JArray(stored.Values.Select(r => r.DeepClone()));
            frame["classCount"] = classRows.Count;
            frame["classBest"] = Values.T(classRows.Select(r => Values.N(r["best"])).Where(v => v > 0).DefaultIfEmpty().Min());
            var self = classRows.FirstOrDefault(r => Values.B(r["self"]));
            // Position is written only when the self row belongs to the player's class.
            if (self != null) frame["position"] = self["pos"].DeepClone();
            // Drivers are matched to stored rows by id and class, not result key, to copy the
            // recomputed pos.
            foreach (var driver in (frame["drivers"] as JArray ?? new JArray()).OfType<JObject>()) { var match = stored.Values.FirstOrDefault(r => Values.S(r["id"]) == Values.S(driver["id"]) && Values.S(r["classId"]) == Values.S(driver["classId"])); if (match != null) driver["pos"] = match["pos"].DeepClone(); }
        }
    }
}
