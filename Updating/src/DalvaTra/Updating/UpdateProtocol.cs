/*
 * Fetches release metadata, downloads and verifies an update package, and installs it into a
 * program folder as a journaled transaction that can be rolled back. UpdateNetwork.GetRelease
 * yields a validated ReleaseInfo. Download streams the archive while checking its size and SHA-256
 * hash. UpdateFiles.Extract rechecks the archive, filters entries through Allowed and writes them
 * to a stage folder. Prepare backs up the live files and writes hashes to transaction.json, then
 * Commit copies the staged files over the live ones and undoes the changes on failure. UpdatePipe
 * exchanges newline-terminated ASCII lines over a stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvaTra.Updating
{
    /// <summary>
    /// Fields are public and filled by JSON deserialization, so Validate must run before they are
    /// trusted; DownloadUrl, Extract and GetRelease all call it.
    /// </summary>
    [DataContract]
    public sealed class ReleaseInfo
    {
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="build")] public int Build;
        [DataMember(Name="bytes")] public long Bytes;
        [DataMember(Name="sha256")] public string Hash;
        public void Validate()
        {
            // For example, "1.2.3" and "1.2.3-beta.1" pass and "12345.0.0" fails. Bytes must be
            // from 1 to 67,108,864 (64 MiB), and Hash must be 64 hex digits, the length of a
            // SHA-256 digest.
            if(!Regex.IsMatch(Version??"","^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}(?:-[A-Za-z0-9.-]{1,30})?$") || Build<1 || Bytes<1 || Bytes>64L*1024*1024 || !Regex.IsMatch(Hash??"","^[a-fA-F0-9]{64}$")) throw new InvalidDataException("release_invalid");
        }
        /// <summary>
        /// Validate runs first, so only digits, letters, dots and hyphens from Version reach the
        /// URL.
        /// </summary>
        public string DownloadUrl { get { Validate(); return "https://dalvatra.example/downloads/DalvaTra-"+Version+".zip?build="+Build; } }
    }

    [DataContract] public sealed class UpdateJob {
        [DataMember] public string Root;
        [DataMember] public int ParentId;
        [DataMember] public long ParentStart;
        [DataMember] public string UserSid;
        [DataMember] public string Pipe;
        [DataMember] public ReleaseInfo Release;
        [DataMember] public string InstalledVersion;
        [DataMember] public int InstalledBuild;
    }

    [DataContract] public sealed class UpdateResult
    {
        [DataMember] public string Status;
        [DataMember] public string Code;
        [DataMember] public string Version;
        [DataMember] public int Build;
        [DataMember] public string At;
    }

    /// <summary>
    /// Before is the live file's hash before install (null if it did not exist) and After is the
    /// staged file's hash. Journal.Phase moves through backing_up, prepared, installing, then
    /// complete, rolled_back or recovery_needed.
    /// </summary>
    [DataContract] public sealed class FileRecord { [DataMember] public string Name; [DataMember] public bool Existed; [DataMember] public string Before; [DataMember] public string After; }
    [DataContract] public sealed class Journal { [DataMember] public string Root; [DataMember] public string Phase; [DataMember] public System.Collections.Generic.List<FileRecord> Files; }
    public static class UpdateFiles
    {
        /// <summary>
        /// Files over 1 MiB are rejected before any deserialization is attempted.
        /// </summary>
        public static T ReadJson<T>(string path)
        {
            using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                if(f.Length>1024*1024) throw new InvalidDataException("metadata_invalid");
                var s=new DataContractJsonSerializer(typeof(T));
                return (T)s.ReadObject(f);
            }
        }
        /// <summary>
        /// The value goes to path+".tmp" first and is then swapped in, so a reader sees either the
        /// old or the new complete file, never a partly written one.
        /// </summary>
        public static void WriteJson<T>(string path,T value)
        {
            var tmp=path+".tmp";
            using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                var s=new DataContractJsonSerializer(typeof(T));
                s.WriteObject(f,value);
                // Flush(true) pushes the data to disk before the swap, so a crash cannot leave a
                // replaced but empty file.
                f.Flush(true);
            }
            if(File.Exists(path)) File.Replace(tmp,path,null);
            else File.Move(tmp,path);
        }
        public static string HashFile(string file)
        {
            using(var f=File.OpenRead(file)) return HashStream(f);
        }
        /// <summary>
        /// Hashes from the stream's current position to its end, which is why Extract rewinds
        /// afterwards. Output is 64 lowercase hex characters without dashes.
        /// </summary>
        public static string HashStream(Stream s)
        {
            using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// A separator is appended to root so that "C:\App" cannot match "C:\AppX\...". For
        /// example, relative "../x" under "C:\App" resolves to "C:\x", which lacks the "C:\App\"
        /// prefix and throws.
        /// </summary>
        public static string Under(string root,string relative)
        {
            var r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            var full=Path.GetFullPath(Path.Combine(r,relative.Replace('/',Path.DirectorySeparatorChar)));
            if(!full.StartsWith(r,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("path_invalid");
            NoLinks(full); return full;
        }
        public static void NoLinks(string path)
        {
            // Walks from the full path up to the drive root; GetDirectoryName returns null at the
            // root, which ends the loop.
            for(string p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))
            {
                // Any existing component that is a reparse point, such as a symbolic link or
                // junction, rejects the whole path.
                if((Directory.Exists(p)||File.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("linked_path");
            }
        }
        /// <summary>
        /// Whitelist of package entry names, which use forward slashes. Anything not matched
        /// explicitly returns false.
        /// </summary>
        public static bool Allowed(string name)
        {
            // Colons would allow drive letters or alternate data streams. Backslashes and a
            // leading slash would escape the forward-slash layout.
            if(string.IsNullOrEmpty(name)||name.Length>220||name.Contains("\\")||name.Contains(":")||name.StartsWith("/")) return false;
            var parts=name.Split('/');
            // Rejects empty segments such as "a//b", dot segments, control characters and trailing
            // dots or spaces, which Windows strips from file names.
            foreach(var p in parts) if(p==""||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.Any(c=>c<32)) return false;
            if(name=="User.DalvaTra.dll"||name=="DalvaTra.Updater.exe"||name=="READ-ME.txt") return true;
            if(name=="DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson"||name=="DashTemplates/DalvaTra - Wheel/Preview.png") return true;
            if(!name.StartsWith("DalvaTra/",StringComparison.Ordinal)) return false;
            string tail=name.Substring("DalvaTra/".Length);
            // Under DalvaTra/, nested paths must start with assets/, fonts/ or car-brand-icons/.
            // For example, "DalvaTra/x/y.js" is refused and "DalvaTra/assets/a/b.png" is accepted.
            if(tail.IndexOf('/')>=0 && !new[]{"assets/","fonts/","car-brand-icons/"}.Any(p=>tail.StartsWith(p,StringComparison.Ordinal))) return false;
            string ext=Path.GetExtension(tail).ToLowerInvariant();
            if(!new[]{".html",".js",".css",".svg",".png",".jpg",".jpeg",".webp",".ttf",".woff",".woff2",".json",".txt"}.Contains(ext)) return false;
            // Windows reserved device names are refused as any segment, with or without an
            // extension, so "aux.js" is refused.
            if(Regex.IsMatch(tail,"(?i)(^|/)(?:con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)")) return false;
            // The only top-level JSON file allowed is defaults.json.
            if(tail.IndexOf('/')<0&&ext==".json"&&tail!="defaults.json") return false;
            // This is a substring match, so "DalvaTra/assets/mysettings.png" is also refused.
            if(Regex.IsMatch(tail,"(?i)(settings|validlaps|\\.log$|update-result|\\.part$|\\.tmp$)")) return false;
            return true;
        }
        /// <summary>
        /// Returns the entry names in archive order. FileMode.CreateNew means the stage folder must
        /// not already hold any of these files.
        /// </summary>
        public static System.Collections.Generic.List<string> Extract(string archive,string stage,ReleaseInfo release)
        {
            release.Validate(); NoLinks(stage); Directory.CreateDirectory(stage);
            using(var input=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // The size and hash are checked again on the stream that is actually unpacked, not
                // only on the earlier download.
                if(input.Length!=release.Bytes || !HashStream(input).Equals(release.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("checksum");
                input.Position=0; using(var zip=new ZipArchive(input,ZipArchiveMode.Read))
                {
                    if(zip.Entries.Count>2000) throw new InvalidDataException("package_invalid");
                    var names=new System.Collections.Generic.List<string>(); var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
                    foreach(var e in zip.Entries)
                    {
                        if(e.FullName.EndsWith("/")) throw new InvalidDataException("package_directory");
                        // seen ignores case, so "a.js" and "A.JS" count as duplicates, as they
                        // would collide on disk. The upper 16 bits of ExternalAttributes hold a
                        // Unix mode, and type 0xA000 marks a symbolic link.
                        if(!Allowed(e.FullName)||!seen.Add(e.FullName)||e.Length>32*1024*1024||(((e.ExternalAttributes>>16)&0xF000)==0xA000)) throw new InvalidDataException("package_invalid");
                        // Uses the declared uncompressed sizes, with a limit of 256 MiB in total.
                        total+=e.Length; if(total>256L*1024*1024) throw new InvalidDataException("package_size"); names.Add(e.FullName);
                    }
                    foreach(var required in new[]{"User.DalvaTra.dll","DalvaTra.Updater.exe","DalvaTra/config.html","DalvaTra/dashboard.html","DalvaTra/defaults.json","DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson"}) if(!seen.Contains(required)) throw new InvalidDataException("package_incomplete");
                    // Writing starts only after every entry has passed validation, so a rejected
                    // package leaves nothing in the stage folder.
                    foreach(var e in zip.Entries)
                    {
                        var dest=Under(stage,e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using(var r=e.Open()) using(var w=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                        {
                            var b=new byte[65536]; long copied=0; int n;
                            // Counts the bytes actually inflated against the declared Length, so
                            // an entry that expands beyond its header stops early.
                            while((n=r.Read(b,0,b.Length))>0){copied+=n; if(copied>e.Length) throw new InvalidDataException("package_size"); w.Write(b,0,n);}
                            if(copied!=e.Length) throw new InvalidDataException("package_size"); w.Flush(true);
                        }
                    }
                    return names;
                }
            }
        }
        /// <summary>
        /// The temporary file sits in the destination's folder, so the final Replace or Move stays
        /// on one volume. The finally block removes it if anything failed.
        /// </summary>
        public static void AtomicCopy(string source,string destination)
        {
            NoLinks(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination)); var tmp=Path.Combine(Path.GetDirectoryName(destination),".ll-"+Guid.NewGuid().ToString("N"));
            // The temporary file is opened only to flush its contents to disk before it replaces
            // the destination.
            try{File.Copy(source,tmp,false); using(var r=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) r.Flush(true); if(File.Exists(destination)) File.Replace(tmp,destination,null); else File.Move(tmp,destination);}
            finally{if(File.Exists(tmp)){NoLinks(tmp);File.Delete(tmp);}}
        }
        /// <summary>
        /// READ-ME.txt is left out of the journal and is never installed, but it still counts in
        /// the space estimate. For example, 10 MiB staged needs 42 MiB free. Phase becomes
        /// "prepared" only at the end, so Commit refuses a half-prepared work folder.
        /// </summary>
        public static void Prepare(string root,string stage,string work,System.Collections.Generic.List<string> names)
        {
            NoLinks(root); NoLinks(work); var journal=new Journal{Root=Path.GetFullPath(root),Phase="backing_up",Files=new System.Collections.Generic.List<FileRecord>()};
            foreach(var name in names.Where(n=>n!="READ-ME.txt"))
            {
                if(!Allowed(name)) throw new InvalidDataException("path_invalid"); string live=Under(root,name),next=Under(stage,name); bool existed=File.Exists(live);
                var r=new FileRecord{Name=name,Existed=existed,Before=existed?HashFile(live):null,After=HashFile(next)};
                // With overwrite set to false, the backup folder must start empty, as it does
                // under a fresh CreateWork folder.
                if(existed){var backup=Under(Path.Combine(work,"backup"),name); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(live,backup,false); if(HashFile(backup)!=r.Before) throw new IOException("backup_failed");}
                journal.Files.Add(r);
            }
            var path=Path.Combine(work,"transaction.json"); long required=names.Sum(n=>new FileInfo(Under(stage,n)).Length)+32L*1024*1024;
            if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace<required) throw new IOException("disk_space");
            journal.Phase="prepared"; WriteJson(path,journal);
        }
        public static void Apply(string root,string stage,string work,System.Collections.Generic.List<string> names,Action<int> afterFile=null)
        {
            Prepare(root,stage,work,names);
            Commit(root,stage,work,afterFile);
        }
        /// <summary>
        /// The journal is reread from disk, so Commit can run in a different process from Prepare.
        /// Root must equal the recorded full path exactly.
        /// </summary>
        public static void Commit(string root,string stage,string work,Action<int> afterFile=null)
        {
            var path=Path.Combine(work,"transaction.json");
            var journal=ReadJson<Journal>(path);
            if(journal.Root!=Path.GetFullPath(root)||journal.Phase!="prepared") throw new InvalidDataException("job_invalid");
            // "installing" is saved before any live file is touched, so an interrupted run is
            // visible on disk.
            journal.Phase="installing"; WriteJson(path,journal);
            try
            {
                int n=0;
                foreach(var r in journal.Files)
                {
                    // Checks that the staged file still matches its hash and that the live file is
                    // still in its recorded state. Any outside change aborts the commit and
                    // triggers rollback.
                    string live=Under(root,r.Name),next=Under(stage,r.Name); if(HashFile(next)!=r.After) throw new IOException("stage_changed");
                    if(r.Existed){if(!File.Exists(live)||HashFile(live)!=r.Before) throw new IOException("destination_changed");} else if(File.Exists(live)) throw new IOException("destination_changed");
                    // afterFile receives the 1-based count of files installed so far.
                    AtomicCopy(next,live); if(HashFile(live)!=r.After) throw new IOException("install_verification"); if(afterFile!=null) afterFile(++n);
                }
                journal.Phase="complete"; WriteJson(path,journal);
            }
            catch(Exception ex)
            {
                // If rollback itself throws, the phase is saved as recovery_needed and that error
                // replaces the original. Otherwise the original error becomes the inner exception.
                try{Rollback(work,journal);journal.Phase="rolled_back";WriteJson(path,journal);}
                catch{journal.Phase="recovery_needed";WriteJson(path,journal); throw new IOException("recovery_needed");}
                throw new IOException("rolled_back",ex);
            }
        }
        /// <summary>
        /// Goes through the files in reverse order. A file already back at Before is left alone. A
        /// file at After is restored from its verified backup, or deleted if it was new. Any other
        /// state throws recovery_needed. Names are rechecked because the journal may have been read
        /// from disk.
        /// </summary>
        public static void Rollback(string work,Journal journal)
        {
            foreach(var r in journal.Files.AsEnumerable().Reverse())
            {
                if(!Allowed(r.Name)) throw new InvalidDataException("path_invalid");
                string live=Under(journal.Root,r.Name); string now=File.Exists(live)?HashFile(live):null;
                if(r.Existed)
                {
                    if(now!=r.Before){ if(now!=r.After) throw new IOException("recovery_needed"); var backup=Under(Path.Combine(work,"backup"),r.Name); if(HashFile(backup)!=r.Before) throw new IOException("recovery_needed"); AtomicCopy(backup,live);}
                }
                else if(now!=null){ if(now!=r.After) throw new IOException("recovery_needed"); NoLinks(live); File.Delete(live);}
            }
        }
        /// <summary>
        /// Creates a fresh GUID-named folder. Inherited rules are dropped, and full control is
        /// granted only to the current user, SYSTEM and Administrators, passed on to everything
        /// created inside.
        /// </summary>
        public static string CreateWork(string parent)
        {
            NoLinks(parent); Directory.CreateDirectory(parent); string name=Guid.NewGuid().ToString("N"); string path=Under(parent,name); Directory.CreateDirectory(path);
            var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false);
            var user=WindowsIdentity.GetCurrent().User; foreach(var sid in new[]{user,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}) security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            Directory.SetAccessControl(path,security); return path;
        }
        /// <summary>
        /// For example, 1.2.3 build 5 against installed 1.2.3 build 4 is newer, and any higher
        /// version wins whatever the build.
        /// </summary>
        public static bool IsNewer(string next,int nextBuild,string installed,int build)
        {
            int cmp=CompareVersion(next,installed);
            return cmp>0||(cmp==0&&nextBuild>build);
        }
        /// <summary>
        /// Components compare numerically, so 1.10.0 is higher than 1.9.0. A prerelease sorts
        /// before its release, so 1.2.3-beta is lower than 1.2.3. Suffixes compare by ordinal, so
        /// "beta.10" is lower than "beta.9".
        /// </summary>
        public static int CompareVersion(string a,string b)
        {
            string pattern="^(\\d{1,4})\\.(\\d{1,4})\\.(\\d{1,4})(?:-([A-Za-z0-9.-]{1,30}))?$";
            var av=Regex.Match(a??"",pattern); var bv=Regex.Match(b??"",pattern);
            if(!av.Success||!bv.Success) throw new FormatException("release_invalid");
            for(int i=1;i<=3;i++)
            {
                int cmp=int.Parse(av.Groups[i].Value).CompareTo(int.Parse(bv.Groups[i].Value));
                if(cmp!=0) return cmp;
            }
            bool ap=av.Groups[4].Success,bp=bv.Groups[4].Success;
            if(ap!=bp) return ap?-1:1;
            return string.Compare(av.Groups[4].Value,bv.Groups[4].Value,StringComparison.Ordinal);
        }
        /// <summary>
        /// Under UAC, an administrator's non-elevated token is not in the role, so this returns
        /// false until the process is elevated.
        /// </summary>
        public static bool IsAdministrator()
        {
            var principal=new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static class UpdateNetwork
    {
        /// <summary>
        /// Only HTTPS to the one fixed host on its default port, without user info, is accepted.
        /// Redirects are off, so every response comes from that host. Timeouts are 15 seconds and
        /// caching is off.
        /// </summary>
        private static HttpWebRequest Request(string url)
        {
            var uri=new Uri(url); if(uri.Scheme!="https"||uri.Host!="dalvatra.example"||!uri.IsDefaultPort||uri.UserInfo.Length>0) throw new InvalidDataException("origin_invalid");
            // A value of 0 means the system default, which is left alone. Otherwise TLS 1.2 is
            // added to the enabled protocols.
            if((int)ServicePointManager.SecurityProtocol!=0) ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            var req=(HttpWebRequest)WebRequest.Create(uri); req.Timeout=15000; req.ReadWriteTimeout=15000; req.AllowAutoRedirect=false;
            req.UserAgent="DalvaTra-updater"; req.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); return req;
        }
        public static ReleaseInfo GetRelease()
        {
            var req=Request("https://dalvatra.example/release.json");
            using(var response=(HttpWebResponse)req.GetResponse()) using(var stream=response.GetResponseStream()) using(var memory=new MemoryStream())
            {
                // ContentLength can be -1 when unknown, so the body is also counted as it is read.
                if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>32768) throw new InvalidDataException("release_invalid");
                var b=new byte[4096]; int n; while((n=stream.Read(b,0,b.Length))>0){memory.Write(b,0,n); if(memory.Length>32768) throw new InvalidDataException("release_invalid");}
                memory.Position=0; var info=(ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(memory); info.Validate(); return info;
            }
        }
        public static void Download(ReleaseInfo release,string destination,Action<int> progress)
        {
            // FileMode.CreateNew means destination must not exist yet. ContentLength is compared
            // only when the server reports it.
            release.Validate(); var req=Request(release.DownloadUrl);
            using(var response=(HttpWebResponse)req.GetResponse()) using(var input=response.GetResponseStream()) using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=release.Bytes)) throw new InvalidDataException("download_size");
                var b=new byte[65536]; long total=0; int n;
                // Progress is a percentage, so 32 MiB received of 64 MiB reports 50.
                while((n=input.Read(b,0,b.Length))>0){total+=n; if(total>release.Bytes) throw new InvalidDataException("download_size"); output.Write(b,0,n); if(progress!=null)progress((int)(total*100/release.Bytes));}
                if(total!=release.Bytes) throw new InvalidDataException("download_size"); output.Flush(true);
            }
            // The hash is checked after the file is closed, reading back what actually reached
            // disk.
            if(!UpdateFiles.HashFile(destination).Equals(release.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("checksum");
        }
    }

    public static class UpdatePipe
    {
        /// <summary>
        /// Reads one byte at a time until a line feed (10) and returns the ASCII text without it.
        /// Each byte waits up to timeoutMs, and 80 bytes without a newline throws
        /// handshake_invalid.
        /// </summary>
        public static string Read(System.IO.Stream stream,int timeoutMs)
        {
            var bytes=new System.Collections.Generic.List<byte>(); var one=new byte[1]; while(bytes.Count<80)
            {
                var read=stream.BeginRead(one,0,1,null,null);
                // EndRead returning 0 means the other end closed the stream.
                using(read.AsyncWaitHandle) { if(!read.AsyncWaitHandle.WaitOne(timeoutMs)) throw new IOException("handshake_timeout"); if(stream.EndRead(read)!=1) throw new IOException("handshake_closed"); }
                if(one[0]==10)return Encoding.ASCII.GetString(bytes.ToArray()); bytes.Add(one[0]);
            }
            throw new IOException("handshake_invalid");
        }
        /// <summary>
        /// Appends the line feed that Read expects and flushes, so the peer receives the line at
        /// once.
        /// </summary>
        public static void Write(System.IO.Stream stream,string value){var b=Encoding.ASCII.GetBytes(value+"\n"); stream.Write(b,0,b.Length); stream.Flush();}
    }
}
