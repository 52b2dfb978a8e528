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
        public static void Apply(JObject f, JArray allRows, List<object> metadata, object session, Func<string, object> raw, Dictionary<string, int> ranks)
        {
            double? e = Number(raw("SessionState"));
            // Nullable comparisons are false when SessionState is missing, so this runs only in a
            // Race session with a state from 1 to 3.
            if (Values.S(f["session"]) != "Race" || !(e >= 1) || !(e <= 3)) return;
            object g = Field(session, "Dictionnary") ?? session;
            int h = (int)(Number(Field(Field(g, "DriverInfo"), "DriverCarIdx")) ?? Number(raw("PlayerCarIdx")) ?? -1);
            // Pace car, spectators and negative indices are dropped, and only the first entry per
            // CarIdx is kept.
            var i = metadata.Where(IsRacer).GroupBy(CarIndex).Select(First).ToList();
            var j = List(Field(Field(g, "QualifyResultsInfo"), "Results"));
            object k = SessionStandings.Session(session, Number(raw("SessionNum")), "Race");
            var l = List(Field(k, "ResultsPositions"));
            // Picks the highest-numbered qualifying session before the current one. Any qualifying
            // session qualifies when SessionNum is unknown.
            var m = List(Field(Field(g, "SessionInfo"), "Sessions"))
                .Where(x => Text(Field(x, "SessionType")).IndexOf("qual", StringComparison.OrdinalIgnoreCase) >= 0
                    && (!Number(raw("SessionNum")).HasValue || Number(Field(x, "SessionNum")) < Number(raw("SessionNum"))))
                .OrderByDescending(SessionNumber).FirstOrDefault();
            var n = List(Field(m, "ResultsPositions"));
            object o = raw("CarIdxTrackSurface"), p = raw("CarIdxOnPitRoad");
            JArray q = new JArray();
            foreach (object r in i)
            {
                int carIdx = (int)Number(Field(r, "CarIdx")).Value;
                string classId = Text(Field(r, "CarClassID"));
                JObject s = allRows.OfType<JObject>().FirstOrDefault(x => Values.N(x["carIndex"]) == carIdx);
                object qualifying = j.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx);
                // Slot sources in order: the qualifying result, the row's existing gridPos, this
                // race session's results, then the latest earlier qualifying session.
                double? t = ClassGridPosition(qualifying);
                if (t == null && Values.N(s == null ? null : s["gridPos"]) > 0) t = Values.N(s["gridPos"]);
                if (t == null) t = ClassGridPosition(l.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx));
                if (t == null) t = ClassGridPosition(n.FirstOrDefault(x => Number(Field(x, "CarIdx")) == carIdx));
                // This is the last resort. It counts the same-class cars qualified at or ahead of
                // this car's overall Position, including itself. Class cars at overall 2 and 5
                // give the car at 5 slot 2.
                if (t == null && Number(Field(qualifying, "Position")) >= 0)
                {
                    var classCars = new HashSet<int>(i.Where(x => Text(Field(x, "CarClassID")) == classId).Select(CarIndexValue));
                    t = j.Count(x => Number(Field(x, "CarIdx")) >= 0
                        && classCars.Contains((int)Number(Field(x, "CarIdx")).Value)
                        && Number(Field(x, "Position")) >= 0
                        && Number(Field(x, "Position")) <= Number(Field(qualifying, "Position")));
                }
                // Cars with no slot found are left off the grid, because null > 0 is false.
                if (t > 0)
                {
                    // Cloned so that allRows itself is never modified.
                    JObject v = s == null ? new JObject() : (JObject)s.DeepClone();
                    if (s == null)
                    {
                        string w = Text(Field(r, "UserName")), licence = Text(Field(r, "LicString"));
                        v["id"] = w;
                        SessionStandings.Name(v, w);
                        v["resultKey"] = SessionStandings.Key(r, w);
                        v["classId"] = classId;
                        v["category"] = Text(Field(r, "CarClassShortName"));
                        int rank;
                        v["rank"] = ranks.TryGetValue(classId, out rank) ? rank : 0;
                        v["number"] = Text(Field(r, "CarNumber"));
                        v["country"] = Nationalities.FromDriver(r);
                        v["brand"] = Telemetry.Brand(Text(Field(r, "CarScreenName")) + " " + Text(Field(r, "CarPath")));
                        v["licence"] = licence.Length > 0 ? licence.Substring(0, 1).ToUpperInvariant() : "";
                        double? rating = Number(Field(r, "IRating"));
                        v["rating"] = Values.T(rating > 0 ? rating / 1000 : null);
                        v["connected"] = false;
                        v["flags"] = new JArray();
                    }
                    bool ac = Values.B(Values.T(At(p, carIdx))) || Values.B(v["pit"]);
                    double? ad = Number(At(o, carIdx));
                    v["carIndex"] = carIdx;
                    // If no player index was found (-1), the row keeps its earlier self flag.
                    v["self"] = carIdx == h || (h < 0 && Values.B(v["self"]));
                    v["pos"] = Values.T(t);
                    v["gridPos"] = Values.T(t);
                    // The car counts as not yet in place when its surface is missing, negative, 1
                    // or 2, or when it is on pit road.
                    v["gridPending"] = ad == null || ad < 0 || ad == 1 || ad == 2 || ac;
                    v["gap"] = JValue.CreateNull();
                    v["interval"] = JValue.CreateNull();
                    v["lapDiff"] = 0;
                    if (Values.B(v["gridPending"])) v["flags"] = new JArray();
                    q.Add(v);
                }
            }
            foreach (JObject row in allRows.OfType<JObject>().Where(HasGridPos))
            {
                if (q.OfType<JObject>().Any(x => Values.N(x["carIndex"]) == Values.N(row["carIndex"]))) continue;
                // Rows for cars that metadata lists as non-racers are not added back.
                if (metadata.Any(x => Number(Field(x, "CarIdx")) == Values.N(row["carIndex"]) && !IsRacer(x))) continue;
                JObject copy = (JObject)row.DeepClone();
                copy["pos"] = copy["gridPos"].DeepClone();
                // Leftover rows stay pending unless their surface is exactly 3, so a missing
                // surface also counts as pending.
                copy["gridPending"] = Number(At(o, (int)Values.Num(copy["carIndex"], -1))) != 3 || Values.B(copy["pit"]);
                copy["interval"] = JValue.CreateNull();
                copy["gap"] = JValue.CreateNull();
                copy["lapDiff"] = 0;
                q.Add(copy);
            }
            f["gridActive"] = true;
            f["standingsDrivers"] = q;
            f["positionGain"] = JValue.CreateNull();
            var self = q.OfType<JObject>().FirstOrDefault(IsSelf);
            if (self != null)
            {
                f["playerClass"] = self["classId"].DeepClone();
                f["position"] = self["pos"].DeepClone();
                f["playerRank"] = self["rank"].DeepClone();
            }
            // If no row is marked self, this compares against whatever playerClass f already
            // holds.
            f["classCount"] = q.OfType<JObject>().Count(x => Values.S(x["classId"]) == Values.S(f["playerClass"]));
            f["multiclass"] = q.OfType<JObject>().Select(ClassId).Distinct().Count() > 1;
            // Only drivers matched by carIndex get the grid pos and pending state; the others are
            // left unchanged.
            foreach (JObject driver in f["drivers"] as JArray ?? new JArray())
            {
                var match = q.OfType<JObject>().FirstOrDefault(x => Values.N(x["carIndex"]) == Values.N(driver["carIndex"]));
                if (match != null)
                {
                    driver["pos"] = match["pos"].DeepClone();
                    driver["gridPending"] = match["gridPending"].DeepClone();
                }
            }
        }

        private static object Field(object e, string f) { return Telemetry.Get(e, f); }
        private static double? Number(object e) { return Values.N(Values.T(e)); }
        private static string Text(object e) { return Convert.ToString(e, CultureInfo.InvariantCulture) ?? ""; }
        private static List<object> List(object e) { return (e as IEnumerable)?.Cast<object>().ToList() ?? new List<object>(); }
        private static object At(object e, int f) { return e is IList g && f >= 0 && f < g.Count ? g[f] : null; }
        private static bool IsRacer(object e) { return Number(Field(e, "CarIdx")) >= 0 && Number(Field(e, "CarIsPaceCar")) != 1 && Number(Field(e, "IsSpectator")) != 1; }
        /// <summary>
        /// ClassPosition is zero-based, so 0 becomes slot 1. A negative or missing value gives
        /// null, which lets the next source be tried.
        /// </summary>
        private static double? ClassGridPosition(object e) { double? f = Number(Field(e, "ClassPosition")); return f >= 0 ? f + 1 : null; }
        private static double? CarIndex(object e) { return Number(Field(e, "CarIdx")); }
        private static object First(IGrouping<double?, object> e) { return e.First(); }
        private static double? SessionNumber(object e) { return Number(Field(e, "SessionNum")); }
        private static int CarIndexValue(object e) { return (int)Number(Field(e, "CarIdx")).Value; }
        private static bool HasGridPos(JObject e) { return Values.Num(e["gridPos"], 0) > 0; }
        private static bool IsSelf(JObject e) { return Values.B(e["self"]); }
        private static string ClassId(JObject e) { return Values.S(e["classId"]); }
    }
}
