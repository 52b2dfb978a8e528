/*
 * Test scaffolding that runs the plug-in the way the host does and builds the raw frames it reads.
 * Host empties and recreates the data folder, can write a saved settings file, then sets
 * PluginManager and calls Init. Its Get and Post go straight through Plugin.Handle and parse the
 * JSON answer, while Http talks to the running local server over TCP. Frames assembles the nested
 * dictionaries and lists of an iRacing frame, which Feed hands to DataUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DalvaTra;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Xunit;

// The plug-in works in fixed folders beside the tests and on the fixed port 8917.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaTra.Tests {
    /// <summary>The plug-in as the host joins it: PluginManager set, Init, frames, End.</summary>
    public sealed class Host : IDisposable {
        public static readonly string Root = AppContext.BaseDirectory;
        /// <summary>
        /// Every Host deletes and recreates this folder, so settings and car files from an earlier
        /// test never reach the next one.
        /// </summary>
        public static readonly string Data = Path.Combine(Root, "PluginsData", "Common");
        public readonly PluginManager Manager = new PluginManager();
        public readonly DalvaTraPlugin Plugin = new DalvaTraPlugin();
        /// <summary>
        /// The order matters: the folder is emptied first, then the optional settings file is
        /// written so it already exists when Init runs, and PluginManager is assigned before Init
        /// is called.
        /// </summary>
        public Host(string savedSettings = null) {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            if (savedSettings != null) File.WriteAllText(Path.Combine(Data, "DalvaTra.Settings.json"), savedSettings);
            Plugin.PluginManager = Manager;
            Plugin.Init(Manager);
        }
        public JObject Get(string path) { return Json(Plugin.Handle("GET", path, null)); }
        /// <summary>
        /// A string body is sent unchanged, so tests can post raw text; any other object is
        /// serialised with JToken.FromObject, so new { action = "A" } becomes a JSON object with an
        /// action property.
        /// </summary>
        public JObject Post(string path, object body) { return Json(Plugin.Handle("POST", path, body is string ? (string)body : JToken.FromObject(body).ToString())); }
        static JObject Json(Response response) { return JObject.Parse(Encoding.UTF8.GetString(response.Data)); }
        /// <summary>
        /// Cuts the JSON between the first '=' and ";window." out of bootstrap.js and reads its
        /// token. For x={"token":"t"};window.y the slice starts at index 2 and runs 13 characters,
        /// giving {"token":"t"}.
        /// </summary>
        public string Token { get { string script = Encoding.UTF8.GetString(Plugin.Handle("GET", "/bootstrap.js", null).Data); return (string)JObject.Parse(script.Substring(script.IndexOf('=') + 1, script.IndexOf(";window.") - script.IndexOf('=') - 1))["token"]; } }
        /// <summary>Hands a frame to DataUpdate, spaced as the host spaces them.</summary>
        public void Feed(GameData game) { Thread.Sleep(50); Manager.Current = game; Plugin.DataUpdate(Manager, ref game); }
        /// <summary>
        /// End is what writes the settings and cars files at shutdown, so tests that check those
        /// files must dispose the Host first.
        /// </summary>
        public void Dispose() { Plugin.End(Manager); }

        /// <summary>One raw HTTP exchange with the local server; returns the whole answer.</summary>
        public static string Http(string request) {
            using (var client = new TcpClient("127.0.0.1", LocalServer.Port)) {
                var stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only when the server closes the connection, so each exchange
                // needs the server to close after its answer or this call blocks.
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    /// <summary>Frames as SimHub hands them over for iRacing: raw data as dictionaries and lists.</summary>
    public static class Frames {
        /// <summary>
        /// Takes alternating keys and values: Map("a", 1, "b", 2) gives {a:1, b:2}. A repeated key
        /// keeps its last value, and an odd count throws when the missing value is read.
        /// </summary>
        public static Dictionary<string, object> Map(params object[] pairs) {
            var map = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }
        public static List<object> List(params object[] items) { return items.ToList(); }
        public static Dictionary<string, object> Driver(int index, string name, int id, string cls = "1", double rating = 2000) {
            return Map("CarIdx", index, "UserName", name, "UserID", id, "CarNumber", (index + 10).ToString(), "CarClassID", cls, "CarClassShortName", "C" + cls,
                "CarScreenName", "Mazda MX-5", "CarPath", "mx5", "IRating", rating, "LicString", "A 3.00");
        }
        public static Opponent Car(string name, bool player = false, string cls = "1", double best = 0) {
            return new Opponent { Id = name, Name = name, CarClassID = cls, CarClass = "C" + cls, IsPlayer = player, IsConnected = true, LapValid = true, BestLapTime = TimeSpan.FromSeconds(best) };
        }
        /// <summary>A practice session with the given drivers; the player is car 0.</summary>
        public static Dictionary<string, object> Session(string type, List<object> drivers, params object[] sessions) {
            // When no sessions are passed, a single session number 0 of the given type is listed;
            // DriverCarIdx 0 makes driver 0 the player.
            return Map("WeekendInfo", Map("TrackName", "testtrack", "TrackDisplayName", "Test Track", "TrackConfigName", "GP", "TrackID", 7, "SessionID", 1, "SubSessionID", 2, "TrackPitSpeedLimit", "45.00 mph"),
                "DriverInfo", Map("DriverCarIdx", 0, "Drivers", drivers),
                "SessionInfo", Map("Sessions", sessions.Length > 0 ? sessions.ToList() : List(Map("SessionNum", 0, "SessionType", type))));
        }
        public static GameData Game(Dictionary<string, object> telemetry, Dictionary<string, object> session = null, string type = "Practice", params Opponent[] cars) {
            // Base telemetry for a player who is on track in session 0; the caller's keys are
            // copied over it, so a value passed in replaces the default.
            var tel = Map("SessionNum", 0, "IsOnTrack", true, "PlayerTrackSurface", 3);
            foreach (var item in telemetry) tel[item.Key] = item.Value;
            // Without cars the frame holds only a player opponent, and without session data it
            // gets a session of the given type with that one driver.
            if (cars.Length == 0) cars = new[] { Car("Player", true) };
            session = session ?? Session(type, List(Driver(0, "Player", 100)));
            var data = new StatusDataBase { SessionTypeName = type, CarId = "car1", CarModel = "Test Car", TrackName = "Test Track", TrackIdWithConfig = "7", Gear = "3", SpeedKmh = 100,
                IsLapValid = true, Opponents = cars.ToList(), RawData = Map("Telemetry", tel, "SessionData", session) };
            return new GameData { GameName = "IRacing", GameRunning = true, SessionId = "s", NewData = data };
        }
        public static Dictionary<string, object> Raw(GameData game, string part) { return (Dictionary<string, object>)((Dictionary<string, object>)game.NewData.RawData)[part]; }
        /// <summary>
        /// Runs Telemetry.Read against a new manager whose Current is this frame, so property
        /// lookups answer from it without a Host.
        /// </summary>
        public static JObject Read(GameData game) { var manager = new PluginManager { Current = game }; return Telemetry.Read(game, manager.GetPropertyValue); }
        public static JObject Defaults() { return JObject.Parse(File.ReadAllText(Path.Combine(Host.Root, "DalvaTra", "defaults.json"))); }
    }
}
