/*
 * Builds a starting-grid standings list for a race frame, but only while the session state is
 * between 1 and 3, and stores it as the frame's standingsDrivers. Each racing car from metadata
 * gets a class grid slot taken from the first source that yields one: qualifying results, an
 * earlier row's gridPos, race results, the latest earlier qualifying session, and finally a count
 * within its class. Rows in allRows that still carry a gridPos but were not rebuilt are then
 * carried over. The finished grid sets the player and class fields on the frame and pushes pos and
 * gridPending into the frame's drivers. Rows from allRows are cloned rather than edited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DalvaTra
{
    public static class GridStandings
    {
        /// <summary>
        /// raw looks up telemetry values by name, and ranks maps a class ID to the rank stored on
        /// newly built rows.
        /// </summary>
        public static void Apply(JObject frame, JArray allRows, List<object> metadata, object session, Func<string, object> raw, Dictionary<string, int> ranks)
        {
            double? state = Number(raw("SessionState"));
            // A null state fails both lifted comparisons, so an unknown state also returns without
            // touching frame.
            if (Values.S(frame["session"]) != "Race" || !(state >= 1) || !(state <= 3)) return;
            object data = Field(session, "Dictionnary") ?? session;
            // Falls back to PlayerCarIdx and then to -1. With -1 no car matches, so each row keeps
            // the self flag it already had.
            int playerIndex = (int)(Number(Field(Field(data, "DriverInfo"), "DriverCarIdx")) ?? Number(raw("PlayerCarIdx")) ?? -1);
            // Keeps the first entry per CarIdx, so duplicate metadata entries still give one grid
            // row per car.
            var racers = metadata.Where(IsRacer).GroupBy(CarIndex).Select(First).ToList();
            var qualifyResults = List(Field(Field(data, "QualifyResultsInfo"), "Results"));
            object raceSession = SessionStandings.Session(session, Number(raw("SessionNum")), "Race");
            var raceResults = List(Field(raceSession, "ResultsPositions"));
            // Picks the qualifying session with the highest SessionNum below the current one. If
            // the current number is unknown, every qualifying session is a candidate.
            var lastQualifying = List(Field(Field(data, "SessionInfo"), "Sessions"))
                .Where(x => Text(Field(x, "SessionType")).IndexOf("qual", StringComparison.OrdinalIgnoreCase) >= 0
                    && (!Number(raw("SessionNum")).HasValue || Number(Field(x, "SessionNum")) < Number(raw("SessionNum"))))
                .OrderByDescending(SessionNumber).FirstOrDefault();
            var lastQualifyingResults = List(Field(lastQualifying, "ResultsPositions"));
            object surfaces = raw("CarIdxTrackSurface"), onPitRoad = raw("CarIdxOnPitRoad");
            JArray grid = new JArray();
            foreach (object driver in racers)
            {
                int carIdx = (int)Number(Field(driver, "CarIdx")).Value;
                string classId = Text(Field(driver, "CarClassID"));
                JObject existing = allRows.OfType<JObject>().FirstOrDefault(x => Values.N(x["carIndex"]) == carIdx);
                object qualifying = qualifyResults.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx);
                // Each later source is tried only while slot is still null, so the first source
                // that yields a value wins.
                double? slot = ClassGridPosition(qualifying);
                if (slot == null && Values.N(existing == null ? null : existing["gridPos"]) > 0) slot = Values.N(existing["gridPos"]);
                if (slot == null) slot = ClassGridPosition(raceResults.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx));
                if (slot == null) slot = ClassGridPosition(lastQualifyingResults.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx));
                // Last resort: counts same-class qualifiers whose Position is at or before this
                // car's, including the car itself. For example, class cars at Positions 0 and 3
                // with this car at 3 give slot 2.
                if (slot == null && Number(Field(qualifying, "Position")) >= 0)
                {
                    var classCars = new HashSet<int>(racers.Where(x => Text(Field(x, "CarClassID")) == classId).Select(CarIndexValue));
                    slot = qualifyResults.Count(x => Number(Field(x, "CarIdx")) >= 0
                        && classCars.Contains((int)Number(Field(x, "CarIdx")).Value)
                        && Number(Field(x, "Position")) >= 0
                        && Number(Field(x, "Position")) <= Number(Field(qualifying, "Position")));
                }
                // A car with no slot from any source gets no row in this loop.
                if (slot > 0)
                {
                    // Only new rows get identity fields built from metadata. Existing rows keep
                    // theirs and are cloned so allRows stays unchanged.
                    JObject row = existing == null ? new JObject() : (JObject)existing.DeepClone();
                    if (existing == null)
                    {
                        string name = Text(Field(driver, "UserName")), licence = Text(Field(driver, "LicString"));
                        row["id"] = name;
                        SessionStandings.Name(row, name);
                        row["resultKey"] = SessionStandings.Key(driver, name);
                        row["classId"] = classId;
                        row["category"] = Text(Field(driver, "CarClassShortName"));
                        int rank;
                        row["rank"] = ranks.TryGetValue(classId, out rank) ? rank : 0;
                        row["number"] = Text(Field(driver, "CarNumber"));
                        row["country"] = Nationalities.FromDriver(driver);
                        row["brand"] = Telemetry.Brand(Text(Field(driver, "CarScreenName")) + " " + Text(Field(driver, "CarPath")));
                        // Only the first letter of the licence string is kept, upper-cased, or an
                        // empty string when there is none.
                        row["licence"] = licence.Length > 0 ? licence.Substring(0, 1).ToUpperInvariant() : "";
                        double? rating = Number(Field(driver, "IRating"));
                        // Divides the rating by 1000, so 2450 becomes 2.45. A zero or missing
                        // rating gives null.
                        row["rating"] = Values.T(rating > 0 ? rating / 1000 : null);
                        row["connected"] = false;
                        row["flags"] = new JArray();
                    }
                    // A car counts as in the pit if telemetry says so or the row already carried a
                    // pit flag.
                    bool inPit = Values.B(Values.T(At(onPitRoad, carIdx))) || Values.B(row["pit"]);
                    double? surface = Number(At(surfaces, carIdx));
                    row["carIndex"] = carIdx;
                    row["self"] = carIdx == playerIndex || (playerIndex < 0 && Values.B(row["self"]));
                    row["pos"] = Values.T(slot);
                    row["gridPos"] = Values.T(slot);
                    // Pending when the surface value is missing, negative, 1 or 2, or the car is
                    // in the pit. Pending rows also lose their flags.
                    row["gridPending"] = surface == null || surface < 0 || surface == 1 || surface == 2 || inPit;
                    row["gap"] = JValue.CreateNull();
                    row["interval"] = JValue.CreateNull();
                    row["lapDiff"] = 0;
                    if (Values.B(row["gridPending"])) row["flags"] = new JArray();
                    grid.Add(row);
                }
            }
            // Carries over earlier grid rows for cars not rebuilt above, skipping any car whose
            // metadata marks it as a non-racer.
            foreach (JObject row in allRows.OfType<JObject>().Where(HasGridPos))
            {
                if (grid.OfType<JObject>().Any(x => Values.N(x["carIndex"]) == Values.N(row["carIndex"]))) continue;
                if (metadata.Any(x => Number(Field(x, "CarIdx")) == Values.N(row["carIndex"]) && !IsRacer(x))) continue;
                JObject copy = (JObject)row.DeepClone();
                copy["pos"] = copy["gridPos"].DeepClone();
                // Here pending holds unless the surface is exactly 3 and the car is not in the
                // pit. A missing carIndex becomes -1, so At returns null and the row is pending.
                copy["gridPending"] = Number(At(surfaces, (int)Values.Num(copy["carIndex"], -1))) != 3 || Values.B(copy["pit"]);
                copy["interval"] = JValue.CreateNull();
                copy["gap"] = JValue.CreateNull();
                copy["lapDiff"] = 0;
                grid.Add(copy);
            }
            frame["gridActive"] = true;
            frame["standingsDrivers"] = grid;
            frame["positionGain"] = JValue.CreateNull();
            // The player's class, position and rank are copied only when some row is marked self.
            var self = grid.OfType<JObject>().FirstOrDefault(IsSelf);
            if (self != null)
            {
                frame["playerClass"] = self["classId"].DeepClone();
                frame["position"] = self["pos"].DeepClone();
                frame["playerRank"] = self["rank"].DeepClone();
            }
            // If no row is marked self, this compares against whatever playerClass frame already
            // holds.
            frame["classCount"] = grid.OfType<JObject>().Count(x => Values.S(x["classId"]) == Values.S(frame["playerClass"]));
            // True when the grid holds more than one distinct class ID.
            frame["multiclass"] = grid.OfType<JObject>().Select(ClassId).Distinct().Count() > 1;
            // Edits the frame's existing driver rows in place, but only for cars that appear in
            // the grid.
            foreach (JObject driver in frame["drivers"] as JArray ?? new JArray())
            {
                var match = grid.OfType<JObject>().FirstOrDefault(x => Values.N(x["carIndex"]) == Values.N(driver["carIndex"]));
                if (match != null)
                {
                    driver["pos"] = match["pos"].DeepClone();
                    driver["gridPending"] = match["gridPending"].DeepClone();
                }
            }
        }

        private static object Field(object value, string name) { return Telemetry.Get(value, name); }
        /// <summary>
        /// Runs the value through Values.T before Values.N, so every lookup here is read through
        /// that same conversion.
        /// </summary>
        private static double? Number(object value) { return Values.N(Values.T(value)); }
        private static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; }
        /// <summary>
        /// Anything that is not enumerable, including null, becomes an empty list.
        /// </summary>
        private static List<object> List(object value) { return (value as IEnumerable)?.Cast<object>().ToList() ?? new List<object>(); }
        /// <summary>
        /// Returns null for a non-list value or an out-of-range index instead of throwing.
        /// </summary>
        private static object At(object value, int index) { return value is IList list && index >= 0 && index < list.Count ? list[index] : null; }
        private static bool IsRacer(object driver) { return Number(Field(driver, "CarIdx")) >= 0 && Number(Field(driver, "CarIsPaceCar")) != 1 && Number(Field(driver, "IsSpectator")) != 1; }
        /// <summary>
        /// Turns a zero-based ClassPosition into a one-based slot, so 0 becomes 1. Missing or
        /// negative values give null.
        /// </summary>
        private static double? ClassGridPosition(object result) { double? position = Number(Field(result, "ClassPosition")); return position >= 0 ? position + 1 : null; }
        private static double? CarIndex(object driver) { return Number(Field(driver, "CarIdx")); }
        private static object First(IGrouping<double?, object> group) { return group.First(); }
        private static double? SessionNumber(object session) { return Number(Field(session, "SessionNum")); }
        private static int CarIndexValue(object driver) { return (int)Number(Field(driver, "CarIdx")).Value; }
        private static bool HasGridPos(JObject row) { return Values.Num(row["gridPos"], 0) > 0; }
        private static bool IsSelf(JObject row) { return Values.B(row["self"]); }
        private static string ClassId(JObject row) { return Values.S(row["classId"]); }
    }
}
