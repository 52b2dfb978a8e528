/*
 * Installs an update package into an install root as a journaled, reversible transaction.
 * UpdateNetwork fetches release metadata and the archive from one fixed HTTPS origin and checks
 * their size and SHA-256. Extract checks the archive against the release again, screens every
 * entry name with Allowed and unpacks into a stage directory. Prepare backs up each file that will
 * be overwritten and writes transaction.json in phase "prepared"; Commit then installs each file
 * and on failure calls Rollback, recording "rolled_back" or "recovery_needed". Under and NoLinks
 * confine every path to its root and reject reparse points, and UpdatePipe exchanges
 * newline-terminated ASCII lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace DalvaTra.Updating
{
    /// <summary>
    /// Persisted transaction state. Phase values used here are "backing_up" (in memory only),
    /// "prepared", "installing", "complete", "rolled_back" and "recovery_needed". Files is kept in
    /// install order, and Rollback walks it in reverse.
    /// </summary>
    [DataContract]
    public sealed class Journal
    {
        [DataMember] public string Root;
        [DataMember] public string Phase;
        [DataMember] public List<FileRecord> Files;
    }

    public static class UpdateFiles
    {
        /// <summary>
        /// Refuses any file over 1 MiB before deserializing it.
        /// </summary>
        public static T ReadJson<T>(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 1024 * 1024) throw new InvalidDataException("metadata_invalid");
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Serializes to path + ".tmp", forces it to disk, then replaces or moves it over path, so
        /// a reader sees either the old or the new complete file. A .tmp left by an earlier crash
        /// is overwritten because of FileMode.Create.
        /// </summary>
        public static void WriteJson<T>(string path, T value)
        {
            string tmp = path + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static string HashFile(string file)
        {
            using (var stream = File.OpenRead(file)) return HashStream(stream);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters and hashes from the stream's current position, so
        /// callers that reuse the stream must rewind it. Journal hashes all come from this method
        /// and are compared with plain equality.
        /// </summary>
        public static string HashStream(Stream s)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Resolves relative under root, accepting '/' separators. The prefix ends in a separator,
        /// so "C:\AppOld" cannot pass as inside "C:\App". For example, root "C:\App" with
        /// "a/../../x" resolves to "C:\x", which lacks the prefix and throws.
        /// </summary>
        public static string Under(string root, string relative)
        {
            string full = Path.GetFullPath(root);
            string prefix = full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(prefix, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("path_invalid");
            NoLinks(path);
            return path;
        }

        /// <summary>
        /// Walks from path up to the volume root, where GetDirectoryName returns null and ends the
        /// loop. It throws if any existing component is a reparse point (symlink or junction).
        /// Components that do not exist yet are skipped, so it can run before directories are
        /// created.
        /// </summary>
        public static void NoLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (Directory.Exists(current) || File.Exists(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("linked_path");
                }
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Whitelists package entry names, which are relative paths using '/'. It rejects names
        /// over 220 characters, backslashes, colons, empty, "." or ".." segments, trailing dots or
        /// spaces, and control characters. Examples: "DalvaTra/app.js" and "DalvaTra/assets/a.png"
        /// pass, while "DalvaTra/x/app.js" fails because its subfolder is not listed.
        /// </summary>
        public static bool Allowed(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 220 || name.Contains("\\") || name.Contains(":") || name.StartsWith("/")) return false;
            foreach (string part in name.Split('/'))
                if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.Any(c => c < 32)) return false;
            if (name == "User.DalvaTra.dll" || name == "DalvaTra.Updater.exe" || name == "READ-ME.txt") return true;
            if (name == "DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson" || name == "DashTemplates/DalvaTra - Wheel/Preview.png") return true;
            if (!name.StartsWith("DalvaTra/", StringComparison.Ordinal)) return false;
            // Strips the 9-character "DalvaTra/" prefix.
            string tail = name.Substring(9);
            if (tail.IndexOf('/') >= 0 && !new[] { "assets/", "fonts/", "car-brand-icons/" }.Any(prefix => tail.StartsWith(prefix, StringComparison.Ordinal))) return false;
            string ext = Path.GetExtension(tail).ToLowerInvariant();
            if (!new[] { ".html", ".js", ".css", ".svg", ".png", ".jpg", ".jpeg", ".webp", ".ttf", ".woff", ".woff2", ".json", ".txt" }.Contains(ext)) return false;
            // Rejects Windows device names in any segment, with or without an extension, such as
            // "assets/nul.png".
            if (Regex.IsMatch(tail, @"(?i)(^|/)(?:con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|$)")) return false;
            // The only top-level .json allowed is defaults.json.
            if (tail.IndexOf('/') < 0 && ext == ".json" && tail != "defaults.json") return false;
            // These substrings match anywhere in the path, ignoring case, so
            // "assets/mysettings.png" is rejected too.
            return !Regex.IsMatch(tail, @"(?i)(settings|validlaps|\.log$|update-result|\.part$|\.tmp$)");
        }

        /// <summary>
        /// Returns entry names in archive order. The archive must match release size and hash.
        /// Limits are 2000 entries, 32 MiB per entry and 256 MiB declared in total. Directory
        /// entries, duplicate names (ignoring case) and missing required files are all rejected.
        /// Files are written with CreateNew, so the stage must not already contain them.
        /// </summary>
        public static List<string> Extract(string archive, string stage, ReleaseInfo release)
        {
            release.Validate(); NoLinks(stage); Directory.CreateDirectory(stage);
            using (var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length != release.Bytes || !HashStream(stream).Equals(release.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("checksum");
                // Hashing consumed the stream, so it is rewound before being opened as a zip.
                stream.Position = 0;
                using (var z = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    if (z.Entries.Count > 2000) throw new InvalidDataException("package_invalid");
                    var names = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
                    foreach (var e in z.Entries)
                    {
                        if (e.FullName.EndsWith("/")) throw new InvalidDataException("package_directory");
                        // For archives made on Unix, the upper 16 bits of ExternalAttributes hold
                        // the file mode, and type bits 0xA000 mark a symbolic link.
                        if (!Allowed(e.FullName) || !seen.Add(e.FullName) || e.Length > 32 * 1024 * 1024 || (e.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("package_invalid");
                        total += e.Length; if (total > 256 * 1024 * 1024) throw new InvalidDataException("package_size"); names.Add(e.FullName);
                    }
                    foreach (string required in new[] { "User.DalvaTra.dll", "DalvaTra.Updater.exe", "DalvaTra/config.html", "DalvaTra/dashboard.html", "DalvaTra/defaults.json", "DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson" })
                        if (!seen.Contains(required)) throw new InvalidDataException("package_incomplete");
                    foreach (var entry in z.Entries)
                    {
                        string dst = Under(stage, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        using (var input = entry.Open())
                        using (var output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[65536]; long written = 0; int n;
                            // Counts the bytes actually decompressed against the declared Length.
                            // Output that inflates past the header size is stopped at that limit,
                            // and a short entry is caught just below.
                            while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { written += n; if (written > entry.Length) throw new InvalidDataException("package_size"); output.Write(buffer, 0, n); }
                            if (written != entry.Length) throw new InvalidDataException("package_size"); output.Flush(true);
                        }
                    }
                    return names;
                }
            }
        }

        /// <summary>
        /// The temp file sits beside destination, so Replace or Move works within one directory.
        /// The copy is flushed to disk before the swap. The finally block deletes the temp file
        /// only if Copy, Flush or the swap left it behind.
        /// </summary>
        public static void AtomicCopy(string source, string destination)
        {
            NoLinks(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string temp = Path.Combine(Path.GetDirectoryName(destination), ".ll-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.Copy(source, temp, false);
                using(var temporaryFile = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    temporaryFile.Flush(true);
                if (File.Exists(destination)) File.Replace(temp, destination, null);
                else File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) { NoLinks(temp); File.Delete(temp); } }
        }

        /// <summary>
        /// For each name except READ-ME.txt, records the before and after hashes. It copies any
        /// existing destination into work/backup and verifies the copy. That copy does not
        /// overwrite, so work must be fresh, as from CreateWork. The space check adds a 32 MiB
        /// margin to all staged sizes: 40 MiB staged needs 72 MiB free. The journal is written only
        /// at the end, so an earlier failure leaves nothing that Commit accepts.
        /// </summary>
        public static void Prepare(string root, string stage, string work, List<string> names)
        {
            NoLinks(root); NoLinks(work);
            var journal = new Journal { Root = Path.GetFullPath(root), Phase = "backing_up", Files = new List<FileRecord>() };
            foreach (string name in names.Where(n => n != "READ-ME.txt"))
            {
                if (!Allowed(name)) throw new InvalidDataException("path_invalid");
                string dst = Under(root, name); string src = Under(stage, name); bool existed = File.Exists(dst);
                var record = new FileRecord { Name = name, Existed = existed, Before = existed ? HashFile(dst) : null, After = HashFile(src) };
                if (existed) { string backup = Under(Path.Combine(work, "backup"), name); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(dst, backup, false); if (HashFile(backup) != record.Before) throw new IOException("backup_failed"); }
                journal.Files.Add(record);
            }
            string journalPath = Path.Combine(work, "transaction.json");
            long needed = names.Sum(name => new FileInfo(Under(stage, name)).Length) + 32L * 1024 * 1024; if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace < needed) throw new IOException("disk_space");
            journal.Phase = "prepared"; WriteJson(journalPath, journal);
        }

        /// <summary>
        /// afterFile receives the number of files installed so far, counting from 1.
        /// </summary>
        public static void Apply(string root, string stage, string work, List<string> names, Action<int> afterFile = null)
        {
            Prepare(root, stage, work, names); Commit(root, stage, work, afterFile);
        }

        /// <summary>
        /// Accepts only a journal for the same root in phase "prepared". That phase is overwritten
        /// before any file changes, so a second Commit on the same journal is refused. "installing"
        /// is persisted first, so an interruption leaves that phase on disk.
        /// </summary>
        public static void Commit(string root, string stage, string work, Action<int> afterFile = null)
        {
            string journalPath = Path.Combine(work, "transaction.json"); var journal = ReadJson<Journal>(journalPath);
            if (journal.Root != Path.GetFullPath(root) || journal.Phase != "prepared") throw new InvalidDataException("job_invalid");
            journal.Phase = "installing"; WriteJson(journalPath, journal);
            try
            {
                int count = 0;
                foreach (var record in journal.Files)
                {
                    string dst = Under(root, record.Name);
                    // The staged file must still hash to After, and the destination must still be
                    // in its recorded prior state: Before if it existed, otherwise absent.
                    if (HashFile(Under(stage, record.Name)) != record.After) throw new IOException("stage_changed");
                    if (record.Existed ? !File.Exists(dst) || HashFile(dst) != record.Before : File.Exists(dst)) throw new IOException("destination_changed");
                    AtomicCopy(Under(stage, record.Name), dst); if (HashFile(dst) != record.After) throw new IOException("install_verification"); if (afterFile != null) afterFile(++count);
                }
                journal.Phase = "complete"; WriteJson(journalPath, journal);
            }
            catch (Exception failure)
            {
                // If rollback succeeds, the original failure becomes the inner exception of
                // "rolled_back". If rollback throws, the journal records "recovery_needed" and
                // neither exception is carried.
                try { Rollback(work, journal); journal.Phase = "rolled_back"; WriteJson(journalPath, journal); }
                catch { journal.Phase = "recovery_needed"; WriteJson(journalPath, journal); throw new IOException("recovery_needed"); }
                throw new IOException("rolled_back", failure);
            }
        }

        /// <summary>
        /// Undoes records newest first, using the journal's Root rather than a caller's. An
        /// existing file already at Before is left alone. At After, it is restored from the backup
        /// once the backup hashes to Before. A new file is deleted only if it equals After, and an
        /// absent one is skipped. Any other content throws "recovery_needed", so files Commit never
        /// reached pass unchanged.
        /// </summary>
        public static void Rollback(string work, Journal journal)
        {
            foreach (var record in journal.Files.AsEnumerable().Reverse())
            {
                if (!Allowed(record.Name)) throw new InvalidDataException("path_invalid");
                string path = Under(journal.Root, record.Name); string current = File.Exists(path) ? HashFile(path) : null;
                if (record.Existed) { if (current == record.Before) continue; if (current != record.After) throw new IOException("recovery_needed"); string backup=Under(Path.Combine(work,"backup"),record.Name); if(HashFile(backup)!=record.Before) throw new IOException("recovery_needed"); AtomicCopy(backup,path); }
                else if (current != null) { if (current != record.After) throw new IOException("recovery_needed"); NoLinks(path); File.Delete(path); }
            }
        }

        /// <summary>
        /// Creates a randomly named 32-hex subfolder. SetAccessRuleProtection(true, false) drops
        /// inherited rules, leaving full control, inherited by children, only for the current user,
        /// LocalSystem and Administrators.
        /// </summary>
        public static string CreateWork(string parent)
        {
            NoLinks(parent); Directory.CreateDirectory(parent); string work = Under(parent, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work); var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false);
            var current=WindowsIdentity.GetCurrent().User; var local=new System.Security.Principal.SecurityIdentifier(WellKnownSidType.LocalSystemSid,null); var admins=new System.Security.Principal.SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
            foreach(var sid in new[]{current,local,admins}) security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            Directory.SetAccessControl(work,security); return work;
        }

        /// <summary>
        /// The build number decides only between equal versions: "1.2.0" build 5 beats "1.2.0"
        /// build 4, but any "1.3.0" beats both.
        /// </summary>
        public static bool IsNewer(string next, int nextBuild, string installed, int build)
        {
            int comparison = CompareVersion(next, installed);
            return comparison > 0 || (comparison == 0 && nextBuild > build);
        }

        /// <summary>
        /// Versions are major.minor.patch with 1–4 digits each and an optional tag; null or
        /// anything else throws. The numeric parts are compared first. A version without a tag
        /// outranks the same version with one, so "1.0.0-beta" against "1.0.0" gives -1. Tags
        /// compare as whole ordinal strings, so "rc.10" sorts before "rc.2". Only the sign of the
        /// result is meaningful.
        /// </summary>
        public static int CompareVersion(string a, string b)
        {
            const string pattern = @"^(\d{1,4})\.(\d{1,4})\.(\d{1,4})(?:-([A-Za-z0-9.-]{1,30}))?$";
            var left = Regex.Match(a ?? "", pattern); var right = Regex.Match(b ?? "", pattern);
            if (!left.Success || !right.Success) throw new FormatException("release_invalid");
            for (int part = 1; part <= 3; part++)
            {
                int comparison = int.Parse(left.Groups[part].Value).CompareTo(int.Parse(right.Groups[part].Value));
                if (comparison != 0) return comparison;
            }
            if (left.Groups[4].Success != right.Groups[4].Success) return left.Groups[4].Success ? -1 : 1;
            return string.Compare(left.Groups[4].Value, right.Groups[4].Value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tests the current process token's membership in the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator() { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }

    }

    public static class UpdateNetwork
    {
        /// <summary>
        /// Accepts only https to the single configured host, on the default port and without user
        /// info. Redirects are off, so a response cannot send the request elsewhere, and caching is
        /// disabled. TLS 1.2 is added only when SecurityProtocol is not SystemDefault (0), so the
        /// OS default is left untouched.
        /// </summary>
        static HttpWebRequest Request(string address)
        {
            var uri = new Uri(address); if (uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort || uri.UserInfo.Length > 0) throw new InvalidDataException("origin_invalid");
            if (ServicePointManager.SecurityProtocol != 0) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var r = (HttpWebRequest)WebRequest.Create(uri); r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.AllowAutoRedirect = false; r.UserAgent = "DalvaTra-updater"; r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); return r;
        }

        public static ReleaseInfo GetRelease()
        {
            var request = Request("https://updates.example/release.json");
            using (var response = (HttpWebResponse)request.GetResponse()) using (var input = response.GetResponseStream()) using (var body = new MemoryStream())
            {
                // ContentLength is -1 when unknown, which passes here. The read loop below
                // enforces the same 32 KiB cap on the bytes actually received.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 32768) throw new InvalidDataException("release_invalid");
                var buffer=new byte[4096]; int n; while((n=input.Read(buffer,0,buffer.Length))>0){body.Write(buffer,0,n); if(body.Length>32768) throw new InvalidDataException("release_invalid");} body.Position = 0;
                var release=(ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(body); release.Validate(); return release;
            }
        }

        /// <summary>
        /// The destination must not exist yet. Progress is a percentage of release.Bytes: 5 MiB of
        /// 20 MiB reports 25, and long arithmetic keeps total * 100 from overflowing. The hash is
        /// checked after the file is closed, and a mismatching file stays on disk.
        /// </summary>
        public static void Download(ReleaseInfo release, string destination, Action<int> progress)
        {
            release.Validate(); var request = Request(release.DownloadUrl);
            using (var response = (HttpWebResponse)request.GetResponse()) using (var input = response.GetResponseStream()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.Bytes)) throw new InvalidDataException("download_size");
                var buffer = new byte[65536]; long total = 0; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += n; if (total > release.Bytes) throw new InvalidDataException("download_size");
                    output.Write(buffer, 0, n); if (progress != null) progress((int)(total * 100 / release.Bytes));
                }
                if (total != release.Bytes) throw new InvalidDataException("download_size"); output.Flush(true);
            }
            if(!UpdateFiles.HashFile(destination).Equals(release.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("checksum");
        }
    }

    public static class UpdatePipe
    {
        /// <summary>
        /// Reads one byte at a time, waiting up to timeoutMs for each byte. Returns the text before
        /// the first '\n' without it, throwing if the stream ends or 80 bytes arrive without a
        /// newline.
        /// </summary>
        public static string Read(Stream stream, int timeoutMs)
        {
            var bytes = new System.Collections.Generic.List<byte>(); byte[] one = new byte[1];
            while (bytes.Count < 80)
            {
                var read = stream.BeginRead(one, 0, 1, null, null);
                using (read.AsyncWaitHandle) { if (!read.AsyncWaitHandle.WaitOne(timeoutMs)) throw new IOException("handshake_timeout"); if (stream.EndRead(read) != 1) throw new IOException("handshake_closed"); }
                if (one[0] == 10) return Encoding.ASCII.GetString(bytes.ToArray());
                bytes.Add(one[0]);
            }
            throw new IOException("handshake_invalid");
        }
        public static void Write(Stream stream, string value)
        {
            // Appends the '\n' that Read looks for. Encoding.ASCII turns any non-ASCII character
            // into '?'.
            var bytes=Encoding.ASCII.GetBytes(value + "\n"); stream.Write(bytes,0,bytes.Length); stream.Flush();
        }
    }
}
