/*
 * Behaviour tests of the plug-in, run through Host: loading, validating and saving configuration,
 * button actions and mapped inputs, connection state taken from frames, recording cars, and the
 * rules of the local HTTP server. PluginTests calls Plugin.Handle directly, so a refusal shows up
 * as a thrown ArgumentException rather than an HTTP status. LocalServerTests sends raw requests
 * over the socket and checks status lines and headers. Every test creates a new Host and ends it
 * with using or Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static DalvaTra.Tests.Frames;

namespace DalvaTra.Tests {
    public class PluginTests {
        /// <summary>
        /// With no saved file the config must equal the defaults exactly, the version and idle
        /// status properties must be registered, and a NextLeft action must record A as the last
        /// action.
        /// </summary>
        [Fact]
        public void StartsWithTheDefaultsAndRegistersWithTheHost() {
            using (var host = new Host()) {
                Assert.True(JToken.DeepEquals(Defaults(), host.Get("/api/config")["config"]));
                Assert.Equal(DalvaTraPlugin.Version, host.Manager.GetPropertyValue("DalvaTraPlugin.Version"));
                Assert.Equal("idle", host.Manager.GetPropertyValue("DalvaTraPlugin.Status"));
                Assert.True(host.Manager.TriggerAction("NextLeft"));
                Assert.Equal("A", host.Manager.GetPropertyValue("DalvaTraPlugin.LastAction"));
            }
            // Checked after disposal: the log is written in the DalvaTra folder beside the tests,
            // not in the data folder that Host wipes.
            Assert.True(File.Exists(Path.Combine(Host.Root, "DalvaTra", "DalvaTra.log")));
        }

        [Fact]
        public void SavedSettingsThatFailValidationKeepTheDefaults() {
            // Flag is not an accepted driverSymbol, so the whole saved file is refused. The
            // defaults stay in place and the status property carries the validation message.
            var saved = Defaults(); saved["global"]["settings"]["driverSymbol"] = "Flag";
            using (var host = new Host(saved.ToString())) {
                Assert.Equal("Nationality", (string)host.Get("/api/config")["config"]["global"]["settings"]["driverSymbol"]);
                Assert.Contains("Invalid driver display option.", (string)host.Manager.GetPropertyValue("DalvaTraPlugin.Status"));
            }
        }

        [Fact]
        public void SavedSettingsAreLoaded() {
            var saved = Defaults(); saved["global"]["settings"]["lowFuelLaps"] = 4;
            using (var host = new Host(saved.ToString())) Assert.Equal(4, (int)host.Get("/api/config")["config"]["global"]["settings"]["lowFuelLaps"]);
        }

        [Fact]
        public void ConfigSaveIsValidatedWrittenAndBumpsTheRevision() {
            using (var host = new Host()) {
                int revision = (int)host.Get("/api/config")["revision"];
                var next = Defaults(); next["global"]["settings"]["driverSymbol"] = "Car symbol";
                var answer = host.Post("/api/config", next);
                Assert.True((bool)answer["saved"]);
                Assert.Equal(revision + 1, (int)answer["revision"]);
                Assert.Equal("Car symbol", (string)JObject.Parse(File.ReadAllText(Path.Combine(Host.Data, "DalvaTra.Settings.json")))["global"]["settings"]["driverSymbol"]);
                next["global"]["settings"]["rpmLow"] = "red";
                Assert.Throws<ArgumentException>(() => host.Post("/api/config", next));
                var config = host.Get("/api/config");
                Assert.Equal("Car symbol", (string)config["config"]["global"]["settings"]["driverSymbol"]);
                Assert.Equal(revision + 1, (int)config["revision"]);
            }
        }

        [Fact]
        public void ASelectionThatIsNoLongerActiveFallsBackToTheDefault() {
            using (var host = new Host()) {
                host.Plugin.Action("A");
                Assert.Equal("track", (string)host.Plugin.Snapshot()["selected"]["left"]);
                // JObject.Parse accepts the unquoted names and single quotes used here and in the
                // rows below.
                var next = Defaults(); next["global"]["modules"]["left"] = JObject.Parse("{active:['class','relative'],default:'class'}");
                host.Post("/api/config", next);
                Assert.Equal("class", (string)host.Plugin.Snapshot()["selected"]["left"]);
            }
        }

        /// <summary>
        /// Each row sets one dotted path in the defaults to a JSON value and expects Validate to
        /// throw with exactly that message.
        /// </summary>
        [Theory]
        [InlineData("schema", "2", "Invalid configuration version.")]
        [InlineData("global.settings", "null", "Settings missing.")]
        [InlineData("global.settings.showNumber", "'yes'", "Invalid toggle.")]
        [InlineData("global.settings.driverSymbol", "3", "Invalid text setting.")]
        [InlineData("global.settings.rpmStart", "'fast'", "Invalid numeric setting.")]
        [InlineData("global.settings.driverSymbol", "'Flag'", "Invalid driver display option.")]
        [InlineData("global.settings.rpmRed2", "'#12345'", "Invalid LED colour.")]
        [InlineData("global.settings.idleImage", "'data:image/gif;base64,R0lG'", "Choose a supported image.")]
        [InlineData("global.modules.left.active", "['track','map']", "Unknown module.")]
        [InlineData("cars", "null", "Missing panels.")]
        [InlineData("cars.bad\\/id", "{left:[],right:[]}", "Invalid car ID.")]
        [InlineData("cars.default.left", "['TC','ABS','BB','MAP','MIX','ERS']", "Invalid panel selection.")]
        [InlineData("cars.default.right", "['FUEL']", "Invalid panel selection.")]
        [InlineData("cars.default", "{left:[]}", "Invalid panel selection.")]
        public void ValidateRefuses(string path, string value, string message) {
            using (var host = new Host()) {
                var config = Defaults();
                // The parent is reached by walking every segment except the last. In the last
                // segment "\/" becomes "/", so cars.bad\/id sets the key bad/id under cars.
                var parts = path.Split('.');
                JToken parent = config;
                foreach (var part in parts.Take(parts.Length - 1)) parent = parent[part];
                // JToken.Parse turns "null" into a JSON null and "'yes'" into the string yes,
                // which lets the rows put values of the wrong type in place.
                parent[parts.Last().Replace("\\/", "/")] = JToken.Parse(value);
                Assert.Equal(message, Assert.Throws<ArgumentException>(() => host.Plugin.Validate(config)).Message);
            }
        }

        /// <summary>
        /// Validate repairs where it can instead of refusing: changeDelay 5 comes back as 1000,
        /// fuelAverageLaps 0 as 1 and 50 as 20, rpmStart 120 as 95, and the unknown key is dropped.
        /// </summary>
        [Fact]
        public void ValidateClampsAndNormalises() {
            using (var host = new Host()) {
                var config = Defaults();
                var settings = config["global"]["settings"];
                settings["showNumber"] = true; settings["changeDelay"] = 5; settings["fuelAverageLaps"] = 0; settings["rpmStart"] = 120; settings["unknown"] = 1;
                settings["idleImage"] = "data:image/png;base64,iVBORw0KGgo=";
                config["global"]["modules"]["right"] = JObject.Parse("{active:['lapTimes','lapTimes','track'],default:'class',last:'track'}");
                config["cars"] = JObject.Parse("{car_1:{left:['TC'],right:[]}}");
                // Car panels without a default entry are refused outright, before any of the
                // repairs can be seen.
                Assert.Equal("Default panels missing.", Assert.Throws<ArgumentException>(() => host.Plugin.Validate(config)).Message);
                config["cars"]["default"] = new JObject(new JProperty("left", new JArray()), new JProperty("right", new JArray("OIL P")));
                // Expected in the result: active loses its duplicate lapTimes, the default class
                // is not active and is replaced by the first active module, lapTimes, last keeps
                // track, and the car entries come out in the order car_1, default.
                var valid = host.Plugin.Validate(config);
                var result = valid["global"]["settings"];
                // driverSymbol is expected as Car number and showNumber as false, although the
                // test itself only set showNumber, to true.
                Assert.Equal("Car number", (string)result["driverSymbol"]);
                Assert.False((bool)result["showNumber"]);
                Assert.Equal(1000, (int)result["changeDelay"]);
                Assert.Equal(1, (int)result["fuelAverageLaps"]);
                Assert.Equal(95, (double)result["rpmStart"]);
                Assert.Null(result["unknown"]);
                Assert.Equal(new[] { "lapTimes", "track" }, valid["global"]["modules"]["right"]["active"].Values<string>());
                Assert.Equal("lapTimes", (string)valid["global"]["modules"]["right"]["default"]);
                Assert.Equal("track", (string)valid["global"]["modules"]["right"]["last"]);
                Assert.Equal(new[] { "car_1", "default" }, ((JObject)valid["cars"]).Properties().Select(p => p.Name));
                // settings still refers into config, so this edit changes what the next Validate
                // call sees.
                settings["fuelAverageLaps"] = 50;
                Assert.Equal(20, (int)host.Plugin.Validate(config)["global"]["settings"]["fuelAverageLaps"]);
            }
        }

        /// <summary>
        /// The left module cycles through three modules from relative and wraps on the third press.
        /// In focus mode, direct A and B calls change nothing. After a posted C, a posted A cycles
        /// again.
        /// </summary>
        [Fact]
        public void ButtonsCycleWrapAndFocusBlocksCycling() {
            using (var host = new Host()) {
                Func<string> left = () => (string)host.Plugin.Snapshot()["selected"]["left"];
                Func<string> right = () => (string)host.Plugin.Snapshot()["selected"]["right"];
                Assert.Equal("relative", left());
                host.Plugin.Action("A"); Assert.Equal("track", left());
                host.Plugin.Action("A"); host.Plugin.Action("A"); Assert.Equal("relative", left());
                host.Manager.TriggerAction("NextRight"); Assert.Equal("lapTimes", right());
                host.Manager.TriggerAction("ToggleFocus");
                Assert.True((bool)host.Plugin.Snapshot()["focus"]);
                host.Plugin.Action("A"); host.Plugin.Action("B");
                Assert.Equal("relative", left()); Assert.Equal("lapTimes", right());
                host.Post("/api/action", new { action = "C" });
                host.Post("/api/action", new { action = "A" });
                Assert.Equal("track", left());
                // An unknown action sent through the API comes out of Handle as an
                // ArgumentException.
                Assert.Equal("Unknown action.", Assert.Throws<ArgumentException>(() => host.Post("/api/action", new { action = "D" })).Message);
            }
        }

        /// <summary>
        /// An input is accepted by its bare name, with the DalvaTraPlugin. prefix, or with Button_
        /// in front. A different prefix, a lowercase name and null are all ignored, so the last
        /// action stays C.
        /// </summary>
        [Fact]
        public void MappedInputsAcceptTheThreeNameForms() {
            using (var host = new Host()) {
                Func<string> last = () => (string)host.Manager.GetPropertyValue("DalvaTraPlugin.LastAction");
                host.Manager.TriggerInput("wheel", "ActionB"); Assert.Equal("B", last());
                host.Manager.TriggerInput("wheel", "DalvaTraPlugin.ActionA"); Assert.Equal("A", last());
                host.Manager.TriggerInput("wheel", "Button_ActionC"); Assert.Equal("C", last());
                host.Manager.TriggerInput("wheel", "MyActionA"); host.Manager.TriggerInput("wheel", "actiona"); host.Manager.TriggerInput("wheel", null);
                Assert.Equal("C", last());
            }
        }

        /// <summary>
        /// One frame makes both the connection and the status live. A 1.6 second wait with no
        /// further frame is enough for the state to read lost, while the left selection keeps its
        /// default.
        /// </summary>
        [Fact]
        public void StateTurnsLostWhenFramesStop() {
            using (var host = new Host()) {
                host.Feed(Game(Map("Lap", 1, "LapDistPct", 0.5)));
                Assert.Equal("live", (string)host.Get("/api/state")["connection"]);
                Assert.Equal("live", host.Manager.GetPropertyValue("DalvaTraPlugin.Status"));
                Thread.Sleep(1600);
                var state = host.Get("/api/state");
                Assert.Equal("lost", (string)state["connection"]);
                Assert.Equal("relative", (string)state["selected"]["left"]);
            }
        }

        /// <summary>
        /// There is no using here because the files are checked after End. Dispose must run first;
        /// after it, Cars.json holds the car model under the key CarKey builds from the frame's
        /// CarId, and the settings file exists.
        /// </summary>
        [Fact]
        public void NewCarsAreRecordedAndSavedAtEnd() {
            var host = new Host();
            host.Feed(Game(Map("Lap", 1, "LapDistPct", 0.5)));
            string car = Telemetry.CarKey("car1");
            Assert.Equal("Test Car", (string)host.Get("/api/config")["cars"][car]);
            host.Dispose();
            Assert.Equal("Test Car", (string)JObject.Parse(File.ReadAllText(Path.Combine(Host.Data, "DalvaTra.Cars.json")))[car]);
            Assert.True(File.Exists(Path.Combine(Host.Data, "DalvaTra.Settings.json")));
        }
    }

    /// <summary>
    /// Raw socket tests of the live server. Request adds the accepted Host header and a
    /// Content-Length that counts characters, which matches the byte count only for ASCII bodies
    /// like the ones used here.
    /// </summary>
    public class LocalServerTests {
        static string Request(string method, string path, string headers = "", string body = "") {
            return Host.Http(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:8917\r\n" + headers + "Content-Length: " + body.Length + "\r\n\r\n" + body);
        }

        [Fact]
        public void ServesTheApiAndStaticFilesByItsRules() {
            using (var host = new Host()) {
                Assert.StartsWith("HTTP/1.1 403", Host.Http("GET /api/state HTTP/1.1\r\nHost: localhost:8917\r\n\r\n"));
                string state = Request("GET", "/api/state");
                Assert.StartsWith("HTTP/1.1 200", state);
                Assert.Contains("application/json", state);
                // Writes need the token: a request without it gets 403, and so does one with a
                // valid token but a foreign Origin. The token alone gets 200.
                Assert.StartsWith("HTTP/1.1 403", Request("POST", "/api/action", "", "{\"action\":\"A\"}"));
                Assert.StartsWith("HTTP/1.1 403", Request("POST", "/api/action", "X-DalvaTra-Token: " + host.Token + "\r\nOrigin: http://evil.example\r\n", "{\"action\":\"A\"}"));
                Assert.StartsWith("HTTP/1.1 200", Request("POST", "/api/action", "X-DalvaTra-Token: " + host.Token + "\r\n", "{\"action\":\"A\"}"));
                // With a valid token, an unknown action is answered 400 and an unknown API path
                // 404.
                Assert.StartsWith("HTTP/1.1 400", Request("POST", "/api/action", "X-DalvaTra-Token: " + host.Token + "\r\n", "{\"action\":\"D\"}"));
                Assert.StartsWith("HTTP/1.1 404", Request("POST", "/api/nothing", "X-DalvaTra-Token: " + host.Token + "\r\n"));
                // defaults.json sits in the served folder, yet it is answered 404.
                string file = Request("GET", "/defaults.json");
                Assert.StartsWith("HTTP/1.1 404", file);
                File.WriteAllText(Path.Combine(Host.Root, "DalvaTra", "note.txt"), "hello");
                // The query string is ignored when the file is looked up. The file is served as
                // text/plain, and the body is exactly its text after the blank line.
                string note = Request("GET", "/note.txt?x=1");
                Assert.Contains("Content-Type: text/plain", note);
                Assert.EndsWith("\r\n\r\nhello", note);
                File.WriteAllText(Path.Combine(Host.Root, "outside.txt"), "secret");
                // outside.txt lies one folder above the served one; both the plain and the
                // percent-encoded parent forms are answered 404.
                Assert.StartsWith("HTTP/1.1 404", Request("GET", "/../outside.txt"));
                Assert.StartsWith("HTTP/1.1 404", Request("GET", "/%2e%2e/outside.txt"));
                // No body follows these headers. A huge length and a length that is not a number
                // both get 413, so the server answers without reading a body.
                Assert.StartsWith("HTTP/1.1 413", Host.Http("POST /api/action HTTP/1.1\r\nHost: 127.0.0.1:8917\r\nX-DalvaTra-Token: " + host.Token + "\r\nContent-Length: 99999999\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 413", Host.Http("POST /api/action HTTP/1.1\r\nHost: 127.0.0.1:8917\r\nX-DalvaTra-Token: " + host.Token + "\r\nContent-Length: ten\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 405", Request("DELETE", "/api/state"));
            }
        }

        [Fact]
        public void ServesBothPagesAndTheirScriptsAndOnlyTheDashboardMayBeFramed() {
            using (var host = new Host()) {
                foreach (var page in new[] { "/", "/config.html", "/dashboard.html" }) {
                    string answer = Request("GET", page);
                    Assert.StartsWith("HTTP/1.1 200", answer);
                    Assert.Contains("Content-Type: text/html; charset=utf-8", answer);
                    Assert.Contains("<script src=\"/bootstrap.js\"></script>", answer);
                    Assert.Contains(page == "/dashboard.html" ? "frame-ancestors 'self' http://127.0.0.1:8888" : "frame-ancestors 'self'\r\n", answer);
                }
                foreach (var script in new[] { "/config.js", "/dashboard.js", "/bootstrap.js" }) {
                    string answer = Request("GET", script);
                    Assert.StartsWith("HTTP/1.1 200", answer);
                    Assert.Contains("Content-Type: application/javascript", answer);
                }
                // bootstrap.js carries the same token that Host.Token extracts, as a JSON token
                // property.
                Assert.Contains("\"token\":\"" + host.Token + "\"", Request("GET", "/bootstrap.js"));
            }
        }
    }
}
