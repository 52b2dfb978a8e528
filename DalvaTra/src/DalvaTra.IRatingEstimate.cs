/*
 * Estimates the player's iRating change in an official race from a stream of telemetry frames and
 * writes the result back into each frame. Apply resets state on a new session key or a
 * session-time rewind, merges each frame's entrant list into a dictionary keyed by car index, and
 * recomputes at most once per second of now. It takes the player's position from the finish
 * result, a live order, progress ranking or stored positions, then passes every rating, ordered by
 * car index, to Calculate. A finished estimate stays frozen until Clear. Each return path calls
 * Set, so the ir* frame fields are always written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DalvaTra {
  public sealed class IRatingEstimate {
    sealed class Entrant {
      public int Index;
      public double? IRating;
      public double? RaceProgress;
      public int? Position;
      public bool Started;
    }
    /// <summary>
    /// Persists across frames within one session; entrants are never removed except by Clear.
    /// </summary>
    readonly Dictionary<int, Entrant> entrants = new Dictionary<int, Entrant>();
    string key = "";
    /// <summary>
    /// nextUpdate throttles recalculation; lastSessionTime detects a rewind of the session clock.
    /// </summary>
    double nextUpdate = double.NegativeInfinity;
    double lastSessionTime = double.NegativeInfinity;
    string status = "pending";
    int? gain;
    bool final;
    int? projectedPosition;

    /// <summary>
    /// Any non-finite rating, or one outside 0 to 100000, makes Calculate return null.
    /// </summary>
    static bool InvalidRating(double value) { return double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 100000; }

    // Pairwise probability of the first driver finishing ahead of the other.
    public static double Chance(double rating, double other) {
      double a = Math.Pow(2.0, -rating / 1600.0);
      double b = Math.Pow(2.0, -other / 1600.0);
      double denominator = (1.0 - a) * b + (1.0 - b) * a;
      // Equal ratings give 0.5, and so does the zero-denominator case of both ratings 0; a rating
      // of 0 against any positive rating gives 0.
      return denominator == 0 ? 0.5 : ((1.0 - a) * b) / denominator;
    }

    /// <summary>
    /// Expected wins are summed Chance values against every other entrant; actual wins are field
    /// minus position. Non-starters count in the field but not in starters. Example: two starters
    /// rated 1500, player first: chance 0.5, strength 0, change (1 - 0.5) * 200 / 2 = 50, gain 50.
    /// The new rating is rounded half away from zero and floored at 0, and the gain is the
    /// difference after truncating both to int.
    /// </summary>
    public static int? Calculate(double[] ratings, int player, int position, int starters) {
      if (ratings == null || ratings.Length < 2 || player < 0 || player >= ratings.Length || position < 1 || position > starters || starters < 1 || starters > ratings.Length || ratings.Any(InvalidRating)) return null;
      double chance = 0;
      for (int o = 0; o < ratings.Length; o++) if (o != player) chance += Chance(ratings[player], ratings[o]);
      int field = ratings.Length;
      double strength = ((field - (field - starters) / 2.0) / 2.0 - position) / 100.0;
      double change = ((field - position) - chance - strength) * 200.0 / starters;
      double updated = Math.Max(0, Math.Round(ratings[player] + change, MidpointRounding.AwayFromZero));
      return (int) updated - (int) ratings[player];
    }

    public void Clear() { entrants.Clear(); key = ""; gain = null; final = false; status = "pending"; nextUpdate = lastSessionTime = double.NegativeInfinity; projectedPosition = null; }
    /// <summary>
    /// irProjectedPosition is written as null whenever no gain exists.
    /// </summary>
    void Set(JObject frame) { frame["irGain"] = Values.T(gain); frame["irStatus"] = status; frame["irEstimated"] = gain.HasValue; frame["irFieldSize"] = entrants.Count; frame["irProjectedPosition"] = gain.HasValue ? Values.T(projectedPosition) : JValue.CreateNull(); }
    public void Apply(JObject frame, double now) {
      string session = Values.S(frame["irSessionKey"]);
      double sessionTime = Values.Num(frame["sessionTime"], lastSessionTime);
      // A session-time drop of more than 2 s, e.g. 100 to 97, counts as a new session; smaller
      // jitter is tolerated.
      if (session != key || sessionTime < lastSessionTime - 2) { Clear(); key = session; }
      lastSessionTime = sessionTime;
      // Outside a live official race, the estimate, final flag and throttle are reset so a later
      // race starts fresh.
      if (Values.S(frame["session"]) != "Race" || !Values.B(frame["officialRace"]) || Values.B(frame["replay"])) { gain = null; final = false; nextUpdate = double.NegativeInfinity; status = "not-official-race"; Set(frame); return; }
      if (Values.B(frame["irTeamRace"])) { gain = null; status = "team-rating-unavailable"; Set(frame); return; }
      int player = (int) Values.Num(frame["irPlayerCarIndex"], -1), sessionState = (int) Values.Num(frame["irSessionState"], 0);
      if (key.Length == 0 || player < 0) { gain = null; status = "missing-session"; Set(frame); return; }
      // Once final, entrant data is no longer merged.
      if (final) { Set(frame); return; }
      foreach (JObject entrant in (frame["irEntrants"] as JArray ?? new JArray()).OfType<JObject>()) {
        int carIndex = (int) Values.Num(entrant["index"], -1);
        if (carIndex < 0) continue;
        Entrant item;
        if (!entrants.TryGetValue(carIndex, out item)) { item = new Entrant { Index = carIndex }; entrants.Add(carIndex, item); }
        double? iRating = Values.N(entrant["rating"]), progress = Values.N(entrant["progress"]), position = Values.N(entrant["position"]);
        // Only the first valid rating is kept. Progress overwrites each frame, but progress
        // flagged as coming from a result only replaces a smaller value.
        if (!item.IRating.HasValue && iRating >= 0 && iRating <= 100000) item.IRating = iRating;
        if (progress >= 0 && (!Values.B(entrant["progressFromResult"]) || !item.RaceProgress.HasValue || progress > item.RaceProgress.Value))
          item.RaceProgress = progress;
        // Only whole positions of 1 or more are stored; otherwise the previous position is kept,
        // and the started flag can never be cleared.
        if (position >= 1 && position == Math.Floor(position.Value)) item.Position = (int) position.Value;
        item.Started = item.Started || Values.B(entrant["started"]);
      }
      // Resetting the throttle lets the first calculation run as soon as the session state reaches
      // 4.
      if (sessionState < 4) { gain = null; nextUpdate = double.NegativeInfinity; status = "waiting-for-start"; Set(frame); return; }
      if (now < nextUpdate) { Set(frame); return; }
      // Set before the checks below, so failed attempts are also limited to one per second.
      nextUpdate = now + 1.0;
      Entrant playerEntrant;
      // Every known entrant, started or not, needs a rating before any estimate is made.
      if (!entrants.TryGetValue(player, out playerEntrant) || entrants.Count < 2 || entrants.Values.Any(e => e.IRating == null)) { gain = null; status = "missing-field"; Set(frame); return; }
      if (!playerEntrant.Started) { gain = null; status = "waiting-for-start"; Set(frame); return; }
      int? resultPosition;
      List<Entrant> started = entrants.Values.Where(e => e.Started).ToList();
      // Finishing is signalled by the player flag or a session state of 6 or more; only the stored
      // position is used then.
      bool finished = Values.B(frame["irPlayerFinished"]) || sessionState >= 6;
      if (finished) { if (!playerEntrant.Position.HasValue) { gain = null; status = "missing-position"; Set(frame); return; } resultPosition = playerEntrant.Position; }
      else {
        double? livePosition = Values.N(frame["position"]);
        // Fallbacks: rank starters by progress, descending, ties broken by position then car index
        // (progress 3.5, 3.2, 2.9 puts 3.2 second); or use stored positions when they are distinct
        // and none exceeds the starter count.
        if (Values.B(frame["raceOrderLive"]) && livePosition > 0) resultPosition = (int) Values.Num(frame["position"], 0);
        else if (!Values.B(frame["raceOrderManaged"]) && started.All(e => e.RaceProgress.HasValue)) resultPosition = started.OrderByDescending(e => e.RaceProgress.Value).ThenBy(e => e.Position ?? int.MaxValue).ThenBy(e => e.Index).ToList().IndexOf(playerEntrant) + 1;
        else if (started.All(e => e.Position.HasValue) && started.Select(e => e.Position.Value).Distinct().Count() == started.Count && !started.Any(e => e.Position.Value > started.Count)) resultPosition = playerEntrant.Position;
        else { gain = null; status = "missing-position"; Set(frame); return; }
      }
      // Ordering by car index gives a stable array, and the player's index comes from the same
      // list.
      List<Entrant> all = entrants.Values.OrderBy(e => e.Index).ToList();
      gain = Calculate(all.Select(e => e.IRating.Value).ToArray(), all.IndexOf(playerEntrant), resultPosition.Value, started.Count);
      // A finished frame whose calculation fails is not final, so it is retried a second later.
      final = finished && gain.HasValue;
      status = gain.HasValue ? (final ? "finished-estimate" : "live-estimate") : "missing-position";
      projectedPosition = resultPosition;
      Set(frame);
    }
  }
}
