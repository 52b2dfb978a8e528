/*
 * Builds race classification rows for each frame and keeps them consistent from one frame to the
 * next. The static Populate reads driver metadata and per-car telemetry arrays through a raw
 * lookup and writes raceDrivers. Apply merges raceDrivers, or standingsDrivers while the grid is
 * active, into a per-car cache that keeps retirement and earlier positions. It passes that cache
 * to RaceProgress, then writes positions back into the frame's standingsDrivers, drivers and
 * irEntrants arrays. The cache lasts across frames until Clear is called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalvaTra {
    public sealed class RaceClassification {
        /// <summary>
        /// Latest row per car, keyed by EntryKey. A row is replaced on each frame its car appears
        /// in the source, and otherwise stays, marked disconnected, until Clear.
        /// </summary>
        private readonly Dictionary<string, JObject> byResult = new Dictionary<string, JObject>();
        private readonly RaceProgress race = new RaceProgress();
        /// <summary>
        /// Resets the cache and the progress tracker together, so kept positions and retirement
        /// flags start over.
        /// </summary>
        public void Clear() { byResult.Clear(); race.Clear(); }
        static object Raw(object value, string name) { return Telemetry.Get(value, name); }
        static double? Num(object value) { return Values.N(Values.T(value)); }
        /// <summary>
        /// Null becomes the empty string, so callers can test Length without a null check.
        /// </summary>
        static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Null or anything not enumerable gives an empty list.
        /// </summary>
        static List<object> Rows(object value) { var rows = value as IEnumerable; return rows != null ? rows.Cast<object>().ToList() : new List<object>(); }
        /// <summary>
        /// A missing array or an index out of range gives null instead of throwing, so absent
        /// telemetry reads as no value.
        /// </summary>
        static object At(object value, int index) { var list = value as IList; return list != null && index >= 0 && index < list.Count ? list[index] : null; }
        /// <summary>
        /// A non-negative carIndex wins, so carIndex 7 gives "car:7". Otherwise the resultKey is
        /// used, and Apply skips a row whose key comes out empty.
        /// </summary>
        static string EntryKey(JObject row) { var index = Values.N(row["carIndex"]); return index >= 0 ? "car:" + Values.S(row["carIndex"]) : Values.S(row["resultKey"]); }
        /// <summary>
        /// The session's SessionLaps takes priority over rawTotal. Only a whole count from 1 to
        /// 32766 is returned: 25 stays 25, while 25.5, 0 or 32767 give null.
        /// </summary>
        public static double? ScheduledLaps(object session, double? number, object rawTotal) {
            var current = SessionStandings.Session(session, number, "Race");
            var total = Num(Raw(current, "SessionLaps") ?? rawTotal);
            return total.HasValue && total.Value >= 1 && total.Value < short.MaxValue && Math.Floor(total.Value) == total.Value ? total : null;
        }
        public static void Populate(JObject frame, JArray allRows, List<object> metadata, object session, Func<string, object> raw, Dictionary<string, int> ranks) {
            // Only race frames get raceDrivers; any other session leaves the frame untouched.
            if (Values.S(frame["session"]) != "Race") return;
            var raceSession = SessionStandings.Session(session, Num(raw("SessionNum")), "Race"); var flat = Rows(Raw(raceSession, "ResultsPositions")); var nativePos = raw("CarIdxClassPosition"); var flags = raw("CarIdxSessionFlags"); var rows = new JArray();
            var laps = raw("CarIdxLap"); var done = raw("CarIdxLapCompleted"); var pct = raw("CarIdxLapDistPct"); var surface = raw("CarIdxTrackSurface");
            frame["raceState"] = Values.T(Num(raw("SessionState"))); var player = (int)Values.Num(frame["playerCarIndex"], -1);
            // A SessionState of 6 or more marks every car as finished in the loop below.
            var finished = Num(raw("SessionState")) >= 6;
            // Drops pace cars, spectators and entries with no non-negative CarIdx; for a repeated
            // CarIdx only the first entry is kept.
            foreach (var entry in metadata.Where(m => { var i = Num(Raw(m, "CarIdx")); return i >= 0 && Num(Raw(m, "CarIsPaceCar")) != 1 && Num(Raw(m, "IsSpectator")) != 1; }).GroupBy(m => Num(Raw(m, "CarIdx"))).Select(g => g.First())) {
                var idx = (int)Num(Raw(entry, "CarIdx")); var cls = Text(Raw(entry, "CarClassID")); var name = Text(Raw(entry, "UserName")); var key = SessionStandings.Key(entry, name);
                var matchedRow = allRows.OfType<JObject>().FirstOrDefault(r => Values.S(r["resultKey"]) == key);
                // A matched row is cloned so allRows itself is not changed; only a new row gets
                // the default fields below.
                var row = matchedRow == null ? new JObject() : (JObject)matchedRow.DeepClone();
                var result = flat.FirstOrDefault(p => Num(Raw(p, "CarIdx")) == idx);
                if (matchedRow == null) {
                    var lic = Text(Raw(entry, "LicString"));
                    row["id"] = name; SessionStandings.Name(row, name); row["resultKey"] = key; row["classId"] = cls; row["category"] = Text(Raw(entry, "CarClassShortName"));
                    row["rank"] = ranks.TryGetValue(cls, out var rank) ? rank : 0; row["number"] = Text(Raw(entry, "CarNumber")); row["country"] = Nationalities.FromDriver(entry);
                    row["brand"] = Telemetry.Brand(Text(Raw(entry, "CarScreenName")) + " " + Text(Raw(entry, "CarPath")));
                    // An IRating of 2500 is stored as a rating of 2.5; zero or a missing value
                    // gives null.
                    row["licence"] = lic.Length > 0 ? lic.Substring(0, 1).ToUpperInvariant() : ""; row["rating"] = Values.T(Num(Raw(entry, "IRating")) > 0 ? Num(Raw(entry, "IRating")) / 1000 : null);
                    row["connected"] = false; row["flags"] = new JArray(); row["gap"] = JValue.CreateNull();
                }
                var nativeSpot = Num(Raw(result, "ClassPosition")); var rawNative = Num(At(nativePos, idx));
                // Bit 1 of the car's session flags also counts as retired; a missing flag reads as
                // 0.
                var retired = finished || ((int)(Num(At(flags, idx)) ?? 0) & 1) != 0;
                row["carIndex"] = idx; row["self"] = idx == player; row["gridPending"] = false; row["raceFinished"] = retired;
                // The result's ClassPosition is stored plus one, so 0 becomes 1. A native position
                // of 0 or less is stored as null.
                row["resultPosition"] = Values.T(nativeSpot >= 0 ? nativeSpot + 1 : null); row["nativePosition"] = Values.T(rawNative > 0 ? rawNative : null);
                row["raceLap"] = Values.T(Num(At(laps, idx))); row["raceCompleted"] = Values.T(Num(At(done, idx))); row["racePct"] = Values.T(Num(At(pct, idx))); row["raceSurface"] = Values.T(Num(At(surface, idx)));
                // Retired cars take the result position; other cars prefer a positive native
                // position, then the result position, then the row's earlier pos. For example, a
                // retired car with ClassPosition 2 and native 5 gets pos 3.
                row["pos"] = Values.T(retired && nativeSpot >= 0 ? nativeSpot + 1 : (rawNative > 0 ? rawNative : (nativeSpot >= 0 ? nativeSpot + 1 : Values.N(row["pos"]))));
                // Times are written only when positive, so a cloned row keeps its earlier best and
                // last otherwise.
                if (Num(Raw(result, "FastestTime")) > 0) row["best"] = Values.T(Num(Raw(result, "FastestTime"))); if (Num(Raw(result, "LastTime")) > 0) row["last"] = Values.T(Num(Raw(result, "LastTime"))); row["completedLaps"] = Values.T(Num(Raw(result, "LapsComplete")));
                if (matchedRow == null) { row["interval"] = JValue.CreateNull(); row["lapDiff"] = 0; }
                rows.Add(row);
            }
            // Without driver metadata, fall back to the parsed result rows.
            if (metadata.Count == 0) foreach (var source in allRows.OfType<JObject>()) rows.Add(source.DeepClone());
            frame["raceDrivers"] = rows;
        }
        public void Apply(JObject frame) {
            // Replays and non-race sessions leave both the frame and the cache unchanged.
            if (Values.S(frame["session"]) != "Race" || Values.B(frame["replay"])) return;
            frame["raceOrderManaged"] = true;
            frame["raceOrderLive"] = false;
            bool grid = Values.B(frame["gridActive"]);
            var source = (frame[grid ? "standingsDrivers" : "raceDrivers"] as JArray ?? new JArray()).OfType<JObject>();
            // Cars missing from this frame's source keep these reset values, so they show as
            // disconnected with no gap or lap fraction.
            foreach (var d in byResult.Values) { d["connected"] = false; d["gap"] = JValue.CreateNull(); d["racePct"] = JValue.CreateNull(); }
            foreach (var d in source) {
                var key = EntryKey(d); JObject cached; if (key.Length == 0) continue; byResult.TryGetValue(key, out cached);
                var next = (JObject)d.DeepClone();
                bool retired = cached != null && Values.B(cached["raceFinished"]);
                if (grid) {
                    var native = (frame["raceDrivers"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(x => EntryKey(x) == key);
                    // On the grid, standing rows are used, but the live lap fields come from the
                    // matching raceDrivers row.
                    if (native != null) foreach (var name in new[]{"raceLap","raceCompleted","racePct","raceSurface"}) next[name] = native[name] == null ? JValue.CreateNull() : native[name].DeepClone();
                }
                if (cached != null) {
                    // A new positive pos is kept unless the car retired earlier and now has no
                    // result position; then the cached pos stays. For example, retired with pos 4
                    // and resultPosition null keeps the cached pos.
                    bool keepSpot = (Values.N(next["pos"]) ?? 0) > 0 && (!retired || (Values.N(next["resultPosition"]) ?? 0) > 0);
                    if (!keepSpot) next["pos"] = cached["pos"] == null ? JValue.CreateNull() : cached["pos"].DeepClone();
                    // Once retired, a car stays retired for as long as it is cached.
                    next["raceFinished"] = retired || Values.B(next["raceFinished"]);
                    // A disconnected car whose interval is now null keeps its last known interval.
                    if (!Values.B(next["connected"]) && next["interval"] != null && next["interval"].Type == JTokenType.Null && cached["interval"] != null) next["interval"] = cached["interval"].DeepClone();
                }
                byResult[key] = next;
            }
            if (byResult.Count == 0) return;
            int playerIndex = (int)Values.Num(frame["playerCarIndex"], -1); string selectedKey = Values.S(frame["playerResultKey"]);
            // The player is matched by car index when one is known, and otherwise by the selected
            // result key.
            foreach (var d in byResult.Values) d["self"] = playerIndex >= 0 ? Values.N(d["carIndex"]) == playerIndex : selectedKey.Length > 0 && Values.S(d["resultKey"]) == selectedKey;
            race.Apply(frame, byResult.Values);
            // During the grid only lapDiff is reset; standingsDrivers and the player fields are
            // left as they are.
            if (grid) { foreach (var d in (frame["drivers"] as JArray ?? new JArray()).OfType<JObject>()) d["lapDiff"] = 0; return; }
            var own = byResult.Values.FirstOrDefault(p => Values.B(p["self"]));
            if (own != null) { frame["playerClass"] = own["classId"].DeepClone(); frame["position"] = own["pos"] == null ? JValue.CreateNull() : own["pos"].DeepClone(); }
            string playerClass = Values.S(frame["playerClass"]);
            // Counts the cached cars in the player's class; when no row is self, this uses the
            // playerClass already on the frame.
            frame["classCount"] = byResult.Values.Count(p => Values.S(p["classId"]) == playerClass);
            // Multiclass means more than one distinct non-empty class id among the cached cars.
            frame["multiclass"] = byResult.Values.Select(p => Values.S(p["classId"])).Where(s => s.Length > 0).Distinct().Count() > 1;
            // Clones are written so the frame can't change cached rows.
            frame["standingsDrivers"] = new JArray(byResult.Values.Select(d => d.DeepClone()));
            foreach (var d in (frame["drivers"] as JArray ?? new JArray()).OfType<JObject>()) {
                var r = byResult.TryGetValue(EntryKey(d), out var item) ? item : null;
                // Only pos, lapDiff and raceProgress are copied onto the matching driver rows;
                // their other fields stay.
                if (r != null) foreach (var name in new[] { "pos", "lapDiff", "raceProgress" }) d[name] = r[name] == null ? JValue.CreateNull() : r[name].DeepClone();
            }
            foreach (var d in (frame["irEntrants"] as JArray ?? new JArray()).OfType<JObject>()) {
                // Entrants are matched on their index field against the cached carIndex.
                var r = byResult.Values.FirstOrDefault(x => Values.N(x["carIndex"]) == Values.N(d["index"]));
                if (r != null && r["pos"] != null) d["position"] = r["pos"].DeepClone();
            }

        }
    }
}
