// Stand-in for the SimHub host program: it creates each IDataPlugin class of User.DalvaTra.dll,
// calls Init, plays a recorded session (a JSON array of GameData frames) with DataUpdate every
// 50 ms, then keeps sending the last frame, and takes typed commands until quit or Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

static class Host {
    static readonly object gate = new object();
    static readonly PluginManager manager = new PluginManager();
    static List<IDataPlugin> plugins;
    static List<GameData> frames = new List<GameData>();
    static int index;
    static bool ended;

    static int Main(string[] args) {
        string root = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(root, "PluginsData", "Common"));
        plugins = Assembly.LoadFrom(Path.Combine(root, "User.DalvaTra.dll")).GetTypes()
            .Where(t => typeof(IDataPlugin).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (IDataPlugin)Activator.CreateInstance(t)).ToList();
        foreach (var plugin in plugins) { plugin.PluginManager = manager; plugin.Init(manager); }
        if (args.Length > 0) Play(args[0]);
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; Stop(); Environment.Exit(0); };
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
        // Sleeping between frames keeps them at least 50 ms apart, so the plug-in drops none.
        new Thread(() => { for (;;) { Tick(); Thread.Sleep(50); } }) { IsBackground = true }.Start();
        Console.WriteLine("Started; commands: action <name>, input <action>, property <name>, play <file>, quit");
        string line;
        while ((line = Console.ReadLine()) != null) {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            try {
                switch (parts[0]) {
                    case "quit": Stop(); return 0;
                    case "action": Console.WriteLine(manager.TriggerAction(argument) ? "ok" : "unknown action"); break;
                    case "input": manager.TriggerInput("host", argument); Console.WriteLine("ok"); break;
                    case "property": Console.WriteLine(manager.GetPropertyValue(argument) ?? "(null)"); break;
                    case "play": Play(argument); Console.WriteLine(frames.Count + " frames"); break;
                    case "": break;
                    default: Console.WriteLine("unknown command"); break;
                }
            } catch (Exception x) { Console.WriteLine(x.Message); }
        }
        // Without input the host runs on until Ctrl+C or a signal.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static void Play(string file) {
        var next = JArray.Parse(File.ReadAllText(file)).Select(Frame).ToList();
        lock (gate) { frames = next; index = 0; }
    }

    static GameData Frame(JToken token) {
        var game = token.ToObject<GameData>();
        if (game.NewData != null) game.NewData.RawData = Plain(token["NewData"]?["RawData"]);
        return game;
    }

    // Raw game data arrives as the game's SDK gives it: dictionaries, lists and plain values.
    static object Plain(JToken token) {
        if (token is JObject map) return map.Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
        if (token is JArray list) return list.Select(Plain).ToList();
        return (token as JValue)?.Value;
    }

    static void Tick() {
        lock (gate) {
            if (ended || frames.Count == 0) return;
            GameData game = frames[Math.Min(index, frames.Count - 1)];
            if (index < frames.Count) index++;
            manager.Current = game;
            foreach (var plugin in plugins) plugin.DataUpdate(manager, ref game);
        }
    }

    static void Stop() {
        lock (gate) {
            if (ended) return;
            ended = true;
            foreach (var plugin in plugins) plugin.End(manager);
        }
    }
}
