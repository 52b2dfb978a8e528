using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Forms;
using DalvaTra.Updating;
/// <summary>
/// Runs the update only if every check passes. The exe must sit in the job folder as
/// DalvaTra.Updater.exe and hash-match the copy under root. The parent must match by start ticks and
/// path, so a reused process id fails. The live release must equal the job's release. active turns
/// true only once the parent has exited, so the catch block reopens SimHub only after it was
/// actually closed.
/// </summary>
internal static class Program{[STAThread]private static int Main(string[] args){string work=null,root=null;UpdateJob job=null;var active=false;var restart=true;var complete=false;try{if(args.Length!=2||args[0]!="--job")throw new InvalidDataException("arguments_invalid");var file=Path.GetFullPath(args[1]);work=Path.GetDirectoryName(file);if(Path.GetFileName(file)!="job.json")throw new InvalidDataException("job_invalid");UpdateFiles.NoLinks(work);job=UpdateFiles.ReadJson<UpdateJob>(file);job.Release.Validate();root=Path.GetFullPath(job.Root).TrimEnd(Path.DirectorySeparatorChar);if(job.UserSid!=WindowsIdentity.GetCurrent().User.Value)throw new IOException("different_user");var self=Process.GetCurrentProcess().MainModule.FileName;if(!self.Equals(Path.Combine(work,"DalvaTra.Updater.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("helper_invalid");if(!UpdateFiles.HashFile(self).Equals(UpdateFiles.HashFile(UpdateFiles.Under(root,"DalvaTra.Updater.exe")),StringComparison.OrdinalIgnoreCase))throw new IOException("helper_invalid");if(!System.Text.RegularExpressions.Regex.IsMatch(job.Pipe??"","^DalvaTraUpdate-[a-f0-9]{32}$"))throw new InvalidDataException("job_invalid");var parent=Process.GetProcessById(job.ParentId);try{if(parent.StartTime.ToUniversalTime().Ticks!=job.ParentStart||!parent.MainModule.FileName.Equals(Path.Combine(root,"SimHubWPF.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("parent_changed");var release=UpdateNetwork.GetRelease();if(release.Version!=job.Release.Version||release.Build!=job.Release.Build||release.Hash!=job.Release.Hash||release.Bytes!=job.Release.Bytes)throw new IOException("release_changed");if(!UpdateFiles.IsNewer(release.Version,release.Build,job.InstalledVersion,job.InstalledBuild))throw new InvalidDataException("no_update");var zip=Path.Combine(work,"package.zip");var stage=Path.Combine(work,"stage");var include=UpdateFiles.Extract(zip,stage,release);UpdateFiles.Prepare(root,stage,work,include);using(var pipe=new NamedPipeClientStream(".",job.Pipe,PipeDirection.InOut,PipeOptions.Asynchronous)){pipe.Connect(90000);UpdatePipe.Write(pipe,"READY");var reply=UpdatePipe.Read(pipe,30000);if(reply!="GO")throw new IOException(reply=="SAVE_FAILED"?"save_failed":"cancelled");}Result(work,job,"restarting","");using(Process.Start(new ProcessStartInfo(Path.Combine(root,"SimHubWPF.exe"),"-exit"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root})){}if(!parent.WaitForExit(60000))throw new IOException("close_failed");active=true;}finally{parent.Dispose();}
// A SimHubWPF started from the same root after the parent exited would hold the files, so stop
// before any file is replaced.
foreach(var p in Process.GetProcessesByName("SimHubWPF"))using(p)if(p.MainModule.FileName.Equals(Path.Combine(root,"SimHubWPF.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("simhub_reopened");
// recovery_needed keeps SimHub closed. A failed status write is swallowed so the reopen attempt
// still runs. A finished install keeps complete. restart_failed is never written to result.json
// because the status was already recorded.
Result(work,job,"installing","");UpdateFiles.Commit(root,Path.Combine(work,"stage"),work,null);Result(work,job,"complete","");complete=true;StartSimHub(root);return 0;}catch(Exception e){var code=Known(e);if(code=="recovery_needed")restart=false;try{if(work!=null&&job!=null&&!complete)Result(work,job,"failed",code);}catch{}if(active&&restart&&root!=null){try{StartSimHub(root);}catch{code="restart_failed";}}if(code=="recovery_needed"||code=="restart_failed")MessageBox.Show(code=="recovery_needed"?"DalvaTra could not restore all files. Your settings were not modified. Keep SimHub closed and contact support@vendor.example. The update backup is retained.":"The update finished, but SimHub could not reopen. Open SimHub normally.","DalvaTra update",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}}
/// <summary>
/// Only the listed messages pass through as codes. Any other message becomes a type-based code or
/// install_failed.
/// </summary>
private static string Known(Exception e){var known=new[]{"arguments_invalid","job_invalid","different_user","helper_invalid","parent_changed","release_changed","no_update","checksum","package_invalid","package_incomplete","package_size","package_directory","path_invalid","linked_path","save_failed","cancelled","close_failed","simhub_reopened","backup_failed","disk_space","stage_changed","destination_changed","rolled_back","recovery_needed","handshake_timeout","handshake_closed","handshake_invalid"};if(Array.IndexOf(known,e.Message)>=0)return e.Message;if(e is UnauthorizedAccessException)return "permission_denied";if(e is System.Net.WebException)return "network";return "install_failed";}
/// <summary>
/// At is UTC in round-trip ("o") format.
/// </summary>
private static void Result(string work,UpdateJob job,string status,string code){UpdateFiles.WriteJson(Path.Combine(work,"result.json"),new UpdateResult{Status=status,Code=code,Version=job.Release.Version,Build=job.Release.Build,At=DateTime.UtcNow.ToString("o")});}
private static void StartSimHub(string root){Process.Start(new ProcessStartInfo(Path.Combine(root,"SimHubWPF.exe"),"-restore"){UseShellExecute=true,WorkingDirectory=root});}}
