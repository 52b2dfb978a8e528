/*
 * Locates and validates a binary best-lap trace file, then turns it into a JSON object holding the
 * lap time, per-sector durations and a 2001-point trace of elapsed time against position. Load
 * cleans the car and track names and builds the path root/track/userId_car.blap. It reads the
 * whole file while allowing other writers, then passes the bytes to Parse. Parse checks the
 * header, the embedded names, and a table of segment headers followed by their sample blocks. Any
 * inconsistency, and any I/O or permission error in Load, yields null instead of an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace DalvaTra {
  // iRacing's own local best-lap trace file: <root>/<track>/<userId>_<car>.blap.
  public static class HistoricalLapFile {
    /// <summary>
    /// Car names lose backslashes and slashes entirely, while track names get a space for each, so
    /// "a/b" becomes "ab" or "a b"; null becomes empty.
    /// </summary>
    static string Clean(string text, bool noSpaces) {
      return (text ?? "").Replace("\\", noSpaces ? "" : " ").Replace("/", noSpaces ? "" : " ").Trim();
    }
    /// <summary>
    /// Stops at the first NUL byte or after 64 bytes, whichever comes first.
    /// </summary>
    static string Cstr(byte[] b, int offset) {
      int length = 0;
      while (length < 64 && b[offset + length] != 0) length++;
      return Encoding.ASCII.GetString(b, offset, length);
    }
    static double Float(byte[] b, int offset) { return BitConverter.ToSingle(b, offset); }
    static int I32(byte[] b, int offset) { return BitConverter.ToInt32(b, offset); }
    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

    /// <summary>
    /// Cleaned car names may hold only letters, digits, underscores and hyphens, and track names
    /// may also hold spaces; files under 1600 or over 16,000,000 bytes are rejected before reading.
    /// </summary>
    public static JObject Load(string root, int userId, string car, string track) {
      try {
        car = Clean(car, true);
        track = Clean(track, false);
        if (userId <= 0 || !Regex.IsMatch(car, "^[A-Za-z0-9_-]+$") || !Regex.IsMatch(track, "^[A-Za-z0-9 _-]+$")) return null;
        string path = Path.Combine(root, track, userId + "_" + car + ".blap");
        FileInfo info = new FileInfo(path);
        if (!info.Exists || info.Length < 1600 || info.Length > 16000000) return null;
        byte[] bytes;
        // Share mode lets iRacing keep writing or replacing its file while we read it.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
          bytes = new byte[(int)stream.Length];
          // Read may return fewer bytes than requested, so the loop continues until the buffer is
          // full; a zero read means the file ended early and the lap is rejected.
          for (int total = 0; total < bytes.Length;) {
            int read = stream.Read(bytes, total, bytes.Length - total);
            if (read == 0) return null;
            total += read;
          }
        }
        return Parse(bytes, userId, car, track);
      } catch (IOException) {
        return null;
      } catch (UnauthorizedAccessException) {
        return null;
      }
    }

    public static JObject Parse(byte[] b, int userId, string car, string track) {
      // Header layout: magic "BLAP" at 0, version 3 at 4, user id at 12; the car name at 144 and
      // track name at 1342 are cleaned as in Load and compared ignoring case.
      if (b == null || b.Length < 1600 || Encoding.ASCII.GetString(b, 0, 4) != "BLAP" || I32(b, 4) != 3 || I32(b, 12) != userId) return null;
      if (!string.Equals(Clean(Cstr(b, 144), true), Clean(car, true), StringComparison.OrdinalIgnoreCase)
          || !string.Equals(Clean(Cstr(b, 1342), false), Clean(track, false), StringComparison.OrdinalIgnoreCase)) return null;
      // The lap time float at 1460 must lie strictly between 0 and 86400, and the segment count at
      // 1468 must be 1 to 256 with its 32-byte header table from 1472 inside the buffer.
      double time = Float(b, 1460);
      int segmentCount = I32(b, 1468);
      if (!Finite(time) || time <= 0 || time >= 86400 || segmentCount < 1 || segmentCount > 256 || 1472 + 32 * segmentCount > b.Length) return null;

      // Sample blocks follow the header table back to back, 28 bytes per sample, with elapsed time
      // in each sample's first float.
      int sampleOffset = 1472 + 32 * segmentCount;
      double expectedStart = 0;
      double lapElapsed = 0;
      System.Collections.Generic.List<Tuple<double, double>> trace = new System.Collections.Generic.List<Tuple<double, double>>();
      JArray sectors = new JArray();
      // Header fields: start and end position at +0 and +4, sample count at +8, spacing at +12,
      // duration at +24; the first segment must start at 0, each later one within 0.010 of the
      // previous end, and spacing times (count - 1) must match end - start within 0.050.
      for (int segment = 0; segment < segmentCount; segment++) {
        int header = 1472 + 32 * segment;
        int count = I32(b, header + 8);
        double start = Float(b, header);
        double end = Float(b, header + 4);
        double duration = Float(b, header + 24);
        double interval = Float(b, header + 12);
        if (!Finite(start) || !Finite(end) || !Finite(duration) || !Finite(interval) || Math.Abs(start - expectedStart) > 0.010 || end <= start || duration <= 0 || count < 2 || count > 100000 || sampleOffset + 28L * count > b.Length || Math.Abs(interval * (count - 1) - (end - start)) > .050) return null;
        double previous = -1;
        for (int sample = 0; sample < count; sample++) {
          double distance = Float(b, sampleOffset + 28 * sample);
          // Within a segment, times must not decrease, must start at 0 and end at the duration
          // (each within 0.001), and may never exceed the duration.
          if (!Finite(distance) || distance < 0 || distance < previous || distance > duration + .001 || (sample == 0 && distance > .001) || (sample == count - 1 && Math.Abs(distance - duration) > .001)) return null;
          // A sample's position comes from its index, e.g. start 0, end 100, count 5 puts sample 2
          // at 50; its time is offset by earlier segments' durations. Later segments skip sample
          // 0, which repeats the previous segment's last point.
          if (segment == 0 || sample > 0) trace.Add(Tuple.Create(start + (end - start) * sample / (count - 1), lapElapsed + distance));
          previous = distance;
        }
        sampleOffset += 28 * count;
        expectedStart = end;
        lapElapsed += duration;
        sectors.Add(duration);
      }
      // All bytes must be consumed, and the summed segment durations must match the header lap
      // time within 0.003.
      if (sampleOffset != b.Length || expectedStart <= 0 || Math.Abs(lapElapsed - time) > .003) return null;
      JArray resampled = new JArray();
      // Targets are 2001 evenly spaced positions from 0 to the final end; because they increase,
      // traceIndex only moves forward, and each target is linearly interpolated between the two
      // trace points around it.
      int resampledCount = 2001;
      int traceIndex = 1;
      for (int point = 0; point <= resampledCount - 1; point++) {
        double targetDistance = expectedStart * point / (resampledCount - 1.0);
        while (traceIndex < trace.Count - 1 && trace[traceIndex].Item1 < targetDistance) traceIndex++;
        Tuple<double, double> previous = trace[traceIndex - 1], next = trace[traceIndex];
        resampled.Add(previous.Item2 + (next.Item2 - previous.Item2) * (targetDistance - previous.Item1) /
          (next.Item1 - previous.Item1));
      }
      // Pins the ends to exactly 0 and the lap time, removing interpolation error.
      resampled[0] = 0;
      resampled[resampledCount - 1] = time;
      return new JObject(new JProperty("time", time), new JProperty("valid", true), new JProperty("traceVersion", 2),
        new JProperty("source", "iRacing-blap"), new JProperty("trace", resampled), new JProperty("sectors", sectors));
    }
  }
}
