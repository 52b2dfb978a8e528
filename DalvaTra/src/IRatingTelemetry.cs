/*
 * Decides whether the player is in an official, rated race and, if so, lists every rival in the
 * player's class. Populate reads weekend and driver info from the session object, the per-car
 * metadata rows, and live per-car arrays fetched by name through raw. It then writes its results
 * into frame. Live array values take priority, and final race results from SessionStandings
 * fill the gaps. frame must already hold session, replay and sessionKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DalvaTra
{
    public static class IRatingTelemetry
    {
        /// <summary>
        /// A lifted comparison with null is false, so a missing value fails every == 1 or &gt; 0
        /// test below and passes every != 1 test.
        /// </summary>
        private static double? Number(object value) => Values.N(Values.T(value));

        /// <summary>
        /// Returns null instead of throwing when the value is not a list or the index is out of
        /// range, for example -1.
        /// </summary>
        private static object Item(object list, int index)
        {
            var items = list as System.Collections.IList;
            return items == null || index < 0 || index >= items.Count ? null : items[index];
        }

        public static void Populate(JObject frame, object session,
            List<object> metadata, Func<string, object> raw)
        {
            var sessionInfo = Telemetry.Get(session, "Dictionnary") ?? session;
            var weekend = Telemetry.Get(sessionInfo, "WeekendInfo");
            var driverInfo = Telemetry.Get(sessionInfo, "DriverInfo");
            var options = Telemetry.Get(weekend, "WeekendOptions");
            // A missing Official makes the race unofficial, while a missing Unofficial or LeagueID
            // does not; any league ID above zero excludes it.
            var official = Number(Telemetry.Get(weekend, "Official")) == 1
                && Number(Telemetry.Get(options, "Unofficial")) != 1
                && !(Number(Telemetry.Get(weekend, "LeagueID")) > 0);
            var sim = Convert.ToString(Telemetry.Get(weekend, "SimMode"), CultureInfo.InvariantCulture) ?? "";
            // An empty SimMode is tolerated; any mode other than full, compared without regard to
            // case, clears official.
            if (sim.Length > 0 && !sim.Equals("full", StringComparison.OrdinalIgnoreCase)) official = false;
            // Truncated to int, and -1 when neither the driver info nor the raw PlayerCarIdx gives
            // a number.
            var playerIndex = (int)(Number(Telemetry.Get(driverInfo, "DriverCarIdx")) ?? Number(raw("PlayerCarIdx")) ?? -1);
            var player = metadata.FirstOrDefault(m => Number(Telemetry.Get(m, "CarIdx")) == playerIndex);
            var carClassId = Convert.ToString(Telemetry.Get(player, "CarClassID"), CultureInfo.InvariantCulture) ?? "";
            // A missing player row, a spectator, a pace car or an AI driver never counts as
            // official.
            if (player == null || Number(Telemetry.Get(player, "IsSpectator")) == 1
                || Number(Telemetry.Get(player, "CarIsPaceCar")) == 1
                || Number(Telemetry.Get(player, "CarIsAI")) == 1) official = false;
            var sessionNumber = Number(raw("SessionNum"));
            frame["officialRace"] = official && Values.S(frame["session"]) == "Race" && !Values.B(frame["replay"]);
            frame["irPlayerCarIndex"] = playerIndex;
            frame["irSessionState"] = Values.T(Number(raw("SessionState")));
            // Example: sessionKey A, sub-session 123, session number 2, class 4 and car 7 give
            // A|123|2|4|7.
            frame["irSessionKey"] = Values.S(frame["sessionKey"]) + "|" +
                Convert.ToString(Telemetry.Get(weekend, "SubSessionID"), CultureInfo.InvariantCulture) + "|" +
                Convert.ToString(sessionNumber, CultureInfo.InvariantCulture) + "|" + carClassId + "|" + playerIndex;
            frame["irTeamRace"] = Number(Telemetry.Get(weekend, "TeamRacing")) == 1;
            var entrants = new JArray();
            // Attached before the early return, so consumers always see an array, which is empty
            // when the race does not qualify.
            frame["irEntrants"] = entrants;
            if (!Values.B(frame["officialRace"]) || sessionNumber == null || carClassId.Length == 0) return;
            var standings = SessionStandings.Session(session, sessionNumber, "Race");
            var results = Telemetry.Get(standings, "ResultsPositions") as System.Collections.IEnumerable;
            var resultsList = results == null ? new List<object>() : results.Cast<object>().ToList();
            var classPos = raw("CarIdxClassPosition");
            var completed = raw("CarIdxLapCompleted");
            var lap = raw("CarIdxLap");
            var lapPct = raw("CarIdxLapDistPct");
            var flags = raw("CarIdxSessionFlags");
            // Takes bit 0 of the player's per-car flags, else of SessionFlags, else 0; for example
            // 5 & 1 gives true.
            frame["irPlayerFinished"] = ((int)(Number(Item(flags, playerIndex))
                ?? Number(raw("SessionFlags")) ?? 0) & 1) != 0;
            var seen = new HashSet<int>();
            foreach (var driver in metadata)
            {
                var carIdx = (int)(Number(Telemetry.Get(driver, "CarIdx")) ?? -1);
                if (carIdx < 0 || Convert.ToString(Telemetry.Get(driver, "CarClassID"), CultureInfo.InvariantCulture) != carClassId) continue;
                // Keeps only cars in the player's class that are not the pace car, a spectator or
                // AI, and seen lists each car index once.
                if (Number(Telemetry.Get(driver, "CarIsPaceCar")) == 1 || Number(Telemetry.Get(driver, "IsSpectator")) == 1
                    || Number(Telemetry.Get(driver, "CarIsAI")) == 1 || !seen.Add(carIdx)) continue;
                var ranked = resultsList.FirstOrDefault(r => Number(Telemetry.Get(r, "CarIdx")) == carIdx);
                var liveClass = Number(Item(classPos, carIdx));
                var liveLaps = Number(Item(completed, carIdx));
                var liveLap = Number(Item(lap, carIdx));
                var livePct = Number(Item(lapPct, carIdx));
                var finalLaps = Number(Telemetry.Get(ranked, "LapsComplete"));
                var finalClass = Number(Telemetry.Get(ranked, "ClassPosition"));
                // The results class position gets 1 added, so 0 becomes 1; it is used only when
                // the live value is missing or not positive.
                if (!(liveClass > 0) && finalClass >= 0) liveClass = finalClass + 1;
                // A current lap of 5 implies 4 completed laps when the completed count is missing
                // or negative.
                if (!(liveLaps >= 0) && liveLap >= 1) liveLaps = liveLap - 1;
                // Example: 4 laps plus 0.25 gives 4.25; a fraction outside 0..1 gives null.
                var progress = liveLaps >= 0 && livePct >= 0 && livePct <= 1 ? liveLaps + livePct : (double?)null;
                // Falls back to whole laps from the results, with no lap fraction, and flags that
                // it did so.
                var progressFromResult = progress == null && finalLaps >= 0;
                if (progressFromResult) progress = finalLaps;
                // Any lap evidence, live or from the results, marks the car as started.
                var started = liveLaps > 0 || liveLap >= 1 || finalLaps > 0
                    || Number(Telemetry.Get(ranked, "LapsDriven")) > 0;
                entrants.Add(new JObject(
                    new JProperty("index", carIdx), new JProperty("rating", Number(Telemetry.Get(driver, "IRating"))),
                    new JProperty("position", liveClass > 0 ? liveClass : null), new JProperty("progress", progress),
                    new JProperty("progressFromResult", progressFromResult), new JProperty("started", started)));
            }
        }
    }
}
