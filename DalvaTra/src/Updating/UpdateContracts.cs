/*
 * Data contracts for the update job. ReleaseInfo describes a published package and validates it
 * before building its download address, and UpdateJob is what the app writes to job.json.
 * UpdateResult carries a job's status, error code, version, build and time. FileRecord keeps a
 * file's name, whether it existed, and its before and after values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
namespace DalvaTra.Updating {
    [DataContract]
    public sealed class ReleaseInfo {
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="build")] public int Build;
        [DataMember(Name="bytes")] public long Bytes;
        [DataMember(Name="sha256")] public string Hash;
        /// <summary>
        /// Rejects a version outside the pattern UpdateNotice.Compare accepts, a build below 1, a
        /// size outside 1 byte to 64 MiB, or a hash that is not 64 hex characters; each case throws
        /// release_invalid.
        /// </summary>
        public void Validate() {
            if (!Regex.IsMatch(Version ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}(?:-[A-Za-z0-9.-]{1,30})?$") ||
                Build < 1 || Bytes < 1 || Bytes > 64L * 1024 * 1024 ||
                !Regex.IsMatch(Hash ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("release_invalid");
        }
        /// <summary>
        /// Validates on every read, so an invalid release never yields a download address.
        /// </summary>
        public string DownloadUrl { get { Validate(); return "https://updates.example/downloads/DalvaTra-" + Version + ".zip?build=" + Build; } }
    }
    [DataContract] public sealed class UpdateJob {
        [DataMember]public string Root;
        [DataMember] public int ParentId;
        [DataMember] public long ParentStart;
        [DataMember] public string UserSid;
        [DataMember] public string Pipe;
        [DataMember] public ReleaseInfo Release;
        [DataMember] public string InstalledVersion;
        [DataMember] public int InstalledBuild;
    }
    [DataContract] public sealed class UpdateResult {
        [DataMember] public string Status, Code, Version, At; [DataMember] public int Build;
    }
    [DataContract] public sealed class FileRecord {
        [DataMember] public string Name; [DataMember] public bool Existed;
        [DataMember] public string Before, After;
    }
}
