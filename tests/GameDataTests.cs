/*
 * Tests the DalvaTra plug-in's telemetry reading, lap engine, lap-file parsing, standings and race
 * logic with frames built by the Frames helpers. Drive turns lap percentages and lap times into a
 * run of frames: each frame goes through Read, then into Engine.Accept with a clock that only
 * moves forward, and the engine's State comes back for assertions. A Drive keeps its lap number,
 * fuel, session time and last lap time between calls, so successive Laps and At calls continue one
 * session. Tests may also change Settings or Engine.Historical in the middle of a drive, and the
 * next frame picks up the change. xUnit builds a new RaceTests instance for each test, so every
 * race test starts with a fresh Drive and session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Xunit;
using static DalvaTra.Tests.Frames;

namespace DalvaTra.Tests {
    /// <summary>Telemetry.Read then Engine.Accept, as DataUpdate joins them, on a clock of its own.</summary>
    sealed class Drive {
        /// <summary>
        /// The engine under test; every frame of this Drive goes into this one instance, so its
        /// state builds up across calls.
        /// </summary>
        public readonly Engine Engine = new Engine();
        /// <summary>
        /// The settings object passed with every frame; tests change keys such as fuelAverageLaps
        /// or lowFuelLaps, and the change applies from the next Accept on.
        /// </summary>
        public readonly JObject Settings = (JObject)Defaults()["global"]["settings"];
        /// <summary>
        /// One JSON snapshot of Engine.Historical for each time the engine calls SaveHistory; the
        /// tests count these to see whether a lap was stored.
        /// </summary>
        public readonly List<string> Saved = new List<string>();
        /// <summary>
        /// Now is the clock handed to Engine.Accept. FuelPerLap is taken off the fuel after each
        /// lap that Laps drives, so the engine sees it as that lap's consumption.
        /// </summary>
        public double Now, FuelPerLap = 2;
        /// <summary>
        /// Replaces the save hook, so each save is recorded in Saved instead of going elsewhere.
        /// </summary>
        public Drive() { Engine.SaveHistory = () => Saved.Add(Engine.Historical.ToString()); }
        /// <summary>
        /// Moves the clock forward by step before the frame, so the times stay strictly increasing.
        /// With the default of 0.1 s, three frames arrive at 0.1, 0.2 and 0.3.
        /// </summary>
        public JObject Accept(GameData game, double step = 0.1) { Now += step; Engine.Accept(Read(game), Settings, Now); return Engine.State; }
        /// <summary>
        /// session is the SessionTime at the start of the current lap. It starts at 100 and grows
        /// by the lap time once that lap's 0.98 frame is sent. A fuel of 0 means no start level has
        /// been set yet.
        /// </summary>
        double session = 100, fuel;
        int lap = 1;
        double? lastTime;
        bool started;
        /// <summary>Drives whole laps from the line; tweak changes a frame by its index in the lap.</summary>
        public JObject Laps(double fuelStart, params double[] times) { return Laps(fuelStart, null, times); }
        /// <summary>
        /// Takes fuelStart only while fuel is 0, so later calls keep the running level. Example:
        /// Laps(30, 95) sends lap 1 at eleven points with fuel 30, drops the fuel to 28, then sends
        /// lap 2 at 0.01 with LapLastLapTime 95. A second call, Laps(30, 94), starts from 28, not
        /// 30.
        /// </summary>
        public JObject Laps(double fuelStart, Action<int, Dictionary<string, object>, StatusDataBase> tweak, params double[] times) {
            fuel = fuel == 0 ? fuelStart : fuel;
            foreach (double time in times) {
                // Only the first lap starts at index 0. Each call ends with a frame at 0.01 of the
                // next lap, so later laps start at index 1. Because i still indexes this array,
                // tweak index 5 is always pct 0.5.
                var points = new[] { 0.01, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 0.98 };
                for (int i = started ? 1 : 0; i < points.Length; i++) Step(lap, points[i], time, tweak == null ? null : (Action<Dictionary<string, object>, StatusDataBase>)((t, d) => tweak(i, t, d)));
                // Fuel drops only after the lap's frames are sent, so the whole lap reports one
                // level and the next frame shows the drop.
                fuel -= FuelPerLap;
                lastTime = time; lap++; started = true;
            }
            // Ends with the first frame of the next lap, which carries the completed lap in
            // LapLastLapTime and LapCompleted. The returned state is therefore the one where the
            // finished lap appears in history. The 90 only sets this frame's current time, 0.9 s.
            return Step(lap, 0.01, 90, null);
        }
        /// <summary>A frame in the current lap.</summary>
        public JObject At(double pct, double time, Action<Dictionary<string, object>, StatusDataBase> tweak = null) { return Step(lap, pct, time, tweak); }
        public void Refuel(double litres) { fuel += litres; }
        /// <summary>
        /// Builds one frame. LapCurrentLapTime is pct × time, SessionTime is session plus that, and
        /// LapCompleted is one less than the lap number. The tweak runs after Game has built the
        /// frame, so it can change both the raw Telemetry map and NewData.
        /// </summary>
        JObject Step(int number, double pct, double time, Action<Dictionary<string, object>, StatusDataBase> tweak) {
            double current = pct * time;
            var tel = Map("Lap", number, "LapDistPct", pct, "LapCurrentLapTime", current, "SessionTime", session + current, "FuelLevel", fuel,
                "LapLastLapTime", lastTime ?? 0, "LapCompleted", number - 1);
            var game = Game(tel);
            if (tweak != null) tweak(Raw(game, "Telemetry"), game.NewData);
            var state = Accept(game);
            // Exact equality holds because callers pass the same 0.98 literal. Only the last point
            // of a lap moves the session base forward.
            if (pct == 0.98) session += time;
            return state;
        }
    }

    public class TelemetryTests {
        [Fact]
        public void FramesAreIdleLostOrLive() {
            // Speed 100 and gear "3" are not set here, so they come from what Game fills in. The
            // rpm percent is RPM over the blink RPM: 7200 / 8000 gives 90. Once the blink value is
            // removed it is RPM over MaxRPM: 7200 / 9000 gives 80.
            var game = Game(Map("RPM", 7200.0, "FuelLevel", 12.5, "EnergyERSBatteryPct", 0.42, "OilPress", 450, "dcBrakeBias", 54.5));
            ((Dictionary<string, object>)Raw(game, "SessionData")["DriverInfo"])["DriverCarSLBlinkRPM"] = 8000;
            var state = Read(game);
            Assert.Equal("live", (string)state["connection"]);
            Assert.Equal(100, (double)state["speed"]);
            Assert.Equal("3", (string)state["gear"]);
            Assert.Equal(90, (double)state["rpmPercent"], 6);
            Assert.Equal(12.5, (double)state["fuel"]);
            Assert.Equal(72.42, (double)state["pitLimit"], 2);
            // The expected values show the scaling: a battery fraction of 0.42 reads as 42, an oil
            // pressure of 450 as 4.5, and the brake bias stays 54.5. TC is null because the frame
            // has no value for it.
            Assert.Equal(42, (double)state["panels"]["SoC"], 6);
            Assert.Equal(4.5, (double)state["panels"]["OIL P"]);
            Assert.Equal(54.5, (double)state["panels"]["BB"]);
            Assert.Equal(JTokenType.Null, state["panels"]["TC"].Type);
            game.NewData.CarSettings_MaxRPM = 9000;
            ((Dictionary<string, object>)Raw(game, "SessionData")["DriverInfo"]).Remove("DriverCarSLBlinkRPM");
            Assert.Equal(80, (double)Read(game)["rpmPercent"], 6);
            // With no NewData the test expects "lost" under the game name Game sets, but "idle"
            // once the name is "AssettoCorsa", and also "idle" when there is no frame at all.
            game.NewData = null;
            Assert.Equal("lost", (string)Read(game)["connection"]);
            game.GameName = "AssettoCorsa";
            Assert.Equal("idle", (string)Read(game)["connection"]);
            Assert.Equal("idle", (string)Telemetry.Read(null, name => null)["connection"]);
        }

        [Theory]
        [InlineData("Open Practice", "Practice")]
        [InlineData("Open Qualify", "Qualy")]
        [InlineData("Lone Qualify", "Solo Qualy")]
        [InlineData("Race", "Race")]
        [InlineData("Time Trial", "TT")]
        [InlineData("Offline Testing", "Test")]
        [InlineData("Warmup", "Practice")]
        public void SessionNamesAreMapped(string type, string session) {
            // Game's third argument is the session type. Names not listed map as asserted, for
            // example Warmup to Practice.
            Assert.Equal(session, (string)Read(Game(Map(), null, type))["session"]);
        }

        [Fact]
        public void ThePitLimitIsReadInKph() {
            var game = Game(Map());
            ((Dictionary<string, object>)Raw(game, "SessionData")["WeekendInfo"])["TrackPitSpeedLimit"] = "60.00 kph";
            // The limit arrives as text with a unit, and the test expects its number, 60.
            Assert.Equal(60, (double)Read(game)["pitLimit"]);
        }

        [Fact]
        public void TrackIdentityComesFromTheSession() {
            var state = Read(Game(Map()));
            Assert.Equal("Test Track", (string)state["trackName"]);
            Assert.Equal("GP", (string)state["trackLayout"]);
            Assert.Equal("7", (string)state["trackId"]);
            var get = (Func<string, object>)(name => null);
            // The short name is trimmed and its inner whitespace, including the newline, collapses
            // to single spaces. When WeekendInfo has no name, the fallback argument is used, but
            // one holding a backslash yields "".
            Assert.Equal("Spa GP", (string)TrackIdentity.Read(get, Map("WeekendInfo", Map("TrackDisplayShortName", "  Spa \n GP ")), "x")["trackName"]);
            Assert.Equal("Fallback Ring", (string)TrackIdentity.Read(get, Map("WeekendInfo", Map()), "Fallback Ring")["trackName"]);
            Assert.Equal("", (string)TrackIdentity.Read(get, Map("WeekendInfo", Map()), "tracks\\fallback")["trackName"]);
        }

        [Fact]
        public void OnlyACompleteSectorTableIsUsed() {
            // Sectors are sorted by SectorNum before use: entries numbered 2, 0, 1 give starts [0,
            // 0.33, 0.71]. Each following case must give an empty table: a gap in the numbering
            // (0, 2), a first sector that does not start at 0, and starts that do not increase.
            Func<object[], JArray> read = sectors => TrackSectors.Read(name => null, Map("SplitTimeInfo", Map("Sectors", sectors.ToList())));
            Assert.Equal(new[] { 0, 0.33, 0.71 }, read(new object[] { Map("SectorNum", 2, "SectorStartPct", 0.71), Map("SectorNum", 0, "SectorStartPct", 0), Map("SectorNum", 1, "SectorStartPct", 0.33) }).Values<double>());
            Assert.Empty(read(new object[] { Map("SectorNum", 0, "SectorStartPct", 0), Map("SectorNum", 2, "SectorStartPct", 0.5) }));
            Assert.Empty(read(new object[] { Map("SectorNum", 0, "SectorStartPct", 0.1), Map("SectorNum", 1, "SectorStartPct", 0.5) }));
            Assert.Empty(read(new object[] { Map("SectorNum", 0, "SectorStartPct", 0), Map("SectorNum", 1, "SectorStartPct", 0) }));
            var game = Game(Map());
            Raw(game, "SessionData")["SplitTimeInfo"] = Map("Sectors", List(Map("SectorNum", 0, "SectorStartPct", 0), Map("SectorNum", 1, "SectorStartPct", 0.5)));
            var state = Read(game);
            // A valid two-entry table gives a sectorCount of 2, and the state names the table as
            // its source.
            Assert.Equal(2, (int)state["sectorCount"]);
            Assert.Equal("iRacing.SplitTimeInfo", (string)state["sectorCountSource"]);
        }

        [Fact]
        public void BrandsAndNationalities() {
            // The expected brands show matching by a word of the display name, by car id
            // (mx5mx52016, rt2000), anywhere in the name, and by a multi-word name. Anything
            // unmatched gives "".
            Assert.Equal("Porsche", Telemetry.Brand("Porsche 911 GT3 R (992)"));
            Assert.Equal("Mazda", Telemetry.Brand("mx5mx52016"));
            Assert.Equal("Skip-Barber", Telemetry.Brand("rt2000"));
            Assert.Equal("Toyota", Telemetry.Brand("Some Toyota Special"));
            Assert.Equal("FIA-F4", Telemetry.Brand("FIA F4 car"));
            Assert.Equal("", Telemetry.Brand("unknown car"));
            // The flair name is trimmed and mapped to a lowercase code first. A blank flair falls
            // back to CountryCode, lowercased. "Global" gives "" without that fallback.
            Assert.Equal("de", Nationalities.FromDriver(Map("FlairName", " Germany ", "CountryCode", "US")));
            Assert.Equal("us", Nationalities.FromDriver(Map("FlairName", " ", "CountryCode", "US")));
            Assert.Equal("", Nationalities.FromDriver(Map("FlairName", "Global", "CountryCode", "US")));
            Assert.Equal("cz", Nationalities.FromDriver(Map("FlairName", "Czechia")));
        }
    }

    public class LapTests {
        [Fact]
        public void ACompletedLapIsTimedStoredAndBecomesTheReference() {
            var drive = new Drive();
            // One clean 95 s lap is stored as lap 1 and becomes the best time, with one history
            // snapshot saved. The snapshot's key "car1|7" joins the car from the Frames defaults
            // with the track id "7" asserted above. The stored trace has 2001 points.
            var state = drive.Laps(30, 95.0);
            var history = (JArray)state["history"];
            Assert.Single(history);
            Assert.Equal(1, (int)history[0]["lap"]);
            Assert.Equal(95.0, (double)history[0]["time"]);
            Assert.True((bool)history[0]["valid"]);
            Assert.Equal(95.0, (double)state["lastTime"]);
            Assert.True((bool)state["lastLapValid"]);
            Assert.Equal(95.0, (double)state["bestTime"]);
            Assert.Equal("normal", (string)state["timing"]);
            var stored = JObject.Parse(drive.Saved.Single());
            var reference = (JObject)stored["car1|7"];
            Assert.Equal(95.0, (double)reference["time"]);
            Assert.Equal(2001, ((JArray)reference["trace"]).Count);
            // A faster 94 s lap turns timing green and saves a second snapshot. The reference now
            // comes from this session, and the delta comes from its clean trace.
            state = drive.Laps(30, 94.0);
            Assert.Equal("green", (string)state["timing"]);
            Assert.Equal(94.0, (double)state["bestTime"]);
            Assert.Equal(2, drive.Saved.Count);
            Assert.Equal("session", (string)state["referenceSource"]);
            Assert.Equal("clean-trace", (string)state["deltaSource"]);
            // Worked delta on a 92 s lap: at 0.5 the current time is 46, and the 94 s reference
            // lap, driven at an even pace, was at 47. That gives a delta of −1 and an estimate of
            // 94 − 1 = 93.
            foreach (var pct in new[] { 0.1, 0.2, 0.3, 0.4, 0.5 }) state = drive.At(pct, 92);
            Assert.Equal(46 - 47, (double)state["delta"], 6);
            Assert.Equal(93, (double)state["estimated"], 6);
        }

        [Fact]
        public void ALapWithAnOffTrackOrPitFrameIsInvalid() {
            var drive = new Drive();
            // A tweak at index 5 (pct 0.5) sets the track surface to 0, and that one frame makes
            // the whole lap invalid. No snapshot is saved for it.
            var state = drive.Laps(30, (i, tel, data) => { if (i == 5) tel["PlayerTrackSurface"] = 0; }, 95.0);
            Assert.False((bool)state["history"][0]["valid"]);
            Assert.False((bool)state["lastLapValid"]);
            Assert.Equal("invalid", (string)state["timing"]);
            Assert.Empty(drive.Saved);
            // history[0] is the newest lap here. After the pit-lane lap and then a clean 97 s lap,
            // the best is 97 because both earlier laps are invalid.
            state = drive.Laps(30, (i, tel, data) => { if (i == 5) data.IsInPitLane = 1; }, 96.0);
            Assert.False((bool)state["history"][0]["valid"]);
            state = drive.Laps(30, 97.0);
            Assert.True((bool)state["history"][0]["valid"]);
            Assert.Equal(97.0, (double)state["bestTime"]);
        }

        [Fact]
        public void FuelIsAveragedOverTheLastLapsAndARefuelIsNotCounted() {
            var drive = new Drive();
            // Lap 1 burns 4 litres, and laps 2 and 3 burn 2 each. Averaging the last 2 laps gives
            // 2; averaging the last 3 gives (4 + 2 + 2) / 3 = 8/3. fuelLaps is the fuel divided by
            // that average.
            drive.Settings["fuelAverageLaps"] = 2;
            drive.FuelPerLap = 4;
            drive.Laps(40, 95.0);
            drive.FuelPerLap = 2;
            var state = drive.Laps(40, 94.0, 93.0);
            Assert.Equal(2, (double)state["average"], 6);
            Assert.Equal((double)state["fuel"] / 2, (double)state["fuelLaps"], 6);
            drive.Settings["fuelAverageLaps"] = 3;
            Assert.Equal(8 / 3.0, (double)drive.At(0.02, 92)["average"], 6);
            // From index 5 the frames report 10 litres more, as after a refuel. The test expects
            // this lap left out, so Consumption still holds 3 laps.
            state = drive.Laps(40, (i, tel, data) => { if (i >= 5) tel["FuelLevel"] = (double)tel["FuelLevel"] + 10; }, 92.0);
            Assert.Equal(3, drive.Engine.Consumption.Count);
            Assert.False((bool)state["low"]);
            // At about 30 litres and an average of 8/3, fuelLaps is about 11, below a lowFuelLaps
            // of 20, so the state is low. On the remaining-fuel basis with a 5 litre limit it is
            // not low at about 30 litres, but it is low at 4.5.
            drive.Settings["lowFuelLaps"] = 20;
            Assert.True((bool)drive.At(0.03, 92)["low"]);
            drive.Settings["lowFuelBasis"] = "Remaining fuel"; drive.Settings["lowFuelLitres"] = 5;
            Assert.False((bool)drive.At(0.04, 92)["low"]);
            Assert.True((bool)drive.Accept(Game(Map("Lap", 6, "LapDistPct", 0.05, "FuelLevel", 4.5)))["low"]);
        }

        [Fact]
        public void AChangedPanelValueFlashesForOneSecondButOilAndChargeNever() {
            var drive = new Drive();
            Func<double, double, double, GameData> frame = (bias, oil, charge) => Game(Map("Lap", 1, "LapDistPct", 0.5, "dcBrakeBias", bias, "OilTemp", oil, "EnergyERSBatteryPct", charge));
            // Clock: frame 1 at 0.1, frame 2 at 0.2, frame 3 at 1.0, frame 4 at 1.3. The first
            // frame has nothing to compare with. The bias change in frame 2 is listed at 0.8 s
            // after it, and gone at 1.1 s. The oil temperature and charge changes are never
            // listed.
            Assert.Empty(drive.Accept(frame(54, 90, 0.5))["changes"]);
            var changes = drive.Accept(frame(55, 95, 0.4))["changes"];
            Assert.Equal("BB", (string)changes.Single()["key"]);
            Assert.Equal(55, (double)changes.Single()["value"]);
            Assert.Single(drive.Accept(frame(55, 99, 0.3), 0.8)["changes"]);
            Assert.Empty(drive.Accept(frame(55, 99, 0.3), 0.3)["changes"]);
        }

        [Fact]
        public void TheStoredReferenceIsPickedByTimingReferenceKey() {
            // Only a trailing "Race" part is stripped from the key; any other third part stays.
            Assert.Equal("a|b", Engine.TimingReferenceKey("a|b|Race"));
            Assert.Equal("a|b|Other", Engine.TimingReferenceKey("a|b|Other"));
            var trace = new JArray(Enumerable.Range(0, 2001).Select(i => (object)(i * 100.0 / 2000)));
            var drive = new Drive();
            // The test expects the Qualy entry (100 s) to be picked for car1|7. It is chosen over
            // Race at 101, Practice at 99 (marked invalid and without a trace) and car1|8 (a
            // different track).
            drive.Engine.Historical = JObject.Parse("{'car1|7|Qualy':{time:100,valid:true,traceVersion:2,sectors:[30,30,40]},'car1|7|Race':{time:101,valid:true,traceVersion:2},'car1|8':{time:50,valid:true,traceVersion:2},'car1|7|Practice':{time:99,valid:false,traceVersion:2}}");
            drive.Engine.Historical["car1|7|Qualy"]["trace"] = trace;
            drive.Engine.Historical["car1|7|Race"]["trace"] = trace;
            var state = drive.At(0.01, 98);
            Assert.Equal(100, (double)state["referenceTime"]);
            Assert.Equal("history", (string)state["referenceSource"]);
            // The trace rises evenly from 0 to 100, so the reference at 0.5 is 50. The current
            // time is 0.5 × 98 = 49, which gives a delta of −1 and an estimate of 100 − 1 = 99.
            foreach (var pct in new[] { 0.1, 0.2, 0.3, 0.4, 0.5 }) state = drive.At(pct, 98);
            Assert.Equal(-1, (double)state["delta"], 6);
            Assert.Equal(99, (double)state["estimated"], 6);
            // The sector times compared with the stored [30, 30, 40]: 29 is faster and shows
            // green, 31 is slower and shows yellow, and a missing time shows none.
            state = drive.At(0.6, 98, (tel, data) => data.Opponents[0].CurrentLapSectorTimes = new SectorSplits { Splits = new List<TimeSpan?> { TimeSpan.FromSeconds(29), TimeSpan.FromSeconds(31), null } });
            Assert.Equal(new[] { "green", "yellow", "none" }, state["sectorPhases"].Values<string>());
        }
    }

    public class ReferenceLapFileTests {
        /// <summary>
        /// Builds a lap file: 1472 header bytes, two 32-byte segment headers and six 28-byte
        /// samples, plus extra bytes. The header holds the tag, the value 3, the 42 that Parse is
        /// given as its id, the car and track names, the lap time 90.5 and the segment count 2.
        /// Each segment covers half the lap with three samples at 0, half and all of its time (45 s
        /// and 45.5 s).
        /// </summary>
        static byte[] File(Action<byte[]> change = null, int extra = 0) {
            var b = new byte[1472 + 64 + 28 * 6 + extra];
            Encoding.ASCII.GetBytes("BLAP").CopyTo(b, 0);
            BitConverter.GetBytes(3).CopyTo(b, 4);
            BitConverter.GetBytes(42).CopyTo(b, 12);
            Encoding.ASCII.GetBytes("mx5mx52016").CopyTo(b, 144);
            Encoding.ASCII.GetBytes("testtrack").CopyTo(b, 1342);
            BitConverter.GetBytes(90.5f).CopyTo(b, 1460);
            BitConverter.GetBytes(2).CopyTo(b, 1468);
            float[][] segments = { new[] { 0f, 0.5f, 45f }, new[] { 0.5f, 1f, 45.5f } };
            for (int s = 0; s < 2; s++) {
                int header = 1472 + 32 * s;
                BitConverter.GetBytes(segments[s][0]).CopyTo(b, header);
                BitConverter.GetBytes(segments[s][1]).CopyTo(b, header + 4);
                BitConverter.GetBytes(3).CopyTo(b, header + 8);
                BitConverter.GetBytes(0.25f).CopyTo(b, header + 12);
                BitConverter.GetBytes(segments[s][2]).CopyTo(b, header + 24);
                for (int i = 0; i < 3; i++) BitConverter.GetBytes(segments[s][2] * i / 2).CopyTo(b, 1536 + 28 * (3 * s + i));
            }
            if (change != null) change(b);
            return b;
        }

        [Fact]
        public void ParsesATraceFileIntoAReference() {
            // The segment times add up along the lap. The trace reads 0 at the start, 22.5 at pct
            // 0.25 (index 500), 45 at the segment boundary (index 1000) and 45 + 45.5 = 90.5 at
            // the end. The sectors are the two segment times.
            var lap = HistoricalLapFile.Parse(File(), 42, "mx5mx52016", "testtrack");
            Assert.Equal(90.5, (double)lap["time"]);
            Assert.Equal(2, (int)lap["traceVersion"]);
            var trace = (JArray)lap["trace"];
            Assert.Equal(2001, trace.Count);
            Assert.Equal(0, (double)trace[0]);
            Assert.Equal(22.5, (double)trace[500], 3);
            Assert.Equal(45, (double)trace[1000], 3);
            Assert.Equal(90.5, (double)trace[2000]);
            Assert.Equal(new[] { 45, 45.5 }, lap["sectors"].Values<double>());
            string root = Path.Combine(Path.GetTempPath(), "laps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "testtrack"));
            System.IO.File.WriteAllBytes(Path.Combine(root, "testtrack", "42_mx5mx52016.blap"), File());
            // Load looks for track/id_car.blap under the root. A car name that climbs out of the
            // folder ("../mx5") must give null.
            Assert.Equal(90.5, (double)HistoricalLapFile.Load(root, 42, "mx5mx52016", "testtrack")["time"]);
            Assert.Null(HistoricalLapFile.Load(root, 42, "../mx5", "testtrack"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void RefusesABrokenFile() {
            Func<byte[], JObject> parse = b => HistoricalLapFile.Parse(b, 42, "mx5mx52016", "testtrack");
            // The file must be refused when the leading tag is wrong, when the value at offset 4
            // is 2 instead of 3, or when the id, car or track differs from the arguments.
            Assert.Null(parse(File(b => b[0] = (byte)'X')));
            Assert.Null(parse(File(b => BitConverter.GetBytes(2).CopyTo(b, 4))));
            Assert.Null(HistoricalLapFile.Parse(File(), 43, "mx5mx52016", "testtrack"));
            Assert.Null(HistoricalLapFile.Parse(File(), 42, "other", "testtrack"));
            Assert.Null(HistoricalLapFile.Parse(File(), 42, "mx5mx52016", "othertrack"));
            // 1504 is where the second segment's start is written. Moving it to 0.6 leaves a gap
            // after the first segment ends at 0.5. A stored lap time of 91 no longer matches the
            // segments' 90.5. One byte too many also breaks the file.
            Assert.Null(parse(File(b => BitConverter.GetBytes(0.6f).CopyTo(b, 1504))));
            Assert.Null(parse(File(b => BitConverter.GetBytes(91f).CopyTo(b, 1460))));
            Assert.Null(parse(File(null, 1)));
        }
    }

    public class StandingsTests {
        [Fact]
        public void PracticeRanksByBestTimeWithinTheClass() {
            // Gone Driver has no Car entry and no best lap in telemetry, only a FastestTime of 96
            // in the results. The test expects it ranked by that time: Fast One 94, Player 95,
            // Gone Driver 96, Slow One 97. Other Class is ranked alone in class 2, and the
            // player's class counts 4 drivers.
            var drivers = List(Driver(0, "Player", 100), Driver(1, "Fast One", 101), Driver(2, "Slow One", 102), Driver(3, "Other Class", 103, "2"), Driver(4, "Gone Driver", 104));
            var session = Session("Practice", drivers, Map("SessionNum", 0, "SessionType", "Practice", "ResultsPositions", List(Map("CarIdx", 2, "ClassPosition", 0, "FastestTime", 97.0), Map("CarIdx", 4, "ClassPosition", 1, "FastestTime", 96.0))));
            var game = Game(Map("CarIdxBestLapTime", List(95.0, 94.0, 97.0, 90.0, -1.0), "CarIdxLapCompleted", List(3, 4, 2, 5, 0)), session, "Practice",
                Car("Player", true, "1", 95), Car("Fast One", false, "1", 94), Car("Slow One", false, "1", 97), Car("Other Class", false, "2", 90));
            var drive = new Drive();
            var state = drive.Accept(game);
            var rows = state["standingsDrivers"].ToDictionary(r => (string)r["id"], r => (int)r["pos"]);
            Assert.Equal(new Dictionary<string, int> { { "Fast One", 1 }, { "Player", 2 }, { "Gone Driver", 3 }, { "Slow One", 4 }, { "Other Class", 1 } }, rows);
            Assert.Equal(4, (int)state["classCount"]);
            Assert.Equal(2, (int)state["position"]);
            Assert.Equal(94, (double)state["classBest"]);
            Assert.Equal(1, (int)state["drivers"].Single(d => (string)d["id"] == "Fast One")["pos"]);
            // Player's 93 beats 94 and takes P1. A later 99 must not undo that: the position stays
            // 1.
            Raw(game, "Telemetry")["CarIdxBestLapTime"] = List(93.0, 94.0, 97.0, 90.0, -1.0);
            state = drive.Accept(game);
            Assert.Equal(1, (int)state["position"]);
            Raw(game, "Telemetry")["CarIdxBestLapTime"] = List(99.0, 94.0, 97.0, 90.0, -1.0);
            Assert.Equal(1, (int)drive.Accept(game)["position"]);
        }
    }

    public class RaceTests {
        readonly Drive drive = new Drive();
        /// <summary>
        /// The ratings are 2000 for the player, 2500 for Rival and 1500 for Back Marker, matching
        /// the arrays passed to Calculate below. The qualifying results give the grid Rival,
        /// Player, Back Marker. The race session has 20 laps and Rival's result of 90.5 with 3
        /// laps.
        /// </summary>
        readonly Dictionary<string, object> session = Session("Race", List(Driver(0, "Player", 100), Driver(1, "Rival", 101, "1", 2500), Driver(2, "Back Marker", 102, "1", 1500)),
            Map("SessionNum", 0, "SessionType", "Lone Qualify", "ResultsPositions", List(Map("CarIdx", 1, "ClassPosition", 0, "Position", 0), Map("CarIdx", 0, "ClassPosition", 1, "Position", 1), Map("CarIdx", 2, "ClassPosition", 2, "Position", 2))),
            Map("SessionNum", 1, "SessionType", "Race", "SessionLaps", 20, "ResultsPositions", List(Map("CarIdx", 1, "ClassPosition", 0, "FastestTime", 90.5, "LapsComplete", 3))));
        public RaceTests() {
            var weekend = (Dictionary<string, object>)session["WeekendInfo"];
            // The test expects an estimate only when the weekend is official and SimMode is
            // "full"; TheIRatingEstimateNeedsAnOfficialRace changes SimMode to check this.
            weekend["Official"] = 1; weekend["SimMode"] = "full";
        }
        /// <summary>
        /// Merges the given key/value pairs over the default telemetry. Each frame moves the clock
        /// forward 1 s.
        /// </summary>
        JObject Frame(int state, double time, params object[] telemetry) {
            var tel = Map("SessionNum", 1, "SessionState", state, "SessionTime", time, "CarIdxTrackSurface", List(3, 3, 1), "CarIdxOnPitRoad", List(false, false, false), "CarIdxSessionFlags", List(0, 0, 0));
            foreach (var item in Map(telemetry)) tel[item.Key] = item.Value;
            return drive.Accept(Game(tel, session, "Race", Car("Player", true), Car("Rival"), Car("Back Marker")), 1);
        }
        static Dictionary<string, JToken> Rows(JObject state, string field) { return state["standingsDrivers"].ToDictionary(r => (string)r["id"], r => r[field]); }

        [Fact]
        public void TheGridThenTheRaceOrderLapDifferencesAndPositionsGained() {
            // SessionState 2 gives the grid: positions 2, 1, 3 come from qualifying, and only Back
            // Marker, whose surface is 1, is still pending.
            var state = Frame(2, 100, "CarIdxLapDistPct", List(0.99, 0.995, 0.985));
            Assert.True((bool)state["gridActive"]);
            Assert.Equal(new[] { 2, 1, 3 }, Rows(state, "pos").Values.Select(v => (int)v));
            Assert.Equal(new[] { false, false, true }, Rows(state, "gridPending").Values.Select(v => (bool)v));
            Assert.Equal(2, (int)state["position"]);
            Assert.Equal(20, (int)state["lapTotal"]);
            Assert.Equal(JTokenType.Null, state["positionGain"].Type);
            Assert.Equal("qualifying-session", (string)state["gridStartSource"]);
            Assert.Equal("waiting-for-start", (string)state["irStatus"]);
            // In state 4 the race is on. The player is class P1 after starting P2, a gain of 1.
            // Back Marker, one lap down, has a lapDiff of −1. The rating estimate is for the
            // player (index 0) finishing P1 of 3.
            state = Frame(4, 200, "CarIdxLap", List(3, 3, 2), "CarIdxLapCompleted", List(2, 2, 1), "CarIdxLapDistPct", List(0.5, 0.4, 0.45), "CarIdxClassPosition", List(1, 2, 3));
            Assert.False(Values.B(state["gridActive"]));
            Assert.Equal(1, (int)state["position"]);
            Assert.Equal(2, (int)state["raceStartPosition"]);
            Assert.Equal(1, (int)state["positionGain"]);
            Assert.Equal(new[] { 0, 0, -1 }, Rows(state, "lapDiff").Values.Select(v => (int)v));
            Assert.True((bool)state["raceOrderLive"]);
            Assert.Equal("live-estimate", (string)state["irStatus"]);
            Assert.Equal(IRatingEstimate.Calculate(new[] { 2000.0, 2500, 1500 }, 0, 1, 3), (int)state["irGain"]);
            // When the class positions swap, the player is P2 again and the gain returns to 0.
            state = Frame(4, 201, "CarIdxLap", List(3, 3, 2), "CarIdxLapCompleted", List(2, 2, 1), "CarIdxLapDistPct", List(0.51, 0.52, 0.46), "CarIdxClassPosition", List(2, 1, 3));
            Assert.Equal(2, (int)state["position"]);
            Assert.Equal(0, (int)state["positionGain"]);
        }

        [Fact]
        public void AFinishedCarStaysFinishedAndTheEstimateIsFinal() {
            Frame(4, 200, "CarIdxLap", List(3, 3, 2), "CarIdxLapCompleted", List(2, 2, 1), "CarIdxLapDistPct", List(0.5, 0.4, 0.45), "CarIdxClassPosition", List(2, 1, 3));
            // Rival starts lap 4 with its session flag at 1. The next frame clears the flag, but
            // Rival must stay finished, with result P1 and the 90.5 best from the results.
            var state = Frame(4, 201, "CarIdxLap", List(3, 4, 2), "CarIdxLapCompleted", List(2, 3, 1), "CarIdxLapDistPct", List(0.51, 0.01, 0.46), "CarIdxClassPosition", List(2, 1, 3), "CarIdxSessionFlags", List(0, 1, 0));
            Assert.True((bool)Rows(state, "raceFinished")["Rival"]);
            state = Frame(4, 202, "CarIdxLap", List(3, 4, 2), "CarIdxLapCompleted", List(2, 3, 1), "CarIdxLapDistPct", List(0.52, 0.02, 0.47), "CarIdxClassPosition", List(2, 1, 3));
            Assert.True((bool)Rows(state, "raceFinished")["Rival"]);
            Assert.False((bool)Rows(state, "raceFinished")["Player"]);
            Assert.Equal(1, (int)Rows(state, "resultPosition")["Rival"]);
            Assert.Equal(90.5, (double)Rows(state, "best")["Rival"]);
            Assert.Equal(1, (int)Rows(state, "pos")["Rival"]);
            // Once the player finishes, the estimate is final for P2. After that, state 6 with the
            // player listed first leaves irGain unchanged.
            state = Frame(4, 203, "CarIdxLap", List(4, 4, 2), "CarIdxLapCompleted", List(3, 3, 1), "CarIdxLapDistPct", List(0.01, 0.03, 0.48), "CarIdxClassPosition", List(2, 1, 3), "CarIdxSessionFlags", List(1, 0, 0));
            Assert.True((bool)state["raceFinished"]);
            Assert.Equal("finished-estimate", (string)state["irStatus"]);
            int gain = (int)state["irGain"];
            Assert.Equal(IRatingEstimate.Calculate(new[] { 2000.0, 2500, 1500 }, 0, 2, 3), gain);
            state = Frame(6, 204, "CarIdxLap", List(4, 4, 2), "CarIdxLapCompleted", List(3, 3, 1), "CarIdxLapDistPct", List(0.01, 0.03, 0.5), "CarIdxClassPosition", List(1, 2, 3));
            Assert.Equal(gain, (int)state["irGain"]);
        }

        [Fact]
        public void TheIRatingEstimateNeedsAnOfficialRace() {
            // Between two 2000-rated drivers, a win gives +50 and P2 gives −49. A position beyond
            // the field, or a rating of −1, gives null.
            Assert.Equal(50, IRatingEstimate.Calculate(new[] { 2000.0, 2000 }, 0, 1, 2));
            Assert.Equal(-49, IRatingEstimate.Calculate(new[] { 2000.0, 2000 }, 0, 2, 2));
            Assert.Null(IRatingEstimate.Calculate(new[] { 2000.0, 2000 }, 0, 3, 2));
            Assert.Null(IRatingEstimate.Calculate(new[] { 2000.0, -1 }, 0, 1, 2));
            // A plain frame is not an official race. A replay of an official weekend is not one
            // either.
            Assert.Equal("not-official-race", (string)drive.Accept(Game(Map()))["irStatus"]);
            ((Dictionary<string, object>)session["WeekendInfo"])["SimMode"] = "replay";
            Assert.Equal("not-official-race", (string)Frame(4, 200)["irStatus"]);
        }
    }
}
