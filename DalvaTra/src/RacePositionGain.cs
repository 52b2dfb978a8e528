/*
 * Works out where the player started a race and how many places they have gained since, writing
 * both into a JSON frame object. Populate fills gridStartPosition and gridStartSource by trying
 * the qualifying results first, then the latest earlier qualifying session, then the player's
 * standings row. Apply reads that gridStartPosition, latches it in instance state across frames
 * and compares it with the current position. Clear drops the latched value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DalvaTra
{
    public sealed class RacePositionGain
    {
        /// <summary>
        /// Start position kept between Apply calls; null until a valid grid position is seen or
        /// after Clear.
        /// </summary>
        private int? GridStartPosition;

        public void Clear() => GridStartPosition = null;

        private static object ValueAt(object data, string path) => Telemetry.Get(data, path);
        private static double? RawNumber(object data) => Values.N(Values.T(data));
        private static string RawText(object data) => Convert.ToString(data, CultureInfo.InvariantCulture) ?? "";
        private static List<object> List(object data) => (data as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

        /// <summary>
        /// Accepts only whole numbers from 1 to 1000, so 3.0 gives 3 while 0, 2.5 or null give
        /// null.
        /// </summary>
        private static int? OrdinalPosition(double? value) =>
            value >= 1 && value <= 1000 && value == Math.Floor(value.Value) ? (int?)value.Value : null;

        /// <summary>
        /// Returns the player's one-based position within their car class, or null when it can't be
        /// worked out.
        /// </summary>
        private static int? CountAheadInClass(List<object> cars, List<object> entries, int playerIndex)
        {
            if (playerIndex < 0) return null;
            var self = cars.FirstOrDefault(entry => RawNumber(ValueAt(entry, "CarIdx")) == playerIndex);
            var classPosition = RawNumber(ValueAt(self, "ClassPosition"));
            // ClassPosition is taken as zero-based, so a value of 0 becomes position 1.
            var position = OrdinalPosition(classPosition != null ? classPosition + 1 : null);
            if (position != null) return position;

            var playerEntry = entries.FirstOrDefault(entry => RawNumber(ValueAt(entry, "CarIdx")) == playerIndex);
            var classId = RawText(ValueAt(playerEntry, "CarClassID"));
            var overall = RawNumber(ValueAt(self, "Position"));
            if (classId.Length == 0 || !(overall >= 0)) return null;
            // Car indexes of the player's class from the entry list, leaving out pace cars and
            // spectators.
            var sameClassIds = new HashSet<double>(entries.Where(entry =>
                RawText(ValueAt(entry, "CarClassID")) == classId &&
                RawNumber(ValueAt(entry, "CarIdx")) >= 0 &&
                RawNumber(ValueAt(entry, "CarIsPaceCar")) != 1 && RawNumber(ValueAt(entry, "IsSpectator")) != 1)
                .Select(entry => RawNumber(ValueAt(entry, "CarIdx")).Value));
            // Counts class cars at or ahead of the player's overall position, the player included;
            // overall 5 with classmates at 2 and 4 gives 3.
            var ahead = cars.Where(entry =>
                RawNumber(ValueAt(entry, "CarIdx")) >= 0 &&
                sameClassIds.Contains(RawNumber(ValueAt(entry, "CarIdx")).Value) &&
                RawNumber(ValueAt(entry, "Position")) >= 0 &&
                RawNumber(ValueAt(entry, "Position")) <= overall).Select(entry => RawNumber(ValueAt(entry, "CarIdx"))).Distinct().Count();
            return OrdinalPosition(ahead);
        }

        public static void Populate(JObject f, List<object> metadata, object session, double? number)
        {
            f["gridStartPosition"] = JValue.CreateNull();
            f["gridStartSource"] = JValue.CreateNull();
            if (Values.S(f["session"]) != "Race") return;
            var data = ValueAt(session, "Dictionnary") ?? session;
            // A missing index becomes -1, which makes CountAheadInClass return null.
            var playerIndex = (int)Values.Num(f["playerCarIndex"], -1);
            var position = CountAheadInClass(List(ValueAt(ValueAt(data, "QualifyResultsInfo"), "Results")), metadata, playerIndex);
            var source = "qualifying-grid";
            if (position == null && number != null)
            {
                // Picks the highest-numbered qualifying session (type containing "qual", any case)
                // whose number is below the given one.
                var qualifying = List(ValueAt(ValueAt(data, "SessionInfo"), "Sessions"))
                    .Where(entry => RawText(ValueAt(entry, "SessionType")).IndexOf("qual", StringComparison.OrdinalIgnoreCase) >= 0 && RawNumber(ValueAt(entry, "SessionNum")) < number)
                    .OrderByDescending(entry => RawNumber(ValueAt(entry, "SessionNum")));
                position = CountAheadInClass(List(ValueAt(qualifying.FirstOrDefault(), "ResultsPositions")), metadata, playerIndex);
                source = "qualifying-session";
            }
            // Last resort while the grid is still active: the gridPos of the standings driver
            // flagged as self.
            if (position == null && Values.B(f["gridActive"]))
            {
                var self = ((f["standingsDrivers"] as JArray) ?? new JArray()).OfType<JObject>().FirstOrDefault(driver => Values.B(driver["self"]));
                position = OrdinalPosition(self != null ? Values.N(self["gridPos"]) : null);
                source = "assigned-grid";
            }
            f["gridStartPosition"] = Values.T(position);
            // The source stays null when no position was found.
            if (position != null) f["gridStartSource"] = source;
        }

        public void Apply(JObject f)
        {
            f["positionGain"] = JValue.CreateNull();
            f["raceStartPosition"] = JValue.CreateNull();
            if (Values.S(f["session"]) != "Race" || Values.B(f["replay"])) return;
            var grid = OrdinalPosition(Values.N(f["gridStartPosition"]));
            // While the grid is active each new value replaces the stored one; after that the
            // first stored value is kept.
            if (grid != null && (GridStartPosition == null || Values.B(f["gridActive"]))) GridStartPosition = grid;
            f["raceStartPosition"] = Values.T(GridStartPosition);
            var position = OrdinalPosition(Values.N(f["position"]));
            // Positive means places gained: starting 8th and now 5th gives 3. Left null while the
            // grid is still active.
            if (!Values.B(f["gridActive"]) && GridStartPosition != null && position != null) f["positionGain"] = GridStartPosition.Value - position.Value;
        }
    }
}
