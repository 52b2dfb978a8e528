// Stand-in for SimHub's plug-in SDK (SimHub.Plugins and GameReaderCommon): only the members the
// DalvaTra plug-in uses, their types taken from its call sites. It is not SimHub's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameReaderCommon;

namespace SimHub.Plugins {
    public interface IPlugin { PluginManager PluginManager { get; set; } }
    public interface IDataPlugin : IPlugin {
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }
    // The real interface also has the WPF settings members; .NET cannot load the plug-in through
    // WPF-typed members where WPF is absent, so they are left out.
    public interface IWPFSettingsV2 : IPlugin { string LeftMenuTitle { get; } }

    [AttributeUsage(AttributeTargets.Class)] public class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { Name = name; } public string Name { get; } }
    [AttributeUsage(AttributeTargets.Class)] public class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { Author = author; } public string Author { get; } }
    [AttributeUsage(AttributeTargets.Class)] public class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { Description = description; } public string Description { get; } }

    /// <summary>
    /// Keeps the actions and properties that plug-ins register, raises mapped inputs, and answers
    /// property reads, including DataCorePlugin.GameRawData.path from the current frame.
    /// </summary>
    public class PluginManager {
        const string RawPrefix = "DataCorePlugin.GameRawData";
        public delegate void InputToActionTriggeredDelegate(string input, string action);
        public event InputToActionTriggeredDelegate InputToActionTriggered;
        readonly Dictionary<string, Action<PluginManager, string>> actions = new Dictionary<string, Action<PluginManager, string>>();
        readonly Dictionary<string, Func<object>> properties = new Dictionary<string, Func<object>>();
        /// <summary>The frame the host is playing.</summary>
        public GameData Current { get; set; }

        public void AddAction(string name, Action<PluginManager, string> action) { lock (actions) actions[name] = action; }
        public void AttachDelegate(string name, Func<object> value) { lock (properties) properties[name] = value; }

        /// <summary>Runs the action registered under name, or under Plugin.name; false if none.</summary>
        public bool TriggerAction(string name) {
            KeyValuePair<string, Action<PluginManager, string>> found;
            lock (actions) found = actions.FirstOrDefault(a => a.Key == name || a.Key.EndsWith("." + name, StringComparison.Ordinal));
            if (found.Value == null) return false;
            found.Value(this, found.Key);
            return true;
        }
        public void TriggerInput(string input, string action) { InputToActionTriggered?.Invoke(input, action); }

        public object GetPropertyValue(string name) {
            Func<object> value;
            lock (properties) properties.TryGetValue(name, out value);
            if (value != null) return value();
            if (name != RawPrefix && !name.StartsWith(RawPrefix + ".", StringComparison.Ordinal)) return null;
            object current = Current?.NewData?.GetRawDataObject();
            foreach (string part in name.Substring(RawPrefix.Length).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (current is IDictionary map) current = map.Contains(part) ? map[part] : null;
                else current = current?.GetType().GetProperty(part)?.GetValue(current);
                if (current == null) return null;
            }
            return current;
        }
    }

    public static class PluginExtensions {
        public static void AddAction(this IPlugin plugin, string name, Action<PluginManager, string> action) {
            plugin.PluginManager.AddAction(plugin.GetType().Name + "." + name, action);
        }
        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> value) {
            plugin.PluginManager.AttachDelegate(plugin.GetType().Name + "." + name, () => value());
        }
    }
}

namespace GameReaderCommon {
    public class GameData {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        public bool GameReplay { get; set; }
        public string SessionId { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase {
        /// <summary>The game's own data: dictionaries, lists and plain values.</summary>
        public object RawData { get; set; }
        public object GetRawDataObject() { return RawData; }
        public string SessionTypeName { get; set; }
        public string CarId { get; set; }
        public string CarModel { get; set; }
        public string TrackName { get; set; }
        public string TrackNameWithConfig { get; set; }
        public string TrackIdWithConfig { get; set; }
        public string Gear { get; set; }
        public double SpeedKmh { get; set; }
        public double CarSettings_MaxRPM { get; set; }
        public int CurrentLap { get; set; }
        public TimeSpan CurrentLapTime { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan SessionTimeLeft { get; set; }
        public int? SectorsCount { get; set; }
        public int IsInPitLane { get; set; }
        public int PitLimiterOn { get; set; }
        public int ABSActive { get; set; }
        public int TCActive { get; set; }
        public bool IsLapValid { get; set; }
        public bool LapInvalidated { get; set; }
        public bool IsGameReplay { get; set; }
        public List<Opponent> Opponents { get; set; }
        public List<Opponent> OpponentsAheadOnTrack { get; set; }
        public List<Opponent> OpponentsBehindOnTrack { get; set; }
    }

    public class Opponent {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CarName { get; set; }
        public string CarNumber { get; set; }
        public string CarClass { get; set; }
        public string CarClassID { get; set; }
        public string LicenceString { get; set; }
        public double? IRacing_IRating { get; set; }
        public bool IsPlayer { get; set; }
        public bool IsConnected { get; set; }
        public bool IsCarInPit { get; set; }
        public bool IsCarInPitLane { get; set; }
        public bool IsOutLap { get; set; }
        public bool LapValid { get; set; }
        public int PositionInClass { get; set; }
        public int? StartPositionClass { get; set; }
        public int? CurrentLap { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public TimeSpan? LastLapTime { get; set; }
        public double? RelativeGapToPlayer { get; set; }
        public double? GapToClassLeaderCombined { get; set; }
        public SectorSplits BestSectorSplits { get; set; }
        public SectorSplits CurrentLapSectorTimes { get; set; }
        public SectorSplits LastLapSectorTimes { get; set; }
    }

    /// <summary>One lap's sector times; sector numbers run from 1.</summary>
    public class SectorSplits {
        public List<TimeSpan?> Splits { get; set; } = new List<TimeSpan?>();
        public int SectorsCount { get { return Splits.Count; } }
        public TimeSpan? GetSectorSplit(int sector) { return sector >= 1 && sector <= Splits.Count ? Splits[sector - 1] : null; }
    }
}
