/*
 * Turns each live telemetry frame into display state. Accept detects lap wraps and timing resets,
 * and it records a trace of elapsed lap time against track fraction. It hands finished laps to
 * AddHistory, then writes delta, estimated lap, fuel, panel-change, approaching-car and
 * sector-phase fields back into the same frame and stores it as State. Timing, fuel and reference
 * state persist in fields between calls, so frames are expected in time order, and Reset clears
 * that state whenever the session key changes. References come from the session's fastest valid
 * lap, the sim's reported best, or a historical lap from Historical or LoadHistorical. Faster laps
 * are written back to Historical and announced through SaveHistory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

namespace DalvaTra {
  public class Engine {
    /// <summary>
    /// Last frame handed out; non-live frames replace it unchanged, live ones after enrichment.
    /// </summary>
    public JObject State = new JObject(new JProperty("connection", "idle"));
    /// <summary>
    /// Finished laps, newest first, capped at 250 entries.
    /// </summary>
    public readonly List<JObject> History = new List<JObject>();
    /// <summary>
    /// Fuel used per clean full lap, oldest first, capped at 20 entries.
    /// </summary>
    public readonly List<double> Consumption = new List<double>();
    /// <summary>
    /// Recent panel value changes keyed by panel name; each is dropped one second after its
    /// timestamp.
    /// </summary>
    private readonly Dictionary<string, JObject> renderChanges = new Dictionary<string, JObject>();
    /// <summary>
    /// Last numeric value seen per panel, compared against each new frame to detect changes.
    /// </summary>
    private readonly Dictionary<string, double> renderPanels = new Dictionary<string, double>();
    /// <summary>
    /// Per driver id, the time and gap of the last stored sample; it is refreshed at most every
    /// half second, so closing is judged over at least that window.
    /// </summary>
    private readonly Dictionary<string, Tuple<double, double>> classGaps =
      new Dictionary<string, Tuple<double, double>>();
    private readonly SessionStandings sessionStandings = new SessionStandings();
    private readonly RacePositionGain positionGain = new RacePositionGain();
    private readonly RaceClassification classification = new RaceClassification();
    private readonly IRatingEstimate iRating = new IRatingEstimate();
    /// <summary>
    /// Called after Historical gains a faster lap or a lap with a version 2 trace.
    /// </summary>
    public Action SaveHistory;
    /// <summary>
    /// Polled with the frame at most every 5 seconds until it returns non-null.
    /// </summary>
    public Func<JObject,JObject> LoadHistorical;
    public JObject Historical = new JObject();
    /// <summary>
    /// Gives 2001 bins per lap, one per 0.05% of lap fraction, with bin 0 at the line and bin 2000
    /// at the finish.
    /// </summary>
    private const int traceResolution = 2000;
    private double nextHistoricalLoad;
    private bool historicalLoaded, raceFinished;
    /// <summary>
    /// Fastest valid lap finished in this session, with trace and sectors; null until one
    /// completes.
    /// </summary>
    public JObject SessionReference;
    private string currentSessionKey = "";
    private string currentReferenceKey = "";
    /// <summary>
    /// Laps known invalid; used to reject the sim's best-lap value and to report last-lap validity
    /// when history has no entry.
    /// </summary>
    private readonly HashSet<int> pendingInvalidLaps = new HashSet<int>();
    /// <summary>
    /// reference is the historical lap used before any session lap exists; pending is a finished
    /// lap still waiting for a plausible lastTime from the sim.
    /// </summary>
    private JObject reference, pending;
    /// <summary>
    /// Last sample fed to the trace as lap fraction and elapsed lap time; -1 means the next sample
    /// only seeds the anchor.
    /// </summary>
    private double lastObservedPct = -1, lastSeen = -1;
    /// <summary>
    /// Elapsed time per bin for the lap in progress; -1 marks bins not reached.
    /// </summary>
    private double[] trace = Trace();
    private double lastPct = -1, lastFuel = -1;
    private double lapStartFuel, lapMaxPct;
    /// <summary>
    /// lastBest is the lowest accepted sim best; the other three hold previous-frame values used to
    /// time the wrap.
    /// </summary>
    private double? lastBest, previousLastTime, lastSessionTime, lastElapsed;
    private int lapNumber = -1, lastIncidentCount = -1;
    /// <summary>
    /// Both start true so the first partial lap counts as invalid and is kept out of fuel averages.
    /// </summary>
    private bool invalidSeen = true, fuelUnreliable = true;
    /// <summary>
    /// measuring suppresses the trace-based delta; completedLock stops tracing after a wrap until
    /// the lap clock restarts.
    /// </summary>
    private bool completedLock, measuring, nearCompleted, trackLeft, lapDisturbed, pitStop;
    /// <summary>
    /// Set far in the past so the 3 and 1.5 second display windows start closed.
    /// </summary>
    private double lastStartAt = -10000, lastIncidentAt = -10000, pitExitAt = -10000;
    private string timingPhase = "normal";
    private static JObject Reference(JProperty p) { return p.Value as JObject; }
    /// <summary>
    /// A reference needs a positive time under one day, and a valid flag that is absent or true.
    /// </summary>
    private static bool Usable(JObject r) {
      return r != null && Values.N(r["time"]) > 0 && Values.Num(r["time"], 0) < 86400 &&
        (r["valid"] == null || Values.B(r["valid"]));
    }
    /// <summary>
    /// FindReference sorts references with a version 2 trace ahead of older ones.
    /// </summary>
    private static bool SectorReference(JObject r) {
      return Values.Num(r["traceVersion"], 0) >= 2;
    }
    private static double Time(JObject r) { return Values.Num(r["time"], 0); }
    private static bool Valid(JObject r) { return Values.B(r["valid"]); }
    private static double ChangeAt(JObject r) { return Values.Num(r["at"], 0); }
    public static readonly string[] PanelKeys = new string[] {
      "BLANK", "TC", "TC2", "TCSLIP", "ABS", "BB", "BB-MIG", "BMIG",
      "MAP", "MAP-REGEN", "MIX", "SHAPE", "EPWR", "EBRK", "TURBO",
      "BOOST", "MGUK", "ERS", "SoC", "ARB", "FARB", "RARB", "WJ",
      "DIFF", "DIFF ENTRY", "DIFF MID", "DIFF EXIT", "OIL P", "OIL T"
    };

    /// <summary>
    /// Clears every per-session accumulator and picks the best historical reference for the new
    /// key; Historical itself is kept.
    /// </summary>
    public void Reset(string key, string reference) {
      sessionStandings.Clear();
      classification.Clear();
      positionGain.Clear();
      iRating.Clear();
      lastBest = null;
      previousLastTime = lastSessionTime = lastElapsed = null;
      lastObservedPct = lastSeen = -1;
      completedLock = false;
      nextHistoricalLoad = -10000;
      historicalLoaded = false;
      raceFinished = false;
      measuring = false;
      currentSessionKey = key;
      currentReferenceKey = TimingReferenceKey(reference);
      History.Clear();
      Consumption.Clear();
      renderChanges.Clear();
      renderPanels.Clear();
      classGaps.Clear();
      SessionReference = null;
      pending = null;
      pendingInvalidLaps.Clear();
      this.reference = FindReference(currentReferenceKey);
      lapNumber = -1;
      lastIncidentCount = -1;
      lastPct = -1;
      lastFuel = -1;
      nearCompleted = false;
      invalidSeen = true;
      fuelUnreliable = true;
      lapDisturbed = false;
      lastStartAt = lastIncidentAt = pitExitAt = -10000;
      pitStop = false;
      trace = Trace();
    }

    /// <summary>
    /// Drops a trailing session type so every session kind shares references: "a|b|Race" gives
    /// "a|b", while "a|b|Other" or a key without '|' comes back unchanged and null becomes empty.
    /// </summary>
    public static string TimingReferenceKey(string key) {
      var i = (key ?? "").LastIndexOf('|');
      return i >= 0 && new[] { "Race", "Practice", "Qualy", "Solo Qualy", "Test", "TT" }
        .Contains(key.Substring(i + 1)) ? key.Substring(0, i) : key ?? "";
    }
    /// <summary>
    /// Among matching usable entries, any with a version 2 trace win; within a group, the lowest
    /// time wins.
    /// </summary>
    private JObject FindReference(string key) {
      return Historical.Properties().Where(p => TimingReferenceKey(p.Name) == key)
        .Select(Reference).Where(Usable).OrderByDescending(SectorReference)
        .ThenBy(Time).FirstOrDefault();
    }
    private static double[] Trace() { return Enumerable.Repeat(-1d, traceResolution + 1).ToArray(); }
    /// <summary>
    /// Interpolates the reference's elapsed time at a lap fraction. With 2001 entries, pct 0.50025
    /// gives position 1000.5, halfway between entries 1000 and 1001. The result is null when either
    /// entry is unset (negative) or the times decrease.
    /// </summary>
    public static double? TraceAt(JObject reference, double pct) {
      if (reference == null || Values.Num(reference["traceVersion"], 0) < 2 || pct < 0 || pct > 1
          || double.IsNaN(pct) || double.IsInfinity(pct)) {
        return null;
      }
      var trace = reference["trace"] as JArray;
      if (trace == null || trace.Count < 2) return null;
      var position = pct * (trace.Count - 1);
      var lowerIndex = (int)Math.Floor(position);
      var upperIndex = Math.Min(trace.Count - 1, lowerIndex + 1);
      var lower = Values.N(trace[lowerIndex]);
      var upper = Values.N(trace[upperIndex]);
      return lower >= 0 && upper >= lower
        ? lower + (upper - lower) * (position - lowerIndex) : (double?)null;
    }

    /// <summary>
    /// Adds one sample to the current lap's trace, filling every bin crossed since the previous
    /// sample.
    /// </summary>
    private void Observe(double pct, double elapsed) {
      if (pct < 0 || pct > 1 || elapsed < 0) return;
      // While locked after a wrap, samples are ignored until elapsed drops below the previous
      // frame's value, which shows the lap clock has restarted.
      if (completedLock) {
        if (lastElapsed.HasValue && elapsed < lastElapsed.Value) {
          completedLock = measuring = false;
        } else {
          return;
        }
      }
      // Only short forward steps with non-decreasing time are interpolated; bigger jumps,
      // reversals or clock drops just move the anchor.
      if (lastObservedPct >= 0 && pct > lastObservedPct && pct - lastObservedPct < 0.2 && elapsed >= lastSeen) {
        // Example: anchor 0.1000 (bin 200) and pct 0.1012 fill bins 201 and 202. Bin 201 gets
        // lastSeen plus (0.1005 - 0.1)/0.0012 of the time step.
        var start = (int)Math.Floor(lastObservedPct * traceResolution) + 1;
        for (var bin = start; bin <= Math.Min(traceResolution,
            (int)Math.Floor(pct * traceResolution)); bin++) {
          trace[bin] = lastSeen + (elapsed - lastSeen) * (bin /
            (double)traceResolution - lastObservedPct) / (pct - lastObservedPct);
        }
      }
      lastObservedPct = pct;
      lastSeen = elapsed;
    }

    /// <summary>
    /// Compares at millisecond precision with halves rounded away from zero; null or non-positive
    /// inputs and solo sessions give false.
    /// </summary>
    public static bool AtClassRecord(double? value, double? classBest, bool solo) {
      return !solo && value > 0 && classBest > 0 &&
        Math.Round(value.Value * 1000, MidpointRounding.AwayFromZero)
          <= Math.Round(classBest.Value * 1000, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Equal when both are positive and round to the same millisecond, so 90.0004 matches 90.0.
    /// </summary>
    public static bool SameLapTime(double? a, double? b) {
      return a > 0 && b > 0 &&
        Math.Round(a.Value * 1000, MidpointRounding.AwayFromZero) ==
        Math.Round(b.Value * 1000, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Record pace is purple, faster than the reference is green, slower is yellow; no value or no
    /// reference gives normal.
    /// </summary>
    public static string Phase(double? value, double? reference, double? classBest, bool solo) {
      if (!value.HasValue || value <= 0) return "normal";
      if (AtClassRecord(value, classBest, solo)) return "purple";
      if (reference > 0 && value < reference) return "green";
      return reference > 0 && value > reference ? "yellow" : "normal";
    }
    /// <summary>
    /// Finalises the pending lap from the sim's lastTime in f. If that value is out of range,
    /// belongs to another lap or is still the stale previous value, the lap stays pending for the
    /// next frame, and f shows the expected time flagged lastTimePending. Otherwise the lap is
    /// added to history and may become the session or historical reference.
    /// </summary>
    private void AddHistory(JObject f, bool solo, double now) {
      if (pending == null) return;
      var elapsed = Values.Num(f["lastTime"], 0);
      var lap = (int)Values.Num(pending["lap"], 0);
      var previousMeasured = Values.N(f["lastCompletedLap"]);
      var expected = Values.N(pending["expectedTime"]);
      var previousRaw = Values.N(pending["previousTime"]);
      var session = Values.N(f["sessionTime"]);
      var current = Values.N(f["currentTime"]);
      // Derives the time at the wrap if Accept could not: 89.95 on the old clock, plus 0.10 of
      // session time, minus 0.05 already run, gives 90.00.
      if (!expected.HasValue && session.HasValue && lastSessionTime.HasValue &&
          lastElapsed > 0 && current >= 0 && current < lastElapsed &&
          session >= lastSessionTime.Value && session - lastSessionTime.Value < 2) {
        expected = lastElapsed + session - lastSessionTime.Value - current;
        pending["expectedTime"] = Values.T(expected);
      }
      var impossible = (previousMeasured.HasValue && previousMeasured != lap) ||
        elapsed <= 0 || elapsed >= 86400;
      // A lastTime equal to the previous frame's value means the sim has not posted this lap yet.
      // With an expected time, the lap is held back only when it differs from that expected time
      // by more than 2 ms, so two identical consecutive laps still pass.
      if (!impossible && expected > 0 && previousRaw > 0 &&
          SameLapTime(elapsed, previousRaw) && Math.Abs(elapsed - expected.Value) > .002) {
        impossible = true;
      }
      if (!impossible && !expected.HasValue && session.HasValue && previousRaw > 0 &&
          SameLapTime(elapsed, previousRaw)) {
        impossible = true;
      }
      var replacedInvalidPrevious = false;
      // For invalid laps the sim may post nothing new, so the derived time is used and the entry
      // is marked measured so a later real value can replace it.
      if (!Valid(pending) && expected > 0 &&
          (!previousMeasured.HasValue || previousMeasured == lap) &&
          (elapsed <= 0 || SameLapTime(elapsed, previousRaw))) {
        elapsed = expected.Value;
        impossible = false;
        replacedInvalidPrevious = true;
      }
      // pending is kept on this path, so the check repeats on the next frame.
      if (impossible) {
        if (expected > 0) {
          f["lastTime"] = elapsed = expected.Value;
          f["lastTimePending"] = true;
        }
        return;
      }
      if (!Valid(pending)) pendingInvalidLaps.Add(lap);
      f["lastTime"] = elapsed;
      // The session best is preferred over history, and the sim's best wins when it is lower.
      var referenceItem = SessionReference ?? reference;
      var referenceTime = referenceItem == null ? (double?)null : Values.N(referenceItem["time"]);
      if (lastBest > 0 && (!referenceTime.HasValue || lastBest < referenceTime)) {
        referenceTime = lastBest;
      }
      // Drives the coloured last-lap flash that Accept shows for 3 seconds after lastStartAt.
      timingPhase = Valid(pending) ? Phase(elapsed, referenceTime, Values.N(f["classBest"]), solo) :
        "invalid";
      lastStartAt = now;
      var item = new JObject(new JProperty("lap", lap), new JProperty("time", elapsed),
        new JProperty("valid", Valid(pending)));
      if (replacedInvalidPrevious) {
        item["measured"] = true;
        item["previousTime"] = Values.T(previousRaw);
      }
      History.Insert(0, item);
      if (History.Count > 250) History.RemoveAt(250);
      // Only valid laps can become references.
      if (Valid(pending)) {
        var trace = (JArray)pending["trace"];
        var endPct = Values.Num(pending["traceEndPct"], -1);
        var endElapsed = Values.Num(pending["traceEndTime"], -1);
        // Extends the trace from the last observed point to the finish in a straight line. With
        // endPct 0.999, endElapsed 89.9 and elapsed 90, bin 1999 becomes 89.95.
        if (endPct >= 0 && endPct < 1 && endElapsed >= 0 && endElapsed <= elapsed) {
          for (var bin = (int)Math.Floor(endPct * (trace.Count - 1)) + 1;
              bin < trace.Count; bin++) {
            trace[bin] = endElapsed + (elapsed - endElapsed) *
              (bin / (double)(trace.Count - 1) - endPct) / (1 - endPct);
          }
        }
        // The finish bin always equals the lap time, even when no interpolation ran.
        trace[trace.Count - 1] = elapsed;
        var completed = new JObject(new JProperty("time", elapsed), new JProperty("valid", true),
          new JProperty("traceVersion", 2), new JProperty("trace", trace.DeepClone()),
          new JProperty("sectors", f["lastSectors"] == null ? new JArray() :
            f["lastSectors"].DeepClone()));
        if (SessionReference == null || elapsed < Values.Num(SessionReference["time"], 0)) {
          SessionReference = completed;
        }
        // The historical entry is replaced when this lap is faster or the stored one lacks a
        // version 2 trace.
        if (reference == null || elapsed < Values.Num(reference["time"], 0) ||
            Values.Num(reference["traceVersion"], 0) < 2) {
          Historical[currentReferenceKey] = completed.DeepClone();
          reference = completed;
          if (SaveHistory != null) SaveHistory();
        }
      }
      // Cleared only once the lap has been accepted.
      pending = null;
    }
    /// <summary>
    /// Processes one frame. The order matters: session reset, history load, lap-state flags, wrap
    /// detection, lap finalisation, tracing, then derived display fields. Each step reads values
    /// left by the previous frame.
    /// </summary>
    public void Accept(JObject f, JObject settings, double now) {
      if (Values.S(f["connection"]) != "live") {
        State = f;
        return;
      }
      var sessionKey = Values.S(f["sessionKey"]);
      var referenceKey = Values.S(f["referenceKey"]);
      if (sessionKey != currentSessionKey) Reset(sessionKey, referenceKey);
      // A loaded lap replaces the reference only if it is valid and has a version 2 trace, and
      // only when it is no slower than the reference or the reference has an older trace format.
      if (LoadHistorical != null && !historicalLoaded && now >= nextHistoricalLoad) {
        nextHistoricalLoad = now + 5;
        var loaded = LoadHistorical == null ? null : LoadHistorical(f);
        historicalLoaded = loaded != null;
        if (loaded != null && Values.B(loaded["valid"]) &&
            Values.N(loaded["time"]) > 0 && Values.Num(loaded["traceVersion"], 0) >= 2 &&
            (reference == null || Values.Num(reference["traceVersion"], 0) < 2 ||
             Values.Num(loaded["time"], 0) <= Values.Num(reference["time"], 0))) {
          reference = loaded;
        }
      }
      sessionStandings.Apply(f);
      classification.Apply(f);
      positionGain.Apply(f);
      iRating.Apply(f, now);
      var lap = (int)Values.Num(f["lap"], -1);
      var incidents = (int)Values.Num(f["incidents"], -1);
      var pct = Values.Num(f["pct"], -1);
      var fuel = Values.Num(f["fuel"], -1);
      var elapsed = Values.Num(f["currentTime"], -1);
      var inPit = Values.B(f["inPit"]);
      var solo = Values.S(f["session"]) == "Test" || Values.S(f["session"]) == "TT";
      var timingUnavailable = Values.B(f["timingUnavailable"]);
      // raceFinished stays set until Reset. Wraps are blocked from the frame after the finish is
      // first reported, so that frame itself can still finish the lap.
      var wasRaceFinished = raceFinished;
      raceFinished |= Values.B(f["raceFinished"]);
      var displayTimingUnavailable = timingUnavailable || raceFinished;
      var completedResetAllowed = !timingUnavailable && !wasRaceFinished;
      // Timing loss poisons the current lap and re-seeds tracing from scratch.
      if (timingUnavailable) {
        invalidSeen = fuelUnreliable = true;
        nearCompleted = completedLock = false;
        measuring = true;
        lastSeen = lastObservedPct = -1;
      }
      // Marks the frame where the car leaves the pit, shown for 1.5 seconds.
      if (pitStop && !inPit) pitExitAt = now;
      pitStop = inPit;
      if (lastIncidentCount >= 0 && incidents > lastIncidentCount) {
        lastIncidentAt = now; invalidSeen = true; lapDisturbed = true;
      }
      lastIncidentCount = incidents;
      // Fuel rising by more than 0.15 counts as a refuel, so this lap's consumption is not
      // recorded.
      if (fuel >= 0 && lastFuel >= 0 && fuel > lastFuel + .15) {
        fuelUnreliable = true;
      }
      if (Values.B(f["tow"]) || Values.B(f["replay"])) {
        fuelUnreliable = invalidSeen = measuring = true;
      }
      if (inPit) trackLeft = true;
      // A line crossing: previous fraction above 0.85, current below 0.15, lap counter unchanged
      // or one higher, and no tow or replay. For example, 0.98 followed by 0.01.
      var resetToMeasuredStart = completedResetAllowed && lapNumber >= 0 && lap >= lapNumber &&
        lap <= lapNumber + 1 && lastPct > .85 && pct >= 0 && pct < .15 &&
        !Values.B(f["tow"]) && !Values.B(f["replay"]);
      // Keeps lapNumber in step when the counter ticks over after the fraction has already
      // wrapped.
      if (!resetToMeasuredStart && lap == lapNumber + 1 && lastPct >= 0 &&
          lastPct < .15 && pct >= 0 && pct < .15) {
        lapNumber = lap;
      }
      if (!resetToMeasuredStart) {
        if (inPit || Values.B(f["offTrack"]) || (f["lapValid"] != null &&
            !Values.B(f["lapValid"]))) invalidSeen = true;
      }
      // A lap counter jump of more than one or a fraction jump over 0.2 that is not a wrap means a
      // teleport, so the lap cannot be trusted.
      var timingReset = lapNumber >= 0 && (lap < lapNumber - 1 || lap > lapNumber + 1 ||
        lastPct >= 0 && pct >= 0 && Math.Abs(pct - lastPct) > .2 &&
          !resetToMeasuredStart);
      if (timingReset) {
        invalidSeen = fuelUnreliable = measuring = true; nearCompleted = false;
      }
      // Starts a new traced lap on the first frame, at a wrap, or after a reset.
      if (lapNumber < 0 || resetToMeasuredStart || timingReset) {
        if (resetToMeasuredStart && elapsed >= 0) {
          // A lap clock below 1 second or one that went backwards means the sim has restarted its
          // timer.
          if (elapsed < 1 || lastElapsed > 0 && elapsed < lastElapsed)
            measuring = false;
        }
        // Only a lap that began at the line and reached past 97% of the track is finalised or
        // counted for fuel.
        if (resetToMeasuredStart && nearCompleted && lapMaxPct > .97) {
          if (!fuelUnreliable && fuel >= 0 && lapStartFuel > fuel) {
            Consumption.Add(lapStartFuel - fuel);
            if (Consumption.Count > 20) Consumption.RemoveAt(0);
          }
          var session = Values.N(f["sessionTime"]);
          double? expected = null;
          if (session.HasValue && lastSessionTime.HasValue && lastElapsed > 0 &&
              elapsed >= 0 && elapsed < lastElapsed &&
              session >= lastSessionTime.Value && session - lastSessionTime.Value < 2) {
            expected = lastElapsed + session - lastSessionTime.Value - elapsed;
          }
          // Falls back to splitting the session time step by fraction: lastPct 0.99, pct 0.01 and
          // a 0.1 step add 0.05 to lastElapsed.
          if (!expected.HasValue && invalidSeen && lastElapsed > 0 &&
              lastSessionTime.HasValue && session >= lastSessionTime.Value &&
              session - lastSessionTime.Value < 2 && lastPct <= 1 &&
              1 - lastPct + pct > 0) {
            expected = lastElapsed + (session - lastSessionTime.Value) *
              (1 - lastPct) / (1 - lastPct + pct);
          }
          // The JArray holds the finished lap's trace values, so resetting the field below leaves
          // them intact.
          pending = new JObject(new JProperty("lap", lapNumber),
            new JProperty("valid", !invalidSeen),
            new JProperty("trace", new JArray(trace)),
            new JProperty("traceEndPct", lastObservedPct),
            new JProperty("traceEndTime", lastSeen),
            new JProperty("previousTime", previousLastTime),
            new JProperty("expectedTime", expected));
          if (invalidSeen) pendingInvalidLaps.Add(lapNumber);
        }
        trace = Trace();
        trace[0] = 0;
        // Locks tracing when the wrap is seen but the lap clock has not restarted yet.
        completedLock = resetToMeasuredStart && lastElapsed > 0 &&
          elapsed >= lastElapsed;
        lastObservedPct = 0;
        lastSeen = 0;
        // A lap counts as started cleanly after a wrap, or when first seen within the opening 2%
        // of the track.
        nearCompleted = resetToMeasuredStart || (pct >= 0 && pct < .02);
        lapStartFuel = fuel;
        lapMaxPct = pct;
        fuelUnreliable = !nearCompleted;
        // A clean start is valid unless it begins in the pit; any other start is invalid.
        invalidSeen = nearCompleted ? inPit : true;
        trackLeft = inPit;
        lapDisturbed = false;
        // After a wrap, the lap number advances by at least one even if the counter lags.
        lapNumber = resetToMeasuredStart ? Math.Max(lapNumber + 1, lap) : lap;
        lastPct = nearCompleted ? 0d : pct;
      }
      if (Values.B(f["offTrack"]) || Values.B(f["tow"]) || Values.B(f["replay"])) {
        lapDisturbed = true;
      }
      f["lastTimePending"] = false;
      // The raw sim value is captured before AddHistory can overwrite lastTime; it becomes
      // previousLastTime for stale checks.
      var measuredTime = Values.N(f["lastTime"]);
      AddHistory(f, solo, now);
      if (completedResetAllowed) {
        Observe(pct, elapsed);
        if (pct >= 0 && pct <= 1) lapMaxPct = Math.Max(lapMaxPct, pct);
      }
      lastPct = pct;
      lastFuel = fuel;
      previousLastTime = measuredTime;
      lastSessionTime = Values.N(f["sessionTime"]);
      lastElapsed = elapsed >= 0 ? elapsed : (double?)null;
      // Keeps the next frame from treating this one as a start-line crossing.
      if (timingUnavailable) {
        nearCompleted = false;
        lastPct = -1;
      }
      var simBest = Values.N(f["simBestTime"]);
      var simBestLap = (int)Values.Num(f["simBestLap"], -1);
      // The sim best is ignored when it belongs to a lap known invalid or to the lap still
      // pending.
      if ((simBest <= 0 || pendingInvalidLaps.Contains(simBestLap) ||
          (pending != null && Values.Num(pending["lap"], 0) == simBestLap))) simBest = null;
      if (simBest > 0 && (!lastBest.HasValue || simBest < lastBest)) lastBest = simBest;
      var bestTime = SessionReference == null ? (double?)null : Values.N(SessionReference["time"]);
      if (lastBest > 0 && (!bestTime.HasValue || lastBest < bestTime)) bestTime = lastBest;
      // True when neither a session lap nor a sim best exists yet, so the reference is historical.
      var historicalBest = !bestTime.HasValue;
      var bestItem = SessionReference ?? reference;
      // When the best time comes from the sim, a stub holding only that time is used; it has no
      // trace, so TraceAt returns null for it.
      if (bestTime.HasValue && (bestItem == null ||
          !SameLapTime(Values.N(bestItem["time"]), bestTime))) {
        bestItem = new JObject(new JProperty("time", bestTime));
      }
      double? estimatedDelta = null;
      string estimatedSource = null;
      // When the reference matches the sim's own best, the sim's session delta is used and trace
      // measuring ends.
      if (bestItem != null && SameLapTime(Values.N(bestItem["time"]), simBest)) {
        estimatedDelta = Values.N(f["simSessionDelta"]);
        if (estimatedDelta.HasValue) {
          estimatedSource = "iracing-session";
          measuring = false;
        }
      }
      if (!estimatedDelta.HasValue && !measuring) {
        var expectedTime = TraceAt(bestItem, pct);
        if (expectedTime.HasValue && elapsed >= 0) {
          estimatedDelta = elapsed - expectedTime.Value;
          estimatedSource = "clean-trace";
        }
      }
      // A historical delta is hidden on an out lap; all deltas are hidden in the pit, during the
      // lock, tow or replay.
      if (historicalBest && (trackLeft || !nearCompleted)) estimatedDelta = null;
      if (inPit || completedLock || Values.B(f["tow"]) || Values.B(f["replay"])) estimatedDelta = null;
      if (!estimatedDelta.HasValue) estimatedSource = null;
      double? estimated = estimatedDelta.HasValue
        ? Values.N(bestItem["time"]) + estimatedDelta
        : null;
      // With only history available, the estimate falls back to the historical lap time.
      if (!estimated.HasValue && historicalBest && bestItem != null &&
          !inPit && !Values.B(f["tow"]) && !Values.B(f["replay"])) {
        estimated = Values.N(bestItem["time"]);
      }
      f["referenceTime"] = bestItem == null ? null : bestItem["time"].DeepClone();
      f["referenceSource"] = bestItem == null ? null : Values.T(historicalBest ? "history" : "session");
      f["deltaSource"] = Values.T(estimatedSource);
      f["delta"] = Values.T(estimatedDelta);
      f["estimated"] = Values.T(estimated);
      f["bestTime"] = Values.T(bestTime);
      f["history"] = new JArray(History);
      f["ttLaps"] = History.TakeWhile(Valid).Count();
      // Each flag stays on for a short window after its event time.
      f["timing"] = now - lastStartAt < 3 ? timingPhase : "normal";
      f["incidentNew"] = now - lastIncidentAt < 3;
      f["pitExit"] = now - pitExitAt < 1.5;
      f["deltaPhase"] = estimatedDelta == 0 ? "zero" :
        Phase(estimated, bestItem == null ? (double?)null : Values.N(bestItem["time"]),
          Values.N(f["classBest"]), solo);
      f["personalRecord"] = AtClassRecord(bestTime, Values.N(f["classBest"]), solo);
      var lastCompleted = (int)Values.Num(f["lastCompletedLap"], -1);
      // History entry for the lap the sim reports as last completed.
      var completedHistory = History.FirstOrDefault(h => Values.Num(h["lap"], 0) == lastCompleted);
      // A measured entry takes the sim's real lap time once it differs from the stale value
      // recorded at the wrap.
      if (completedHistory != null && Values.B(completedHistory["measured"])) {
        if (measuredTime > 0 && !SameLapTime(measuredTime,
            Values.N(completedHistory["previousTime"]))) {
          completedHistory["time"] = measuredTime.Value;
          completedHistory.Remove("measured");
          completedHistory.Remove("previousTime");
        }
      }
      if (completedHistory != null && !(Values.N(f["lastTime"]) > 0)) f["lastTime"] = completedHistory["time"].DeepClone();
      f["lastLapValid"] = completedHistory != null ? Values.T(Valid(completedHistory)) :
        pendingInvalidLaps.Contains(lastCompleted) ? Values.T(false) : null;
      // A lap with no history entry is comparable only when it is the sim's best lap at the same
      // time.
      var completedComparable = !pendingInvalidLaps.Contains(lastCompleted) &&
        (completedHistory != null ? Valid(completedHistory) :
         simBestLap == lastCompleted && SameLapTime(Values.N(f["lastTime"]), simBest));
      f["lastLapRecord"] = completedComparable && SameLapTime(Values.N(f["lastTime"]), bestTime) &&
        AtClassRecord(Values.N(f["lastTime"]), Values.N(f["classBest"]), solo);
      f["outLap"] = trackLeft || !nearCompleted;
      // While timing is paused or after the finish, delta fields are blanked; the previous
      // estimate is kept only for the same session.
      if (displayTimingUnavailable) {
        var cachedSameSession = Values.S(State["sessionKey"]) == sessionKey;
        foreach (var key in new[] { "delta", "deltaPhase", "deltaSource" })
          f[key] = null;
        f["outLap"] = false;
        f["estimated"] = cachedSameSession && State["estimated"] != null
          ? State["estimated"].DeepClone() : null;
      }
      f["timingPaused"] = displayTimingUnavailable;
      // The lap window is clamped to 1..20 with a default of 3; for example, 5 recorded laps and a
      // window of 3 average the last three.
      var fuelAverage = Math.Max(1, Math.Min(20, (int)Values.Num(settings["fuelAverageLaps"], 3)));
      var average = Consumption.Count > 0 ? (double?)Consumption.Skip(
        Math.Max(0, Consumption.Count - fuelAverage)).Average() : null;
      f["average"] = Values.T(average);
      f["fuelLaps"] = average > 0 && fuel >= 0 ? fuel / average.Value : (double?)null;
      // Lows are judged by litres left or by laps left, depending on settings; an unknown
      // fuel-laps value never counts as low.
      f["low"] = !displayTimingUnavailable && !Values.B(f["replay"]) && (Values.S(settings["lowFuelBasis"]) == "Remaining fuel"
        ? fuel >= 0 && fuel <= Values.Num(settings["lowFuelLitres"], 2)
        : Values.N(f["fuelLaps"]) <= Values.Num(settings["lowFuelLaps"], 2));
      var panels = f["panels"] as JObject ?? new JObject();
      foreach (var property in panels.Properties()) {
        var value = Values.N(property.Value);
        if (value == null) continue;
        double previous;
        // Changes are recorded only after a previous value exists, so the first sighting is
        // silent; OIL P, OIL T and SoC are excluded.
        if (renderPanels.TryGetValue(property.Name, out previous) && previous != value.Value &&
            new[] { "OIL P", "OIL T", "SoC" }.Contains(property.Name) == false) {
          renderChanges[property.Name] = new JObject(new JProperty("key", property.Name),
            new JProperty("value", value), new JProperty("at", now));
        }
        renderPanels[property.Name] = value.Value;
      }
      // Expires changes one second after they were recorded.
      foreach (var key in renderChanges.Keys.ToArray()) {
        if (now - Values.Num(renderChanges[key]["at"], 0) >= 1) renderChanges.Remove(key);
      }
      f["changes"] = new JArray(renderChanges.Values.OrderBy(ChangeAt));
      JObject approaching = null;
      foreach (JToken rank in (JArray)f["drivers"]) {
        var driver = Values.S(rank["id"]);
        var gap = Values.N(rank["gap"]);
        if (gap == null) continue;
        var closing = false;
        Tuple<double, double> previous;
        if (classGaps.TryGetValue(driver, out previous)) {
          // Example: a stored gap of 1.20 followed by 1.18 is a 0.02 drop, which counts as
          // closing.
          closing = previous.Item2 - gap > .015;
          if (now - previous.Item1 >= .5) classGaps[driver] = Tuple.Create(now, gap.Value);
        } else classGaps[driver] = Tuple.Create(now, gap.Value);
        // Picks the closest closing car with a lower rank number than the player, not in the pit,
        // within 2 seconds, and only when class ranks are known.
        if (Values.B(f["classRanksKnown"]) && closing && gap > 0 && gap <= 2 &&
            !Values.B(rank["pit"]) && Values.Num(rank["rank"], 0) <
              Values.Num(f["playerRank"], 0) && (approaching == null ||
              gap < Values.N(approaching["gap"])))
          approaching = (JObject)rank;
      }
      f["approaching"] = approaching == null ? null : approaching.DeepClone();
      var current = f["currentSectors"] as JArray ?? new JArray();
      var referenceSectors = bestItem == null ? null : bestItem["sectors"] as JArray;
      var classSectors = f["classSectors"] as JArray;
      // On a lap the historical reference cannot judge, sectors are compared with the class best
      // only.
      var measuredInvalid = historicalBest && !lapDisturbed && !inPit &&
        (trackLeft || !nearCompleted || invalidSeen);
      var phases = new JArray();
      // The frame's own count wins; otherwise the longest sector list is used, clamped to 0..256.
      var sectorCount = f["sectorCount"] != null
        ? (int)Values.Num(f["sectorCount"], 0)
        : Math.Max(current.Count, Math.Max(
          ((f["lastSectors"] as JArray) ?? new JArray()).Count,
          (classSectors ?? new JArray()).Count));
      sectorCount = Math.Max(0, Math.Min(256, sectorCount));
      f["sectorCount"] = sectorCount;
      for (var sector = 0; sector < sectorCount; sector++) {
        var currentTime = sector < current.Count ? Values.N(current[sector]) : (double?)null;
        var bestSector = classSectors == null || sector >= classSectors.Count
          ? (double?)null : Values.N(classSectors[sector]);
        var phase = "none";
        if (currentTime > 0) {
          // Beating or matching the class best shows purple, anything else green; solo sessions
          // never show purple.
          if (measuredInvalid) {
            phase = !solo && bestSector > 0 &&
              currentTime <= bestSector ? "purple" : "green";
          } else if (!invalidSeen) {
            phase = Phase(currentTime,
              referenceSectors == null || sector >= referenceSectors.Count
                ? (double?)null : Values.N(referenceSectors[sector]),
              bestSector, solo);
          }
        }
        phases.Add(phase);
      }
      f["sectorPhases"] = phases;
      State = f;
    }
  }
}
