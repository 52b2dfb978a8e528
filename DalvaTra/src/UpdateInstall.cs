/*
 * Runs the self-update in the background and reports its state for display. Start checks the
 * published release and, if it is newer, downloads the package into a new work directory, copies
 * the updater there, writes job.json and launches the copy. The copy runs elevated through the
 * runas verb when the app is not an administrator. The helper must connect to a per-job named
 * pipe, be the launched process and send READY; the app then calls prepareExit and answers GO or
 * SAVE_FAILED. Snapshot merges the notice state with the job's result.json, and the constructor
 * reattaches to the last undismissed job named in last-job.txt. Mutable fields are read and
 * written under gate.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using DalvaTra.Updating;

namespace DalvaTra {
    public sealed class UpdateInstall : IDisposable {
        /// <summary>
        /// Used to learn which process is connected to the pipe, so a process other than the
        /// launched helper is rejected.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint Process);
        readonly object gate = new object();
        readonly UpdateNotice notice;
        readonly string root, installedVersion, dataRoot;
        readonly int installedBuild;
        readonly Func<bool> prepareExit;
        /// <summary>
        /// activity, error and progress feed Snapshot; workDir points at the current or recovered
        /// job directory and is null when there is none.
        /// </summary>
        string activity = "", error = "", workDir;
        int progress;
        /// <summary>
        /// canceled is set only by Dispose and makes every later Start refuse; abandonedCompleted
        /// is set by Dismiss and reset by Start.
        /// </summary>
        bool busy, canceled, abandonedCompleted;

        public UpdateInstall(UpdateNotice notice, string root, string version, int build, Func<bool> prepareExit) {
            this.notice = notice;
            this.root = Path.GetFullPath(root);
            installedVersion = version; installedBuild = build; this.prepareExit = prepareExit;
            // Job directories live under the user's local application data, apart from the install
            // root.
            dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaTra", "Updates");
            try {
                // Any failure while recovering the previous job is ignored and leaves workDir
                // null.
                string marker = Path.Combine(dataRoot, "last-job.txt"); if (!File.Exists(marker)) return;
                string id = File.ReadAllText(marker).Trim();
                // The stored id must be exactly 32 lowercase hex characters before it is combined
                // into a path under dataRoot.
                if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) return;
                string work = UpdateFiles.Under(dataRoot, id);
                // A previous job is shown only if it wrote a result and was never dismissed.
                if (File.Exists(Path.Combine(work, "result.json")) && !File.Exists(Path.Combine(work, "dismissed.json")))
                    workDir = work;
            } catch {}
        }

        public JObject Snapshot() {
            JObject value = notice.Snapshot();
            lock (gate) {
                if (workDir != null) {
                    try {
                        UpdateResult result = UpdateFiles.ReadJson<UpdateResult>(Path.Combine(workDir, "result.json"));
                        // A failed result is shown only when no run is active, so a stale failure
                        // cannot overwrite a live status. A complete result counts only when it
                        // names exactly the version and build now running.
                        if (result.Status == "failed" && !busy) { activity = "failed"; error = result.Code; }
                        else if (result.Status == "complete" && result.Build == installedBuild && result.Version == installedVersion && !abandonedCompleted) {
                            activity = "complete";
                        } else if (busy && (result.Status == "restarting" || result.Status == "installing")) {
                            activity = result.Status;
                        }
                    } catch {}
                }
                // If the notice still reports an update as available, a stored completion is
                // hidden instead of shown beside it.
                if (activity == "complete" && Values.S(value["status"]) == "available") activity = "";
                value["operation"] = activity;
                value["progress"] = progress;
                value["errorCode"] = error;
                value["busy"] = busy;
                // canInstall is true only if the updater executable exists in the install root at
                // the time of the call.
                value["canInstall"] = File.Exists(Path.Combine(root, "DalvaTra.Updater.exe"));
                return value;
            }
        }

        public bool Start() {
            lock (gate) {
                // Allows one run at a time and none after Dispose; the flags are set under the
                // lock before work is queued, so a concurrent second Start sees busy.
                if (busy || canceled) return false;
                busy = true; activity = "checking"; error = ""; progress = 0; workDir = null; abandonedCompleted = false;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    ReleaseInfo release = UpdateNetwork.GetRelease();
                    // When the release is not newer, the notice is refreshed and the instance
                    // returns to idle without creating a work directory.
                    if (!UpdateFiles.IsNewer(release.Version, release.Build, installedVersion, installedBuild)) {
                        notice.Check();
                        lock (gate) { activity = ""; busy = false; }
                        return;
                    }
                    string helper = Path.Combine(root, "DalvaTra.Updater.exe");
                    // Exception messages double as error codes; the catch below turns any message
                    // not in its list into install_failed.
                    if (!File.Exists(helper)) throw new IOException("helper_missing");
                    string work = UpdateFiles.CreateWork(dataRoot);
                    lock (gate) workDir = work;
                    // Recording the job id lets a later constructor find this job's result after a
                    // restart.
                    File.WriteAllText(Path.Combine(dataRoot, "last-job.txt"), Path.GetFileName(work));
                    Publish("downloading", 0);
                    UpdateNetwork.Download(release, Path.Combine(work, "package.zip"), delegate(int percent) {
                        Publish("downloading", percent);
                    });
                    Publish("verifying", 100);
                    // The helper runs from the copy in the work directory. Copying without
                    // overwrite fails if a file is already there, and the hash comparison rejects
                    // a copy that differs from the source.
                    string helperCopy = Path.Combine(work, "DalvaTra.Updater.exe"); File.Copy(helper, helperCopy, false);
                    if (UpdateFiles.HashFile(helperCopy) != UpdateFiles.HashFile(helper)) throw new IOException("helper_invalid");
                    Process parent = Process.GetCurrentProcess();
                    try {
                        string pipeName = "DalvaTraUpdate-" + Guid.NewGuid().ToString("N");
                        // The job records this process's id and UTC start ticks, the current
                        // user's SID and the pipe name, alongside the release and the installed
                        // version and build.
                        UpdateJob job = new UpdateJob{ Root=root, ParentId=parent.Id,
                            ParentStart=parent.StartTime.ToUniversalTime().Ticks,
                            UserSid=WindowsIdentity.GetCurrent().User.Value,
                            Pipe=pipeName, Release=release, InstalledVersion=installedVersion,
                            InstalledBuild=installedBuild };
                        UpdateFiles.WriteJson(Path.Combine(work, "job.json"), job);
                        // Full control on the pipe goes only to the current user and the built-in
                        // Administrators group, so a helper launched elevated can also open it.
                        PipeSecurity security = new PipeSecurity();
                        SecurityIdentifier[] identities = { WindowsIdentity.GetCurrent().User,
                            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) };
                        foreach (SecurityIdentifier identity in identities)
                            security.AddAccessRule(new PipeAccessRule(identity, PipeAccessRights.FullControl,
                                System.Security.AccessControl.AccessControlType.Allow));
                        NamedPipeServerStream pipe = SecuredPipe(pipeName, security);
                        try {
                            // Waiting starts before the helper is launched, so an early connection
                            // is not missed.
                            IAsyncResult pending = pipe.BeginWaitForConnection(null, null);
                            Publish("preparing");
                            string arguments = "--job \"" + Path.Combine(work, "job.json") + "\"";
                            ProcessStartInfo start = new ProcessStartInfo(helperCopy, arguments) {
                                WorkingDirectory = work, WindowStyle = ProcessWindowStyle.Hidden,
                                UseShellExecute = !UpdateFiles.IsAdministrator(), CreateNoWindow = true };
                            // Without administrator rights the helper is launched through the
                            // shell with the runas verb, which raises an elevation prompt.
                            // Declining the prompt produces Win32Exception 1223, which the catch
                            // maps to cancelled.
                            if (start.UseShellExecute) start.Verb = "runas";
                            using (Process helperProcess = Process.Start(start)) {
                                if (helperProcess == null) throw new IOException("helper_start");
                                Stopwatch waited = Stopwatch.StartNew();
                                // Polls every 250 ms until the helper connects. It fails early if
                                // the helper exits, taking the code from its result.json, if
                                // Dispose cancels, or after 90 seconds.
                                using (var handshake = pending.AsyncWaitHandle) for (;;) {
                                    if (handshake.WaitOne(250)) { pipe.EndWaitForConnection(pending); break; }
                                    if (helperProcess.HasExited) {
                                        UpdateResult failure = UpdateFiles.ReadJson<UpdateResult>(Path.Combine(work, "result.json"));
                                        throw new IOException(failure.Code ?? "helper_start");
                                    }
                                    bool cancel;
                                    lock (gate) cancel = canceled;
                                    if (cancel) throw new IOException("cancelled");
                                    if (waited.Elapsed.TotalSeconds > 90) throw new IOException("handshake_timeout");
                                }
                                uint client;
                                // The connected client's process id must equal the launched
                                // helper's id.
                                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out client) ||
                                        (int)client != helperProcess.Id) throw new IOException("helper_invalid");
                                // The helper's first message must be READY, read with a 30000
                                // timeout.
                                if (UpdatePipe.Read(pipe, 30000) != "READY") throw new IOException("handshake_invalid");
                                bool save;
                                lock (gate) save = !canceled;
                                // prepareExit is called only if no cancel has arrived; a cancel or
                                // a false result sends SAVE_FAILED and then fails with
                                // save_failed.
                                if (save) save = prepareExit();
                                if (!save) { UpdatePipe.Write(pipe, "SAVE_FAILED"); throw new IOException("save_failed"); }
                                Publish("restarting");
                                UpdatePipe.Write(pipe, "GO");
                                // After GO the helper has 90 seconds to exit, and a non-zero exit
                                // code reports the code from result.json, or install_failed if
                                // none is given.
                                if (!helperProcess.WaitForExit(90000)) throw new IOException("close_failed");
                                if (helperProcess.ExitCode != 0) {
                                    UpdateResult failed = UpdateFiles.ReadJson<UpdateResult>(Path.Combine(work, "result.json"));
                                    Fail(failed.Code ?? "install_failed");
                                }
                            }
                        } finally { pipe.Dispose(); }
                    } finally { parent.Dispose(); }
                } catch (Exception exception) {
                    // 1223 from a declined elevation prompt becomes cancelled, WebException
                    // becomes network and UnauthorizedAccessException becomes permission_denied;
                    // any other exception uses its message.
                    string code = exception is Win32Exception && ((Win32Exception)exception).NativeErrorCode == 1223 ? "cancelled"
                        : exception is WebException ? "network" : exception is UnauthorizedAccessException ? "permission_denied" : exception.Message;
                    string[] known = {"cancelled","network","permission_denied","checksum","release_invalid",
                        "release_changed","download_size","helper_missing","helper_invalid","helper_start",
                        "different_user","parent_changed","save_failed","close_failed","simhub_reopened",
                        "backup_failed","disk_space","stage_changed","destination_changed","rolled_back",
                        "recovery_needed","handshake_timeout","handshake_closed","handshake_invalid",
                        "package_invalid","package_incomplete","package_size","package_directory","install_failed"};
                    // Any code outside the fixed list collapses to install_failed, so errorCode
                    // only ever holds a listed value.
                    Fail(Array.IndexOf(known, code) >= 0 ? code : "install_failed");
                }
            });
            return true;
        }

        /// <summary>
        /// Ignored while a run is busy. Otherwise writes dismissed.json, so later constructors do
        /// not reattach to this job, and clears the displayed state.
        /// </summary>
        public void Dismiss() {
            lock (gate) {
                if (busy) return;
                if (workDir != null) {
                    string dismissed = Path.Combine(workDir, "dismissed.json");
                    UpdateFiles.WriteJson(dismissed, new UpdateResult{ Status = "dismissed", At = DateTime.UtcNow.ToString("o") });
                }
                activity = ""; error = ""; workDir = null; abandonedCompleted = true;
            }
        }

        // Kept in its own method: a runtime without this constructor (.NET on Linux) then fails
        // the job here instead of failing to compile the whole install thread.
        static NamedPipeServerStream SecuredPipe(string name, PipeSecurity security) {
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        }
        /// <summary>
        /// A null progress keeps the last percentage, so preparing and restarting still show the
        /// 100 set at verifying.
        /// </summary>
        void Publish(string status, int? nextProgress = null) {
            lock (gate) { activity = status; if (nextProgress.HasValue) progress = nextProgress.Value; }
        }
        void Fail(string code) {
            lock (gate) { activity = "failed"; error = code; busy = false; }
        }
        /// <summary>
        /// Only sets canceled; a running job notices it during the handshake wait or before
        /// prepareExit, and Start refuses from then on.
        /// </summary>
        public void Dispose() { lock (gate) canceled = true; }
    }
}
