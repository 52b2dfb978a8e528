/*
 * Converts a running iRacing session, as seen through SimHub's GameData and a string-keyed
 * property getter, into one JSON snapshot for display. Read is the entry point: it resolves the
 * player and the driver metadata, then ranks classes, builds one row per competitor, and reads car
 * and session telemetry. It then hands the result and the standings rows to the grid,
 * classification, position-gain, standings and iRating helpers. The smaller static methods are
 * shared lookups used along the way. Get walks JObjects, dictionaries or reflected members; Tel
 * and Ses prefix SimHub paths; Num and Flag coerce the values. Get's reflection results are kept
 * in a static cache shared by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaTra
{
    public static class Telemetry
    {
        /// <summary>
        /// Keyed by the value's runtime type full name plus "/" plus the member name, so a lookup
        /// is resolved by reflection once per type and name. Misses are cached as null too, so an
        /// absent member is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> MemberCache = new Dictionary<string, MemberInfo>();

        /// <summary>
        /// Reads a named member from a JObject, an IDictionary or, failing both, a public property
        /// or field found by reflection, with properties preferred over fields. A null value, a
        /// missing key or member, or a getter that throws all give null, so chains such as
        /// Get(Get(x, "A"), "B") are used throughout without null checks.
        /// </summary>
        public static object Get(object value, string name)
        {
            if (value == null)
            {
                return null;
            }

            JObject jobject = value as JObject;
            if (jobject != null)
            {
                return jobject[name];
            }

            IDictionary dictionary = value as IDictionary;
            if (dictionary != null)
            {
                if (!dictionary.Contains(name))
                {
                    return null;
                }

                return dictionary[name];
            }

            MemberInfo member;
            string key = value.GetType().FullName + "/" + name;
            if (!MemberCache.TryGetValue(key, out member))
            {
                member = (MemberInfo)value.GetType().GetProperty(name) ?? (MemberInfo)value.GetType().GetField(name);
                MemberCache[key] = member;
            }
            try
            {
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    return property.GetValue(value, null);
                }
                FieldInfo field = member as FieldInfo;
                return field != null ? field.GetValue(value) : null;
            }
            catch
            {
                return null;
            }
        }

        private static double? Num(object value)
        {
            if (value is TimeSpan)
            {
                // Only durations strictly between zero and one day count as times, so
                // TimeSpan.Zero (no lap yet) becomes null, while 83.5 seconds stays 83.5.
                double s = ((TimeSpan)value).TotalSeconds;
                return s > 0 && s < 86400 ? s : (double?)null;
            }

            return Values.N(Values.T(value));
        }

        /// <summary>
        /// Every telemetry read funnels through here, so a getter that throws for an unknown path
        /// yields null instead of aborting the whole snapshot.
        /// </summary>
        private static object Tel(Func<string, object> get, string path)
        {
            try
            {
                return get("DataCorePlugin.GameRawData.Telemetry." + path);
            }
            catch
            {
                return null;
            }
        }

        private static object Ses(Func<string, object> get, string path)
        {
            try
            {
                return get("DataCorePlugin.GameRawData.SessionData." + path);
            }
            catch
            {
                return null;
            }
        }

        private static bool Flag(object value)
        {
            // Null is false and a bool is taken as is; anything else is true only when it converts
            // to a non-zero number, so 1 gives true and 0 or non-numeric text gives false.
            return value == null ? false : value is bool ? (bool)value : Num(value).HasValue && (Num(value) ?? 0.0) != 0;
        }

        // One-way label for the car identity.
        public static string CarKey(string id)
        {
            // The label is "car_" plus the first 16 lowercase hex digits of the SHA-256 of the
            // UTF-8 identity, so the same identity always maps to the same label.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return "car_" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns one entry per sector, 1 to count (capped at 256), by calling the object's
        /// GetSectorSplit through reflection with the sector number. It returns an empty array when
        /// there is no object, when its own SectorsCount is known and differs from count, or when
        /// it has no such method.
        /// </summary>
        private static JArray SectorTimes(object player, int count)
        {
            JArray result = new JArray();
            if (player == null)
            {
                return result;
            }

            double? playerCount = Num(Get(player, "SectorsCount"));
            if ((playerCount.HasValue && playerCount.Value != count))
            {
                return result;
            }

            MethodInfo method = player.GetType().GetMethod("GetSectorSplit");
            if (method == null)
            {
                return result;
            }

            for (int number = 1; number <= Math.Min(256, count); number++)
            {
                try
                {
                    result.Add(Values.T(Num(method.Invoke(player, new object[] { number }))));
                }
                catch
                {
                    // A failing sector still gets a null slot, so index s-1 keeps meaning sector s
                    // for callers.
                    result.Add(JValue.CreateNull());
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a free-form session name to a fixed label by case-insensitive substring tests in a
        /// set order. "race" wins first, then "lone" with "qual" gives Solo Qualy before plain
        /// Qualy. For example "Lone Qualify" gives "Solo Qualy", "Open Qualify" gives "Qualy", and
        /// null or an unknown name gives "Practice".
        /// </summary>
        private static string Name(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return name.Contains("race") ? "Race" : name.Contains("lone") && name.Contains("qual") ? "Solo Qualy" : name.Contains("qual") ? "Qualy" : name.Contains("trial") || name == "tt" ? "TT" : name.Contains("test") ? "Test" : "Practice";
        }

        // Hosted cars can expose an opaque screen name. The stable local catalog
        // supplies the actual marque before the keyword fallback is used.
        public static string Brand(string name)
        {
            // Only a non-empty catalog result short-circuits; an empty one falls through to the
            // keyword tests below.
            string symbol = CarSymbols.Resolve(name);
            if (symbol.Length > 0)
            {
                return symbol;
            }

            string value = (name ?? "").ToLowerInvariant();
            if (value.Contains("fia f4") || value.Contains("formulair04") || value.Contains("ir-04"))
            {
                return "FIA-F4";
            }

            // Pairs are tested in listed order against the lowercased name and the first hit wins.
            // So "corvette c8.r" gives Chevrolet and "mx-5 cup" gives Mazda, while a name matching
            // nothing returns the empty string.
            foreach (string[] item in new[]
            {
                new[]{"porsche","Porsche"}, new[]{"ferrari","Ferrari"}, new[]{"bmw","BMW-Color"},
                new[]{"mercedes","Mercedes-Benz"}, new[]{"audi","Audi"}, new[]{"chevrolet","Chevrolet"},
                new[]{"corvette","Chevrolet"}, new[]{"ford","Ford"}, new[]{"mclaren","McLaren"},
                new[]{"lamborghini","Lamborghini"}, new[]{"aston","Aston-Martin"}, new[]{"acura","Acura"},
                new[]{"bentley","Bentley"}, new[]{"buick","Buick"}, new[]{"cadillac","Cadillac"}, new[]{"chrysler","Chrysler"},
                new[]{"dodge","Dodge"}, new[]{"honda","Honda"}, new[]{"hyundai","Hyundai"}, new[]{"jaguar","Jaguar"},
                new[]{"lexus","Lexus"}, new[]{"lotus","Lotus"}, new[]{"mazda","Mazda"}, new[]{"mx-5","Mazda"},
                new[]{"mitsubishi","Mitsubishi"}, new[]{"nissan","Nissan"}, new[]{"subaru","Subaru"},
                new[]{"toyota","Toyota"}, new[]{"volkswagen","Volkswagen"}, new[]{"volvo","Volvo"}
            }.Where(e => value.Contains(e[0])))
            {
                return item[1];
            }

            return "";
        }

        /// <summary>
        /// Finds the session object, from the argument or two getter paths, and then tries four
        /// routes to its driver list, with and without the "Dictionnary" wrapper. It returns a
        /// materialised list, or an empty one when no route yields an enumerable.
        /// </summary>
        public static List<object> DriverMetadata(Func<string, object> get, object session = null)
        {
            if (session == null)
            {
                try { session = get("DataCorePlugin.GameRawData.SessionData"); } catch { }
            }
            if (session == null)
            {
                try { session = Get(get("DataCorePlugin.GameRawData"), "SessionData"); } catch { }
            }
            IEnumerable drivers = Get(Get(Get(session, "Dictionnary"), "DriverInfo"), "Drivers") as IEnumerable;
            if (drivers == null)
            {
                drivers = Ses(get, "Dictionnary.DriverInfo.Drivers") as IEnumerable;
            }
            if (drivers == null)
            {
                drivers = Get(Get(session, "DriverInfo"), "Drivers") as IEnumerable;
            }
            if (drivers == null)
            {
                drivers = Ses(get, "DriverInfo.Drivers") as IEnumerable;
            }
            return drivers == null ? new List<object>() : drivers.Cast<object>().ToList();
        }

        /// <summary>
        /// Pairs a SimHub opponent with a session driver entry. A name, or the Id when the name is
        /// blank, is compared trimmed and case-insensitively to UserName. A single name hit is
        /// returned, and several hits return null without trying car numbers. Otherwise the car
        /// number must match exactly one entry. That entry is accepted only when the opponent has
        /// no name or the entry's UserName is blank, so a named opponent is never tied to a
        /// differently named driver.
        /// </summary>
        public static object MatchDriver(GameReaderCommon.Opponent o, List<object> drivers)
        {
            string name = (String.IsNullOrWhiteSpace(o.Name) ? o.Id : o.Name) ?? "";
            List<object> by = drivers.Where(e => String.Equals(Convert.ToString(Get(e, "UserName"), CultureInfo.InvariantCulture).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (name.Length > 0 && by.Count > 0) {
                return by.Count == 1 ? by.First() : null;
            }
            if (String.IsNullOrEmpty(o.CarNumber))
            {
                return null;
            }
            List<object> numbers = drivers.Where(e => Convert.ToString(Get(e, "CarNumber"), CultureInfo.InvariantCulture) == o.CarNumber).ToList();
            return numbers.Count == 1 && (name.Length == 0 || String.IsNullOrWhiteSpace(Convert.ToString(Get(numbers.First(), "UserName")))) ? numbers.First() : null;
        }

        /// <summary>
        /// Appends the event and session identity to a key. For example fallback "k", SessionID 12,
        /// SubSessionID 34 and number 2 give "k|event:12:34|session:2"; missing parts become empty
        /// strings, since Convert.ToString of null is "".
        /// </summary>
        public static string SessionScope(string fallback, object session, double? number)
        {
            object dictionary = Get(session, "Dictionnary") ?? session;
            object weekend = Get(dictionary, "WeekendInfo");
            return fallback + "|event:" + Convert.ToString(Get(weekend, "SessionID"), CultureInfo.InvariantCulture) + ":" +
                Convert.ToString(Get(weekend, "SubSessionID"), CultureInfo.InvariantCulture) + "|session:" +
                (number.HasValue ? number.Value.ToString(CultureInfo.InvariantCulture) : "");
        }

        /// <summary>
        /// Out-of-range indexes, including the -1 used for an unknown car, and non-list values give
        /// null.
        /// </summary>
        private static object At(object value, int index)
        {
            IList list = value as IList;
            return list == null || index < 0 || index >= list.Count ? null : list[index];
        }

        public static JObject Read(GameData game, Func<string, object> get)
        {
            // Anything other than a running iRacing game reports idle, and a running game without
            // a data frame reports lost; only past these checks is the full snapshot built.
            if (game == null || !game.GameRunning || !String.Equals(game.GameName, "IRacing", StringComparison.OrdinalIgnoreCase))
            {
                return new JObject(new JProperty("connection", "idle"));
            }

            if (game.NewData == null)
            {
                return new JObject(new JProperty("connection", "lost"));
            }

            StatusDataBase data = game.NewData;
            String session = Name(data.SessionTypeName);
            List<Opponent> competitors = (data.Opponents ?? new List<Opponent>()).Where(o => o != null).ToList();
            List<Opponent> connected = competitors.Where(o => o.IsConnected).ToList();
            Opponent reference = competitors.FirstOrDefault(o => o.IsPlayer);
            object raw = data.GetRawDataObject();

            // The raw object may nest the telemetry under "Telemetry" or expose it
            // flat. Normalize once here so every telemetry lookup reads the raw
            // object first and falls back to the SimHub property.
            object rawTelemetry = Get(raw, "Telemetry");
            if (rawTelemetry == null && Get(raw, "Lap") != null)
            {
                rawTelemetry = raw;
            }

            // The original getter is captured before get is reassigned. Without that, the wrapping
            // lambda would call itself through the reassigned variable and recurse forever.
            Func<string, object> baseGet = get;
            if (rawTelemetry != null)
            {
                get = path => path.StartsWith("DataCorePlugin.GameRawData.Telemetry.") ? Get(rawTelemetry, path.Substring("DataCorePlugin.GameRawData.Telemetry.".Length)) ?? baseGet(path) : baseGet(path);
            }
            object eventSession = TrackSectors.Session(get, Get(data.GetRawDataObject(), "SessionData"));
            JArray boundaries = TrackSectors.Read(get, eventSession);

            object standings = SessionStandings.Session(eventSession, Num(Tel(get, "SessionNum")), session);
            string standingsSession = Convert.ToString(Get(standings, "SessionType"));
            // A session type from the standings replaces the name-derived label, except that a
            // "Test" session is not downgraded to Practice. So Practice with standings "Race"
            // becomes Race, while Test with standings "Practice" stays Test.
            if (!String.IsNullOrWhiteSpace(standingsSession) && (session != "Test" || Name(standingsSession) != "Practice")) {
                session = Name(standingsSession);
            }
            List<object> drivers = DriverMetadata(get, eventSession);
            // Each competitor is matched once here; all later per-opponent lookups read this map,
            // so MatchDriver's null for an ambiguous match carries through as a row without driver
            // metadata.
            Dictionary<Opponent, object> driverByOpponent = competitors.ToDictionary(o => o, o => MatchDriver(o, drivers));
            object playerDriver = Get(Get(eventSession, "Dictionnary") ?? eventSession, "DriverInfo");
            // The player's car index comes from DriverInfo first, then PlayerCarIdx telemetry,
            // then the session path; -1 marks it unknown, and fractional values are truncated by
            // the cast.
            int playerIndex = (int)(Num(Get(playerDriver, "DriverCarIdx")) ?? Num(Tel(get, "PlayerCarIdx")) ?? Num(Ses(get, "DriverInfo.DriverCarIdx")) ?? -1);
            object player = playerIndex < 0 ? null : drivers.FirstOrDefault(d => Num(Get(d, "CarIdx")) == playerIndex);
            // With a known index, the reference opponent is whichever competitor's matched driver
            // has that CarIdx. This replaces the IsPlayer pick, and it can become null when no
            // match carries that index.
            if (playerIndex >= 0) {
                reference = competitors.FirstOrDefault(o => Num(Get(driverByOpponent[o], "CarIdx")) == playerIndex);
            }
            // Only when no index was found anywhere does the IsPlayer opponent's driver become the
            // player, and its CarIdx then backfills playerIndex.
            if (player == null && playerIndex < 0 && reference != null) {
                player = driverByOpponent[reference];
            }
            if (playerIndex < 0) {
                playerIndex = (int)(Num(Get(player, "CarIdx")) ?? -1);
            }
            // The class comes from the driver entry, else the reference opponent, else ""; rivals
            // are connected cars sharing it, including the player.
            string playerClass = player != null ? Convert.ToString(Get(player, "CarClassID"), CultureInfo.InvariantCulture) : reference == null ? "" : reference.CarClassID;
            List<Opponent> rivals = connected.Where(o => o.CarClassID == playerClass).ToList();
            string carIdentity = data.CarId ?? data.CarModel ?? "";
            string referenceKey = carIdentity + "|" + (data.TrackIdWithConfig ?? data.TrackNameWithConfig ?? data.TrackName);
            // Sector count prefers the track's boundary list, then SimHub's count, then the
            // reference car's current-lap splits, and is clamped to 0..256.
            int sectorCount = (int)(boundaries.Count > 0 ? boundaries.Count : data.SectorsCount ?? 0);
            if (sectorCount < 1 && reference != null && reference.CurrentLapSectorTimes != null)
            {
                sectorCount = reference.CurrentLapSectorTimes.SectorsCount;
            }
            sectorCount = Math.Max(0, Math.Min(256, sectorCount));

            // Classes are ranked by their estimated lap time, fastest first;
            // classes without an estimate go last.
            var classes = competitors.GroupBy(OpponentClassID).Select(c => new
            {
                Id = c.Key,
                Estimate = c.Select(o => Num(Get(driverByOpponent[o], "CarClassEstLapTime"))).Where(PositiveNumber).DefaultIfEmpty(null).Min(),
                Name = c.First().CarClass
            }).OrderBy(c => c.Estimate ?? double.MaxValue).ThenBy(c => c.Id).ToList();
            // Rank is the position after sorting. For example class A estimated at 90 s, class B
            // at 120 s and class C with no estimate give ranks 0, 1 and 2; an unknown player class
            // gets rank 0.
            Dictionary<string, int> classOrder = classes.Select((c, index) => new { c.Id, Rank = index }).ToDictionary(c => c.Id, c => c.Rank);
            int playerRank = classOrder.ContainsKey(playerClass ?? "") ? classOrder[playerClass ?? ""] : 0;

            // Negative means ahead and positive behind.
            Dictionary<string, double> gapToReference = new Dictionary<string, double>();
            // An opponent reported on both sides keeps the smaller magnitude. Ahead at 3.0 gives
            // -3.0; a later behind value of 1.5 replaces it with 1.5, but a behind value of 4.0
            // leaves -3.0.
            foreach (Opponent ahead in data.OpponentsAheadOnTrack ?? new List<Opponent>()) {
                if (ahead.RelativeGapToPlayer.HasValue)
                {
                    gapToReference[ahead.Id] = -Math.Abs(ahead.RelativeGapToPlayer.Value);
                }
            }

            foreach (Opponent behind in data.OpponentsBehindOnTrack ?? new List<Opponent>()) {
                if (!behind.RelativeGapToPlayer.HasValue) {
                    continue;
                }

                double gap = Math.Abs(behind.RelativeGapToPlayer.Value);
                if (!gapToReference.TryGetValue(behind.Id, out double existing) || gap < Math.Abs(existing)) {
                    gapToReference[behind.Id] = gap;
                }
            }

            // The fastest positive best lap among rivals, or 0 when none has one; 0 is emitted as
            // null further down.
            double classBest = rivals.Where(c => c.BestLapTime.TotalSeconds > 0).Select(c => c.BestLapTime.TotalSeconds).DefaultIfEmpty(0).Min();

            JArray connectedDrivers = new JArray();
            JArray standingsDrivers = new JArray();
            // One per-car flags value indexed by car index; At gives null for a car without a
            // usable index, and that becomes 0, so the car gets no flag labels from it.
            object sessionFlags = Tel(get, "CarIdxSessionFlags");
            foreach (Opponent o in competitors)
            {
                object driver = driverByOpponent[o];
                int carIndex = (int)(Num(Get(driver, "CarIdx")) ?? -1);
                string name = Convert.ToString(Get(driver, "UserName"));
                if (String.IsNullOrWhiteSpace(name))
                {
                    name = o.Name ?? "";
                }
                string given = "";
                // The whole name starts in surname with an empty given name; SessionStandings.Name
                // is then handed the row and the name.
                string surname = name;
                JArray flags = new JArray();

                int flag = (int?)Num(At(sessionFlags, carIndex)) ?? 0;
                bool pit = o.IsCarInPit || o.IsCarInPitLane;
                if (pit)
                {
                    flags.Add("PIT");
                }
                if ((flag & 0x00010000) != 0)
                {
                    flags.Add("BLACK");
                }
                if ((flag & 0x00100000) != 0)
                {
                    flags.Add("MEATBALL");
                }
                if ((flag & 0x1) != 0)
                {
                    flags.Add("FINISHED");
                }
                if (o.IsOutLap)
                {
                    flags.Add("OUT");
                }

                string licence = (o.LicenceString ?? "").Trim();
                if (licence.Length > 0)
                {
                    // Only the first character is kept, uppercased, so "a 3.45" becomes "A".
                    licence = licence.Substring(0, 1).ToUpperInvariant();
                }

                double? lapDifference = null;
                bool self = object.ReferenceEquals(o, reference);
                // The reference car's gap is 0; cars absent from both relative lists get a null
                // gap.
                double? gap = self ? 0 : gapToReference.TryGetValue(o.Id, out double g) ? g : (double?)null;
                int position = o.PositionInClass;
                // The rank lookup cannot miss, because classOrder was built from these same
                // competitors with the same null-to-empty class key. The rating is iRating divided
                // by 1000, so 2450 becomes 2.45, and a position of 0 or less is written as null.
                JObject standing = new JObject(new JProperty("id", o.Id), new JProperty("given", given), new JProperty("surname", surname), new JProperty("country", Nationalities.FromDriver(driver)), new JProperty("brand", Brand((o.CarName ?? "") + " " + Convert.ToString(Get(driver, "CarScreenName")) + " " + Convert.ToString(Get(driver, "CarPath")))), new JProperty("licence", licence), new JProperty("rating", o.IRacing_IRating > 0 ? o.IRacing_IRating / 1000.0 : (double?)null), new JProperty("pos", position > 0 ? position : (int?)null), new JProperty("classId", o.CarClassID), new JProperty("category", o.CarClass), new JProperty("rank", classOrder[o.CarClassID ?? ""]), new JProperty("gap", gap), new JProperty("flags", flags), new JProperty("number", o.CarNumber), new JProperty("self", self), new JProperty("lapDiff", lapDifference), new JProperty("laps", o.CurrentLap), new JProperty("last", Num(o.LastLapTime)), new JProperty("best", Num(o.BestLapTime)), new JProperty("pit", pit), new JProperty("gridPending", false), new JProperty("gridPos", o.StartPositionClass), new JProperty("interval", o.GapToClassLeaderCombined));
                SessionStandings.Name(standing, name);

                // Every row keeps its identity; only connected rows go to the live list.
                standing["carIndex"] = carIndex;
                standing["resultKey"] = SessionStandings.Key(driver, o.Id);
                standing["connected"] = o.IsConnected;
                // A car on lap 5 has completed 4; lap 1 or a missing lap gives 0.
                standing["completedLaps"] = Math.Max(0.0, (Num(o.CurrentLap) ?? 0.0) - 1.0);
                // The standings list gets an independent copy, so the helpers that receive
                // standingsDrivers later work on rows separate from the live drivers list.
                standingsDrivers.Add(standing.DeepClone());

                if (o.IsConnected)
                {
                    connectedDrivers.Add(standing);
                }
            }

            // Each panel label maps to one telemetry variable; MAP and EPWR read the same
            // variable, as do MGUK and ERS.
            Dictionary<string, string> panelSources = new Dictionary<string, string> { { "TC", "dcTractionControl" }, { "TC2", "dcTractionControl2" }, { "TCSLIP", "dcTractionControlSlip" }, { "ABS", "dcABS" }, { "BB", "dcBrakeBias" }, { "BB-MIG", "dcBrakeBiasMigration" }, { "BMIG", "dcBrakeMigration" }, { "MAP", "dcEnginePower" }, { "MIX", "dcFuelMixture" }, { "SHAPE", "dcThrottleShape" }, { "EPWR", "dcEnginePower" }, { "EBRK", "dcEngineBraking" }, { "TURBO", "dcTurboBoost" }, { "BOOST", "dcBoostLevel" }, { "MGUK", "dcMGUKDeployMode" }, { "ERS", "dcMGUKDeployMode" }, { "SoC", "EnergyERSBatteryPct" }, { "MAP-REGEN", "dcMGUKRegenGain" }, { "ARB", "dcAntiRoll" }, { "FARB", "dcAntiRollFront" }, { "RARB", "dcAntiRollRear" }, { "WJ", "dcWeightJackerRight" }, { "DIFF", "dcDiffPreload" }, { "DIFF ENTRY", "dcDiffEntry" }, { "DIFF MID", "dcDiffMiddle" }, { "DIFF EXIT", "dcDiffExit" }, { "OIL P", "OilPress" }, { "OIL T", "OilTemp" } };
            JObject panels = new JObject();
            foreach (KeyValuePair<string, string> item in panelSources)
            {
                double? value = Num(Tel(get, item.Value));
                // A state of charge reported as a fraction is turned into a percentage, so 0.42
                // becomes 42; values above 1 are kept as they are.
                if (item.Key == "SoC" && value >= 0 && value <= 1)
                {
                    value = value * 100;
                }

                if (item.Key == "OIL P" && value.HasValue)
                {
                    value = value / 100;
                }

                panels[item.Key] = Values.T(value);
            }

            double? fuel = Num(Tel(get, "FuelLevel"));
            double? rpm = Num(Tel(get, "RPM"));

            // The tachometer scales to the shift-light blink RPM and falls back
            // to the car's maximum RPM.
            double? blink = Num(Ses(get, "DriverInfo.DriverCarSLBlinkRPM"));
            // For example rpm 6000 with a blink RPM of 7500 yields rpmPercent 80.
            double? maxRpm = blink ?? Num(data.CarSettings_MaxRPM);
            double? pitLimit = Num(Ses(get, "WeekendInfo.TrackPitSpeedLimit"));
            // When the limit is text, the first space-separated token is parsed and a value given
            // in mph is multiplied by 1.609344, so "45.00 mph" gives about 72.42 and "60.00 kph"
            // gives 60. A missing value becomes an empty string, which fails to parse and leaves
            // the limit null.
            if (!pitLimit.HasValue)
            {
                string pitLimitText = Convert.ToString(Ses(get, "WeekendInfo.TrackPitSpeedLimit"), CultureInfo.InvariantCulture);
                if (double.TryParse(pitLimitText.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double limit))
                {
                    pitLimit = pitLimitText.Contains("mph") ? limit * 1.609344 : limit;
                }
            }

            double? configuredIncidentLimit = Num(Ses(get, "WeekendInfo.WeekendOptions.IncidentLimit"));
            // Limits below 1 and any limit in Practice or Test are reported as no limit.
            if ((configuredIncidentLimit < 1) || session == "Practice" || session == "Test")
            {
                configuredIncidentLimit = null;
            }

            double? strengthOfField = null;
            List<double> reportedIrating = rivals.Where(o => o.IRacing_IRating > 0).Select(o => o.IRacing_IRating.Value).ToList();
            if (reportedIrating.Count > 0)
            {
                // Strength of field among rated rivals, with k = 1600·ln 2: k·ln(n / Σ exp(-r/k)).
                // Equal ratings return that rating, for example two drivers at 2000 give 2000; a
                // lower rating pulls the result below the plain average.
                strengthOfField = 1600 * Math.Log(2) * Math.Log(reportedIrating.Count / reportedIrating.Sum(r => Math.Exp(-r / (1600.0 * Math.Log(2)))));
            }

            // The player's class position comes from the live row marked self, so it stays null
            // when the player is not connected.
            JObject playerRow = connectedDrivers.OfType<JObject>().FirstOrDefault(PlayerSelf);
            double? playerPosition = playerRow != null ? Values.N(playerRow["pos"]) : null;

            JArray positions = new JArray();
            // Each class sector is the fastest positive best split any rival has for that sector;
            // rivals with shorter or empty split arrays are skipped, and a sector nobody has timed
            // is null.
            for (int s = 1; s <= Math.Min(256, sectorCount); s++)
            {
                List<double?> times = rivals.Select(c => SectorTimes(c.BestSectorSplits, sectorCount)).Where(c => c.Count >= s).Select(c => Values.N(c[s - 1])).Where(PositiveNumber).ToList();
                positions.Add(Values.T(times.Count > 0 ? times.Min() : null));
            }

            // Several of these first values are provisional: lap, times, lapValid, ABS/TC and
            // lapTotal are overwritten below with the raw telemetry or combined readings.
            JObject result = new JObject(new JProperty("connection", "live"), new JProperty("sessionKey", game.SessionId + "|" + referenceKey + "|" + session), new JProperty("referenceKey", referenceKey), new JProperty("carId", CarKey(carIdentity)), new JProperty("car", data.CarModel), new JProperty("session", session), new JProperty("gear", data.Gear), new JProperty("speed", Num(data.SpeedKmh)), new JProperty("rpm", rpm), new JProperty("rpmPercent", rpm.HasValue && maxRpm > 0 ? (rpm / maxRpm) * 100 : (double?)null), new JProperty("fuel", fuel), new JProperty("lap", Num(data.CurrentLap)), new JProperty("pct", Num(Tel(get, "LapDistPct"))), new JProperty("currentTime", Num(data.CurrentLapTime)), new JProperty("lastTime", Num(data.LastLapTime)), new JProperty("lapValid", reference == null ? (bool?)null : reference.LapValid), new JProperty("classBest", classBest > 0 ? classBest : (double?)null), new JProperty("position", playerPosition), new JProperty("positionGain", null), new JProperty("classCount", rivals.Count), new JProperty("sof", strengthOfField), new JProperty("irGain", null), new JProperty("timeLeft", Num(data.SessionTimeLeft)), new JProperty("lapTotal", Num(Tel(get, "SessionLapsTotal"))), new JProperty("incidents", Num(Tel(get, "PlayerCarMyIncidentCount"))), new JProperty("incidentLimit", configuredIncidentLimit), new JProperty("inPit", data.IsInPitLane != 0), new JProperty("pit", data.PitLimiterOn != 0), new JProperty("pitLimit", pitLimit), new JProperty("damage", ((((int)(Num(Tel(get, "SessionFlags")) ?? 0)) & 0x00100000) != 0)), new JProperty("tow", (Num(Tel(get, "PlayerCarTowTime")) ?? 0) > 0), new JProperty("offTrack", Num(Tel(get, "PlayerTrackSurface")) == 0), new JProperty("replay", game.GameReplay || data.IsGameReplay), new JProperty("trackTemp", Num(Tel(get, "TrackTemp"))), new JProperty("wetness", Num(Tel(get, "TrackWetness"))), new JProperty("brake", Num(Tel(get, "Brake"))), new JProperty("throttle", Num(Tel(get, "Throttle"))), new JProperty("absActive", Flag(Tel(get, "BrakeABSactive"))), new JProperty("tcActive", Flag(Tel(get, "TractionControlActive"))), new JProperty("panels", panels), new JProperty("drivers", connectedDrivers), new JProperty("playerClass", playerClass), new JProperty("playerRank", playerRank), new JProperty("multiclass", classes.Count > 1), new JProperty("classRanksKnown", classes.All(c => c.Estimate.HasValue)), new JProperty("currentSectors", SectorTimes(reference == null ? null : reference.CurrentLapSectorTimes, sectorCount)), new JProperty("lastSectors", SectorTimes(reference == null ? null : reference.LastLapSectorTimes, sectorCount)), new JProperty("classSectors", positions));
            result["sectorCount"] = sectorCount;
            result["sectorStarts"] = boundaries;
            // Records where the sector count came from: track boundaries, SimHub's count, or
            // nothing.
            result["sectorCountSource"] = boundaries.Count > 0 ? "iRacing.SplitTimeInfo" : sectorCount > 0 ? "SimHub" : "unavailable";

            double? lapNumber = Num(Tel(get, "Lap"));
            double? currentTime = Num(Tel(get, "LapCurrentLapTime"));
            double? lastTime = Num(Tel(get, "LapLastLapTime"));
            double? bestTime = Num(Tel(get, "LapBestLapTime"));
            // Raw telemetry replaces SimHub's lap and times only when plausible: lap and current
            // time may be 0, but last time must be positive.
            if (lapNumber >= 0)
            {
                result["lap"] = Values.T(lapNumber);
            }
            if (currentTime >= 0)
            {
                result["currentTime"] = Values.T(currentTime);
            }
            if (lastTime > 0)
            {
                result["lastTime"] = Values.T(lastTime);
            }

            result["lastCompletedLap"] = Values.T(Num(Tel(get, "LapCompleted")));
            result["sessionTime"] = Values.T(Num(Tel(get, "SessionTime")));

            // Track identity fields are copied in and overwrite any result field with the same
            // name.
            foreach (JProperty local in TrackIdentity.Read(get, eventSession, data.TrackName).Properties())
            {
                result[local.Name] = local.Value;
            }

            result["simBestTime"] = Values.T(bestTime > 0 ? bestTime : null);
            result["simBestLap"] = Values.T(Num(Tel(get, "LapBestLap")));
            // The session delta is published only when the sim's companion OK flag is set,
            // otherwise null.
            result["simSessionDelta"] = Values.T(Flag(Tel(get, "LapDeltaToSessionBestLap_OK")) ? Num(Tel(get, "LapDeltaToSessionBestLap")) : null);
            result["referenceDriverId"] = Values.T(Num(Get(player, "UserID")));
            result["playerCarIndex"] = playerIndex;
            result["playerResultKey"] = player == null ? "" : SessionStandings.Key(player, Convert.ToString(Get(player, "UserName")));
            string playerCarPath = Convert.ToString(Get(player, "CarPath"));
            result["referenceCarPath"] = string.IsNullOrEmpty(playerCarPath) ? carIdentity : playerCarPath;
            result["referenceTrackPath"] = TrackIdentity.Field(get, eventSession, "TrackName");

            result["lapValid"] = Values.T(data.IsLapValid && !data.LapInvalidated);
            // Either source reporting ABS or traction control active is enough.
            result["absActive"] = data.ABSActive != 0 || Flag(Tel(get, "BrakeABSactive"));
            result["tcActive"] = data.TCActive != 0 || Flag(Tel(get, "TractionControlActive"));

            // A lap total is published only for races, using the scheduled-lap helper; every other
            // session gets null.
            result["lapTotal"] = Values.T(session == "Race" ? RaceClassification.ScheduledLaps(eventSession, Num(Tel(get, "SessionNum")), Tel(get, "SessionLapsTotal")) : null);
            result["ttLast"] = Values.T(Num(Tel(get, "LapLastNLapTime")));
            result["ttBest"] = Values.T(Num(Tel(get, "LapBestNLapTime")));

            // These helpers are called in this order on the same result and standings rows, each
            // given the telemetry reader and the class ranks built above.
            GridStandings.Apply(result, standingsDrivers, drivers, eventSession, key => Tel(get, key), classOrder);
            RaceClassification.Populate(result, standingsDrivers, drivers, eventSession, key => Tel(get, key), classOrder);
            RacePositionGain.Populate(result, drivers, eventSession, Num(Tel(get, "SessionNum")));

            // Not on track, in the garage, or not in the world: lap timing is unavailable.
            object isOnTrack = Tel(get, "IsOnTrack"), isInGarage = Tel(get, "IsInGarage");
            // A missing IsOnTrack value does not by itself mark timing unavailable; only an
            // explicit false, being in the garage, or a track surface of -1 does.
            result["timingUnavailable"] = isOnTrack != null && !Flag(isOnTrack) ||
                Flag(isInGarage) ||
                Num(Tel(get, "PlayerTrackSurface")) == -1;

            double? playerFlags = Num(At(sessionFlags, playerIndex));
            // Only races can finish. The player's per-car flags are preferred over the global
            // session flags, and either the low bit or a session state of 6 counts.
            result["raceFinished"] = session == "Race" && ((((int)(playerFlags ?? Num(Tel(get, "SessionFlags")) ?? 0)) & 0x00000001) != 0 || Num(Tel(get, "SessionState")) == 6);

            // For timed sessions the standings list is replaced by the helper's candidates and the
            // session number is appended to the key. A null number from both sources appends an
            // empty string, since a null double? prints as "".
            if (SessionStandings.Timed(session))
            {
                double? sessionNumber = Num(Tel(get, "SessionNum"));
                object currentSession = SessionStandings.Session(eventSession, sessionNumber, session);
                result["standingsDrivers"] = SessionStandings.Candidates(standingsDrivers, drivers, currentSession, playerIndex, classOrder, key => Tel(get, key));
                result["sessionKey"] = Values.S(result["sessionKey"]) + "|" + (sessionNumber ?? Num(Get(currentSession, "SessionNum"))).ToString();
            }

            // The final key is the live key, optionally extended above, plus the event and session
            // suffix. For example "S|car|track|Race" with session 2 becomes
            // "S|car|track|Race|2|event:…|session:2".
            result["sessionKey"] = SessionScope(Values.S(result["sessionKey"]), eventSession, Num(Tel(get, "SessionNum")));
            IRatingTelemetry.Populate(result, eventSession, drivers, key => Tel(get, key));
            return result;
        }

        /// <summary>
        /// Null classes map to "" so the grouping and the classOrder lookups use the same key.
        /// </summary>
        private static string OpponentClassID(Opponent opponent) { return opponent.CarClassID ?? ""; }
        private static bool PlayerSelf(JObject row) { return Values.B(row["self"]); }
        /// <summary>
        /// Null and non-positive values are both rejected, since a lifted comparison with null is
        /// false.
        /// </summary>
        private static bool PositiveNumber(double? value) { return value > 0; }
    }
}
