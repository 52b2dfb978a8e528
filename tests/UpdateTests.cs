/*
 * Tests of the update path. UpdateNotice decides from a fetched release description whether an
 * update is available. UpdateInstall runs install jobs and reports the last one from files under
 * the local application data folder. The updater assembly, reached through the extern alias,
 * checks, extracts, prepares and commits a package. The updater tests build real zip packages in a
 * temporary folder, so sizes and hashes come from the files actually written. Prepare and Commit
 * share a transaction.json journal whose phase the tests read back. The last test runs the updater
 * executable as its own process.
 */
extern alias updater;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using DalvaTra.Updating;
using Newtonsoft.Json.Linq;
using Xunit;
using Helper = updater::DalvaTra.Updating;

namespace DalvaTra.Tests {
    /// <summary>
    /// UpdateNotice reports checking until the first Check, then available, current or unavailable
    /// depending on the fetched text.
    /// </summary>
    public class UpdateNoticeTests {
        static string Status(UpdateNotice notice) { return (string)notice.Snapshot()["status"]; }

        /// <summary>
        /// The rows are compared with the running DalvaTraPlugin.Version and BuildRevision. The two
        /// 0.1.0-test rows differ only in build, so build 7 is available and build 6 is current.
        /// latestVersion echoes the release whatever the outcome.
        /// </summary>
        [Theory]
        [InlineData("{\"version\":\"0.2.0\",\"build\":1}", "available")]
        [InlineData("{\"version\":\"0.1.0-test\",\"build\":7}", "available")]
        [InlineData("{\"version\":\"0.1.0-test\",\"build\":6}", "current")]
        [InlineData("{\"version\":\"0.1.0\"}", "available")]
        [InlineData("{\"version\":\"0.1.0-rc\"}", "current")]
        public void ChecksTheReleaseByVersionThenBuild(string release, string status) {
            var notice = new UpdateNotice(DalvaTraPlugin.Version, DalvaTraPlugin.BuildRevision, () => release);
            Assert.Equal("checking", Status(notice));
            notice.Check();
            Assert.Equal(status, Status(notice));
            Assert.Equal((string)JObject.Parse(release)["version"], (string)notice.Snapshot()["latestVersion"]);
        }

        /// <summary>
        /// Each row must end as unavailable: text that is not JSON, a two-part version, a
        /// fractional build, a zero build, a null answer, and an answer padded to more than 32768
        /// characters.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("{\"version\":\"0.2\",\"build\":1}")]
        [InlineData("{\"version\":\"0.2.0\",\"build\":1.5}")]
        [InlineData("{\"version\":\"0.2.0\",\"build\":0}")]
        [InlineData(null)]
        [InlineData("oversized")]
        public void AFailedCheckIsUnavailable(string release) {
            if (release == "oversized") release = "{\"version\":\"0.2.0\",\"pad\":\"" + new string(' ', 32768) + "\"}";
            var notice = new UpdateNotice("0.1.0", 1, () => release);
            notice.Check();
            Assert.Equal("unavailable", Status(notice));
        }

        /// <summary>
        /// The second answer is broken, yet the 0.2.0 found by the first check stays available.
        /// After Dispose a Check leaves latestVersion at 0.2.0, so the third answer is never
        /// applied.
        /// </summary>
        [Fact]
        public void AnAvailableReleaseOutlivesAFailedCheckAndNothingChangesAfterDispose() {
            var answers = new Queue<string>(new[] { "{\"version\":\"0.2.0\"}", "broken", "{\"version\":\"0.3.0\"}" });
            var notice = new UpdateNotice("0.1.0", 1, () => answers.Dequeue());
            notice.Check(); notice.Check();
            Assert.Equal("available", Status(notice));
            Assert.Equal("0.2.0", (string)notice.Snapshot()["latestVersion"]);
            notice.Dispose(); notice.Check();
            Assert.Equal("0.2.0", (string)notice.Snapshot()["latestVersion"]);
        }
    }

