/*
 * Turns per-frame car data into continuous race progress, where whole laps plus the lap fraction
 * survive line crossings, and derives positions and lap differences from it. Apply is called once
 * per frame with the frame object and its car objects, and it writes results back into both.
 * Entries are keyed by resultKey and carIndex and persist between calls. A sessionTime rewind
 * clears them. While the grid is active, entries are seeded as provisional. During racing they are
 * either carried forward from the last entry or taken from the reported lap counters.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static DalvaTra.Values;

namespace DalvaTra {
    /// <summary>Keeps an unwrapped race progress timeline per car and derives lap differences from it.</summary>
    public sealed class RaceProgress {
        /// <summary>
        /// Stores the last accepted progress, the raw fraction and sessionTime behind it, and
        /// whether the entry is still an unconfirmed grid seed.
        /// </summary>
        sealed class Entry {
            public double Progress, Pct;
            public double Time;
            public bool Provisional;
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        double lastTime = double.NegativeInfinity;

        public void Clear() {
            entries.Clear();
            lastTime = double.NegativeInfinity;
        }

        static string Key(JObject car) => S(car["resultKey"]) + "|" + S(car["carIndex"]);

        /// <summary>
        /// Maps a fraction difference into [-.5, .5], so crossing the line is not read as a full
        /// lap. For example, .05 - .95 = -.9 becomes .1.
        /// </summary>
        static double Wrap(double delta) => delta > .5 ? delta - 1 : delta < -.5 ? delta + 1 : delta;

        static double? Reported(JObject car, double pct) {
            var lap = N(car["raceLap"]);
            var completed = N(car["raceCompleted"]);

            // raceLap counts the lap in progress, so lap 3 at .4 gives 2.4. raceCompleted counts
            // finished laps, so 2 at .4 also gives 2.4.
            if (lap >= 0 && lap.HasValue) return lap - 1 + pct;

            if (completed >= 0 && completed.HasValue) return completed + pct;

            return null;
        }

        /// <summary>Positive means other is ahead of own by whole laps.</summary>
        public static double LapRelation(double other, double own, double? gap) {
            var d = other - own;

            if (Math.Abs(d) < .5) return 0;
            // With no gap, the difference is truncated toward zero: 3.7 - 1.2 = 2.5 gives 2.
            if (!gap.HasValue) return Math.Truncate(Math.Round(d, 6));

            // p is the difference of the fractional parts, and the gap's sign decides which side
            // of the line it lies on. For other 3.1 and own 1.9, p is -.8: a positive gap gives
            // 1.2 + .8 = 2 laps, and a negative gap makes p .2, giving 1.
            var p = other - Math.Floor(other) - (own - Math.Floor(own));

            if (gap < 0 && p < 0) p += 1;
            if (gap > 0 && p > 0) p -= 1;
            if (gap == 0) p = Wrap(p);

            return Math.Round(d - p, MidpointRounding.AwayFromZero);
        }

        public void Apply(JObject frame, IEnumerable<JObject> values) {
            var cars = values.ToList();
            var grid = B(frame["gridActive"]);
            // Falls back to the previous frame's time, or to 0 before the first frame.
            var time = Num(frame["sessionTime"], double.NegativeInfinity == lastTime ? 0 : lastTime);

            // Time going back by more than 2 discards every entry, so old progress is not carried
            // into the rewound timeline.
            if (time < lastTime - 2) Clear();

            lastTime = time;
            frame["raceOrderManaged"] = true;
            frame["raceOrderLive"] = false;

            if (grid) {
                foreach (var cls in cars.GroupBy(c => S(c["classId"]))) {
                    var onGrid = cls.Where(c => {
                        if (!B(c["gridPending"]))
                            if (N(c["racePct"]).HasValue && N(c["racePct"]) >= 0 && N(c["racePct"]) < 1)
                                return true;

                        return false;
                    }).OrderBy(c => Num(c["pos"], 999)).ToList();

                    // The class leader sets the start, and a fraction above .5 counts as still
                    // behind the line. A leader at .98 gives -.02, and a car at .95 then gets -.02
                    // - .03 = -.05.
                    if (0 != onGrid.Count) {
                        var first = Num(onGrid[0]["racePct"], 0);
                        var start = first > .5 ? first - 1 : first;

                        foreach (var car in onGrid) {
                            var pct = Num(car["racePct"], 0);
                            entries[Key(car)] = new Entry { Progress = start + Wrap(pct - first), Pct = pct, Time = time, Provisional = true };
                        }
                    }
                }

                // lapDiff is forced to 0 on the grid, and raceProgress is not written there.
                foreach (var car in cars) car["lapDiff"] = 0;

                return;
            }

            foreach (var car in cars) {
                entries.TryGetValue(Key(car), out var entry);
                var pct = N(car["racePct"]);
                var surface = N(car["raceSurface"]);

                // Cars that are finished, out of range or on a negative surface keep their last
                // entry unchanged.
                if (!Values.B(car["raceFinished"]) && pct >= 0 && pct < 1 && (!surface.HasValue || surface >= 0)) {
                    var reported = Reported(car, pct.Value);
                    var step = entry == null ? 0 : Wrap(pct.Value - entry.Pct);
                    // Carrying forward needs an entry at most 3 time units old, with no time
                    // reversal and a move of less than .2 lap.
                    var trusted = entry != null && time >= entry.Time && time - entry.Time <= 3 && Math.Abs(step) < .2;
                    var progress = reported;

                    if (trusted) {
                        var carried = entry.Progress + step;
                        var nearLine = pct.Value < .15 || pct.Value > .85;
                        // The carried value wins when nothing is reported, when a grid seed has no
                        // completed lap yet, or when the counters disagree by more than half a lap
                        // within .15 of the line.
                        if (!reported.HasValue || (entry.Provisional && !(N(car["raceCompleted"]) > 0)) || (nearLine && Math.Abs(reported.Value - carried) > .5))
                            progress = carried;
                    }

                    if (progress.HasValue) {
                        // A seed stays provisional only until a lap completes or the counters
                        // agree within .1.
                        var provisional = entry != null && entry.Provisional && !(N(car["raceCompleted"]) > 0) && (!reported.HasValue || Math.Abs(reported.Value - progress.Value) > .1);

                        entry = new Entry { Progress = progress.Value, Pct = pct.Value, Time = time, Provisional = provisional };
                        entries[Key(car)] = entry;
                    }
                }

                car["raceProgress"] = Values.T(entry == null ? (double?)null : entry.Progress);
            }

            // In raceState 4 and 5, running cars swap their own position slots by progress, with
            // ties broken by the old pos. This happens only if positions in the class are unique
            // and at least two cars run.
            if (Num(frame["raceState"], 0) >= 4 && Num(frame["raceState"], 0) < 6)
                foreach (var cls in cars.GroupBy(c => S(c["classId"]))) {
                    var running = cls.Where(c => !B(c["raceFinished"]) && Values.N(c["raceProgress"]).HasValue && N(c["pos"]) != null && N(c["pos"]) > 0).ToList();
                    var slots = running.Select(c => (int)Num(c["pos"], 0)).OrderBy(p => p).ToList();
                    var placed = cls.Where(c => N(c["pos"]) != null && N(c["pos"]) > 0);
                    var unique = placed.GroupBy(c => Num(c["pos"], 0)).All(p => p.Count() == 1);

                    if (unique && running.Count >= 2) {
                        var ordered = running.OrderByDescending(c => Num(c["raceProgress"], 0)).ThenBy(c => Num(c["pos"], 0)).ToList();

                        for (var k = 0; k < ordered.Count; k++)
                            ordered[k]["pos"] = slots[k];

                        if (ordered.Any(c => B(c["self"]))) frame["raceOrderLive"] = true;
                    }
                }

            var self = cars.FirstOrDefault(c => B(c["self"]));
            var own = self != null ? N(self["raceProgress"]) : (double?)null;

            foreach (var car in cars) {
                var progress = N(car["raceProgress"]);

                // A car gets a null lapDiff when its own progress or the self car's progress is
                // missing.
                car["lapDiff"] = Values.T(progress.HasValue && own.HasValue ? (double?)LapRelation(progress.Value, own.Value, N(car["gap"])) : null);
            }
        }
    }
}
