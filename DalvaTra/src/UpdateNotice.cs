/*
 * Keeps a thread-safe status of whether a newer release exists. Start schedules Check on a timer,
 * first after 10 seconds and then every six hours. Check loads the release JSON through the
 * injected loader or the built-in HTTP fetch, compares its version and build with the installed
 * ones, and stores a new status object. Snapshot hands out deep copies, so UpdateInstall can add
 * fields to them without touching the stored state. The active flag lets only one check run at a
 * time, and disposed stops further updates.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using DalvaTra.Updating;

namespace DalvaTra {
    public sealed class UpdateNotice : IDisposable {
        readonly object gate = new object();
        readonly string version;
        readonly int build;
        readonly Func<string> loader;
        JObject notice;
        Timer timer;
        int active;
        bool disposed;

        /// <summary>
        /// Builds a status object; the url field holds the same fixed page in every state.
        /// </summary>
        JObject Snapshot(string status, string latest, int? latestBuild) {
            return new JObject(new JProperty("status", status), new JProperty("installedVersion", version),
                new JProperty("installedBuild", build), new JProperty("latestVersion", latest),
                new JProperty("latestBuild", latestBuild), new JProperty("url", "https://releases.example/#download-details"));
        }
        public UpdateNotice(string version, int revision, Func<string> loader = null) {
            this.version = version;
            build = revision;
            this.loader = loader ?? Fetch;
            // The status stays checking until the first Check finishes.
            notice = Snapshot("checking", null, null);
        }
        // Six-hour refresh; constructor performs no network work.
        public void Start() { timer = new Timer(Run, null, 10000, 21600000); }

        public JObject Snapshot() {
            lock (gate) return (JObject)notice.DeepClone();
        }

        /// <summary>
        /// Compares major, minor and patch as numbers, so 1.10.0 ranks above 1.9.0. With equal
        /// numbers, a version without a suffix ranks above one with a suffix (2.0.0 over
        /// 2.0.0-beta), and two suffixes compare ordinally. Anything outside the pattern throws
        /// FormatException.
        /// </summary>
        public static int Compare(string a, string b) {
            string release = @"^(\d{1,4})\.(\d{1,4})\.(\d{1,4})(?:-([A-Za-z0-9.-]{1,30}))?$";
            Match left = Regex.Match(a ?? "", release), right = Regex.Match(b ?? "", release);
            if (!left.Success || !right.Success) throw new FormatException("Invalid release version");
            for (int i = 1; i <= 3; i++) {
                int next = int.Parse(left.Groups[i].Value).CompareTo(int.Parse(right.Groups[i].Value));
                if (next != 0) return next;
            }
            if (left.Groups[4].Success != right.Groups[4].Success)
                return left.Groups[4].Success ? -1 : 1;
            return string.Compare(left.Groups[4].Value, right.Groups[4].Value, StringComparison.Ordinal);
        }

        public void Check() {
            // A check that starts while another is running returns at once and leaves the status
            // unchanged.
            if (Interlocked.Exchange(ref active, 1) != 0) return;
            try {
                string response = loader();
                // Responses over 32768 characters are rejected, matching the cap in Fetch.
                if (response == null || response.Length > 32768) throw new FormatException("Invalid release response");
                JObject release = JObject.Parse(response);
                string latest = Values.S(release["version"]);
                int order = Compare(latest, version);
                double? detectedBuild = Values.N(release["build"]);
                // A build, if present, must be a whole number from 1 to int.MaxValue; when absent
                // it counts as 1.
                if (detectedBuild.HasValue && (detectedBuild.Value < 1 || detectedBuild.Value > int.MaxValue ||
                        detectedBuild.Value != Math.Floor(detectedBuild.Value)))
                    throw new FormatException("Invalid release build");
                int detected = (int)(detectedBuild.HasValue ? detectedBuild.Value : 1);
                // Example: installed 1.2.0 build 3 against release 1.2.0 build 5 gives order 0 and
                // 5 > 3, so the update is available.
                bool available = order > 0 || (order == 0 && detected > build);
                lock (gate) if (!disposed) notice = Snapshot(available ? "available" : "current", latest, detected);
            } catch {
                // Any failure, including a malformed version, marks the status unavailable, but an
                // update already known to be available is kept.
                lock (gate) if (!disposed && Values.S(notice["status"]) != "available") notice = Snapshot("unavailable", null, null);
            } finally {
                Interlocked.Exchange(ref active, 0);
            }
        }

        void Run(object state) { Check(); }

        static string Fetch() {
            // TLS 1.2 is added to the enabled protocols unless the setting is 0, the system
            // default, which is left unchanged.
            if ((int)ServicePointManager.SecurityProtocol != 0)
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://releases.example/release.json");
            // Five-second timeouts, no redirects and no caching.
            request.Timeout = 5000; request.ReadWriteTimeout = 5000; request.AllowAutoRedirect = false;
            request.UserAgent = "DalvaTra-update-check";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 32768)
                    throw new IOException("Release unavailable");
                using (Stream stream = response.GetResponseStream()) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    // Reads at most one character past the 32768 limit, enough to detect an
                    // oversized body without reading all of it; a declared ContentLength above the
                    // limit is rejected earlier.
                    char[] buffer = new char[32769]; int count = 0, read;
                    while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0) count += read;
                    if (count > 32768) throw new IOException("Release response too large");
                    return new string(buffer, 0, count);
                }
            }
        }
        /// <summary>
        /// Setting disposed under the lock keeps a check already in flight from storing its result.
        /// </summary>
        public void Dispose() { lock (gate) disposed = true; if (timer != null) timer.Dispose(); }
    }
}