    public class UpdateInstallTests : IDisposable {
        readonly string data = Path.Combine(Path.GetTempPath(), "dalvatra-data-" + Guid.NewGuid().ToString("N"));
        readonly string updates;
        /// <summary>
        /// Points XDG_DATA_HOME at a new temporary folder, so that on Unix LocalApplicationData,
        /// and with it the Updates folder, resolves inside it; updates is computed only after the
        /// variable is set.
        /// </summary>
        public UpdateInstallTests() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaTra", "Updates");
        }
        /// <summary>
        /// Clears the variable and deletes the temporary folder, so the next test starts with no
        /// jobs.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); if (Directory.Exists(data)) Directory.Delete(data, true); }
        /// <summary>
        /// Every install gets a notice whose fetch returns null, the test folder as its root, and a
        /// final callback that returns true.
        /// </summary>
        UpdateInstall Install() { return new UpdateInstall(new UpdateNotice("0.1.0", 1, () => null), Host.Root, "0.1.0", 1, () => true); }
        /// <summary>
        /// Fakes a finished job: result.json goes into a new job folder under Updates, and
        /// last-job.txt names that folder for the next UpdateInstall to read.
        /// </summary>
        string Job(string status, string code) {
            string id = Guid.NewGuid().ToString("N"), work = Path.Combine(updates, id);
            Directory.CreateDirectory(work);
            UpdateFiles.WriteJson(Path.Combine(work, "result.json"), new UpdateResult { Status = status, Code = code, Version = "0.2.0", Build = 1 });
            File.WriteAllText(Path.Combine(updates, "last-job.txt"), id);
            return work;
        }

        /// <summary>
        /// The failed result is shown until Dismiss writes dismissed.json; after that both this
        /// install and a new one show no operation. A last-job entry that climbs out with ../ is
        /// ignored as well.
        /// </summary>
        [Fact]
        public void TheLastFailedJobIsShownAfterARestartUntilDismissed() {
            string work = Job("failed", "checksum");
            var install = Install();
            var snapshot = install.Snapshot();
            Assert.Equal("failed", (string)snapshot["operation"]);
            Assert.Equal("checksum", (string)snapshot["errorCode"]);
            install.Dismiss();
            Assert.True(File.Exists(Path.Combine(work, "dismissed.json")));
            Assert.Equal("", (string)install.Snapshot()["operation"]);
            Assert.Equal("", (string)Install().Snapshot()["operation"]);
            File.WriteAllText(Path.Combine(updates, "last-job.txt"), "../" + Path.GetFileName(work));
            Assert.Equal("", (string)Install().Snapshot()["operation"]);
        }

        /// <summary>
        /// A second Start while a job is running is refused. The loop waits up to 200 × 50 ms, that
        /// is 10 seconds, for busy to clear, then expects a network failure. After Dispose, Start
        /// is refused.
        /// </summary>
        [Fact]
        public void StartIsRefusedWhileBusyAndANetworkFailureIsReported() {
            var install = Install();
            Assert.True(install.Start());
            Assert.False(install.Start());
            for (int i = 0; i < 200 && (bool)install.Snapshot()["busy"]; i++) Thread.Sleep(50);
            var snapshot = install.Snapshot();
            Assert.Equal("failed", (string)snapshot["operation"]);
            Assert.Equal("network", (string)snapshot["errorCode"]);
            install.Dispose();
            Assert.False(install.Start());
        }

        /// <summary>
        /// The API refuses an install without confirmRestart set to true, the update status stays
        /// checking, and dismiss answers ok even when there is nothing to dismiss.
        /// </summary>
        [Fact]
        public void InstallNeedsRestartConfirmation() {
            using (var host = new Host()) {
                Assert.Equal("Restart confirmation required.", Assert.Throws<ArgumentException>(() => host.Post("/api/update/install", new { confirmRestart = false })).Message);
                Assert.Equal("checking", (string)host.Get("/api/update")["status"]);
                Assert.True((bool)host.Post("/api/update/dismiss", new { })["ok"]);
            }
        }
    }

    /// <summary>
    /// Each test gets its own temporary work folder. Required lists six names, and a package that
    /// lacks one of them is refused as incomplete.
    /// </summary>
    public class UpdaterTests : IDisposable {
        readonly string work = Path.Combine(Path.GetTempPath(), "dalvatra-update-" + Guid.NewGuid().ToString("N"));
        static readonly string[] Required = { "User.DalvaTra.dll", "DalvaTra.Updater.exe", "DalvaTra/config.html", "DalvaTra/dashboard.html", "DalvaTra/defaults.json", "DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson" };
        public UpdaterTests() { Directory.CreateDirectory(work); }
        public void Dispose() { Directory.Delete(work, true); }
        string At(params string[] parts) { return System.IO.Path.Combine(new[] { work }.Concat(parts).ToArray()); }

        /// <summary>
        /// Writes a zip in which each entry holds "new " plus its name, and describes the zip with
        /// the file's real length and hash, so Extract's checks pass unless a test changes them.
        /// </summary>
        Helper.ReleaseInfo Package(IEnumerable<string> names, string file = "package.zip") {
            using (var zip = ZipFile.Open(At(file), ZipArchiveMode.Create))
                foreach (var name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("new " + name);
            return new Helper.ReleaseInfo { Version = "0.2.0", Build = 1, Bytes = new FileInfo(At(file)).Length, Hash = Helper.UpdateFiles.HashFile(At(file)) };
        }
        /// <summary>
        /// Returns the InvalidDataException message as the failure code, or ok when the extraction
        /// succeeds.
        /// </summary>
        string Extract(Helper.ReleaseInfo release) {
            try { Helper.UpdateFiles.Extract(At("package.zip"), At("stage"), release); return "ok"; } catch (InvalidDataException x) { return x.Message; }
        }

        /// <summary>
        /// Six required names plus the logo give 7 entries. A hash of 64 zeros fails as checksum,
        /// leaving out the first required name as package_incomplete, an unlisted name as
        /// package_invalid, and a directory entry as package_directory, after which no staged
        /// DalvaTra folder remains.
        /// </summary>
        [Fact]
        public void ExtractChecksThePackage() {
            var release = Package(Required.Concat(new[] { "DalvaTra/assets/logo.png" }));
            var names = Helper.UpdateFiles.Extract(At("package.zip"), At("stage"), release);
            Assert.Equal(7, names.Count);
            Assert.Equal("new DalvaTra/assets/logo.png", File.ReadAllText(At("stage", "DalvaTra", "assets", "logo.png")));
            Directory.Delete(At("stage"), true);
            release.Hash = new string('0', 64);
            Assert.Equal("checksum", Extract(release));
            // package.zip is deleted before each new Package, because ZipArchiveMode.Create fails
            // when the file already exists.
            File.Delete(At("package.zip"));
            Assert.Equal("package_incomplete", Extract(Package(Required.Skip(1))));
            File.Delete(At("package.zip"));
            Assert.Equal("package_invalid", Extract(Package(Required.Concat(new[] { "DalvaTra/settings.json" }))));
            File.Delete(At("package.zip"));
            Assert.Equal("package_directory", Extract(Package(Required.Concat(new[] { "DalvaTra/assets/" }))));
            Assert.False(Directory.Exists(At("stage", "DalvaTra")));
        }

        /// <summary>
        /// The rows accept the plug-in dll and named files or fonts under DalvaTra/. They refuse
        /// other json files, lib scripts, an exe, the two asset names shown, a .. segment, a
        /// backslash separator and other top-level files.
        /// </summary>
        [Theory]
        [InlineData("User.DalvaTra.dll", true)]
        [InlineData("DalvaTra/defaults.json", true)]
        [InlineData("DalvaTra/fonts/a.woff2", true)]
        [InlineData("DalvaTra/other.json", false)]
        [InlineData("DalvaTra/lib/a.js", false)]
        [InlineData("DalvaTra/assets/con.png", false)]
        [InlineData("DalvaTra/assets/settings-icon.png", false)]
        [InlineData("DalvaTra/a.exe", false)]
        [InlineData("DalvaTra/../User.DalvaTra.dll", false)]
        [InlineData("DalvaTra\\a.js", false)]
        [InlineData("Other.dll", false)]
        public void AllowedNames(string name, bool allowed) { Assert.Equal(allowed, Helper.UpdateFiles.Allowed(name)); }

        /// <summary>
        /// 1.10.0 beats 1.9.0, so version parts compare as numbers. A release beats its prerelease,
        /// equal versions fall back to the build, beta.10 does not count as newer than beta.9, and
        /// a two-part version throws.
        /// </summary>
        [Fact]
        public void IsNewerComparesVersionsThenBuilds() {
            Assert.True(Helper.UpdateFiles.IsNewer("1.10.0", 1, "1.9.0", 5));
            Assert.True(Helper.UpdateFiles.IsNewer("1.2.0", 1, "1.2.0-beta", 5));
            Assert.True(Helper.UpdateFiles.IsNewer("1.2.0", 6, "1.2.0", 5));
            Assert.False(Helper.UpdateFiles.IsNewer("1.2.0", 5, "1.2.0", 5));
            Assert.False(Helper.UpdateFiles.IsNewer("1.2.0-beta.10", 1, "1.2.0-beta.9", 1));
            Assert.Throws<FormatException>(() => Helper.UpdateFiles.IsNewer("1.2", 1, "1.2.0", 1));
        }

        /// <summary>
        /// Writes pairs of relative path and text under the given folder, creating the directories
        /// first.
        /// </summary>
        void Files(string root, params string[] pairs) {
            for (int i = 0; i < pairs.Length; i += 2) {
                string file = At(root, pairs[i]);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllText(file, pairs[i + 1]);
            }
        }
        /// <summary>
        /// Reads the phase from the journal that Prepare and Commit keep in work/transaction.json.
        /// </summary>
        string Phase() { return Helper.UpdateFiles.ReadJson<Helper.Journal>(At("work", "transaction.json")).Phase; }

        /// <summary>
        /// Prepare records the phase prepared and copies the current root dll into work/backup.
        /// Commit installs the dll and the page and passes 1 then 2 to the callback, while
        /// READ-ME.txt never reaches the root although it was staged and listed. A second Commit
        /// after completion throws job_invalid.
        /// </summary>
        [Fact]
        public void PrepareThenCommitInstallsTheFiles() {
            Files("root", "User.DalvaTra.dll", "old dll");
            Files("stage", "User.DalvaTra.dll", "new dll", "DalvaTra/config.html", "new page", "READ-ME.txt", "read me");
            Directory.CreateDirectory(At("work"));
            var installed = new List<int>();
            Helper.UpdateFiles.Prepare(At("root"), At("stage"), At("work"), new List<string> { "User.DalvaTra.dll", "DalvaTra/config.html", "READ-ME.txt" });
            Assert.Equal("prepared", Phase());
            Assert.Equal("old dll", File.ReadAllText(At("work", "backup", "User.DalvaTra.dll")));
            Helper.UpdateFiles.Commit(At("root"), At("stage"), At("work"), installed.Add);
            Assert.Equal("complete", Phase());
            Assert.Equal("new dll", File.ReadAllText(At("root", "User.DalvaTra.dll")));
            Assert.Equal("new page", File.ReadAllText(At("root", "DalvaTra", "config.html")));
            Assert.False(File.Exists(At("root", "READ-ME.txt")));
            Assert.Equal(new[] { 1, 2 }, installed);
            Assert.Equal("job_invalid", Assert.Throws<InvalidDataException>(() => Helper.UpdateFiles.Commit(At("root"), At("stage"), At("work"))).Message);
        }

        /// <summary>
        /// After Prepare, the test writes the page into the root, where none existed before. If the
        /// content equals the staged page, Commit rolls back: the dll is restored, the page removed
        /// and the inner error is destination_changed. Any other content leaves the phase at
        /// recovery_needed with the new dll still in place.
        /// </summary>
        [Theory]
        [InlineData("new page", "rolled_back")]
        [InlineData("someone else's page", "recovery_needed")]
        public void ADestinationChangedAfterPrepareIsRolledBack(string changed, string phase) {
            Files("root", "User.DalvaTra.dll", "old dll");
            Files("stage", "User.DalvaTra.dll", "new dll", "DalvaTra/config.html", "new page");
            Directory.CreateDirectory(At("work"));
            Helper.UpdateFiles.Prepare(At("root"), At("stage"), At("work"), new List<string> { "User.DalvaTra.dll", "DalvaTra/config.html" });
            Files("root", "DalvaTra/config.html", changed);
            var failure = Assert.Throws<IOException>(() => Helper.UpdateFiles.Commit(At("root"), At("stage"), At("work")));
            Assert.Equal(phase, failure.Message);
            Assert.Equal(phase, Phase());
            Assert.Equal(phase == "rolled_back" ? "old dll" : "new dll", File.ReadAllText(At("root", "User.DalvaTra.dll")));
            if (phase == "rolled_back") {
                Assert.Equal("destination_changed", failure.InnerException.Message);
                Assert.False(File.Exists(At("root", "DalvaTra", "config.html")));
            }
        }

        // The updater is a .NET Framework WinExe; it runs here under Mono.
        static int RunUpdater(params string[] args) {
            var start = new System.Diagnostics.ProcessStartInfo("mono") { UseShellExecute = false };
            start.ArgumentList.Add(System.IO.Path.Combine(Host.Root, "DalvaTra.Updater.exe"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using (var process = System.Diagnostics.Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
        }

        /// <summary>
        /// No arguments, --job without a path and --work in place of --job all exit with 1. A
        /// readable job with build 0 and an empty hash also exits with 1, but first writes a failed
        /// result.json into its Root.
        /// </summary>
        [Fact]
        public void TheUpdaterRefusesBadArgumentsAndRecordsARefusedJob() {
            Assert.Equal(1, RunUpdater());
            Assert.Equal(1, RunUpdater("--job"));
            Assert.Equal(1, RunUpdater("--work", At("job.json")));
            // Backslashes in the work path are doubled so that it stays a valid JSON string when
            // it contains them.
            File.WriteAllText(At("job.json"), "{\"Root\":\"" + work.Replace("\\", "\\\\") + "\",\"Pipe\":\"DalvaTraUpdate-x\",\"Release\":{\"version\":\"0.2.0\",\"build\":0,\"bytes\":1,\"sha256\":\"\"}}");
            Assert.Equal(1, RunUpdater("--job", At("job.json")));
            var result = Helper.UpdateFiles.ReadJson<Helper.UpdateResult>(At("result.json"));
            Assert.Equal("failed", result.Status);
            Assert.Equal("install_failed", result.Code);
            Assert.Equal("0.2.0", result.Version);
        }
    }
}
