/*
 * Runs a SimHub plugin that reads game telemetry, feeds it to an Engine, and serves the results
 * and a configuration page through a LocalServer on 127.0.0.1. Init loads defaults, then the saved
 * settings, lap references and car names, and wires up actions, exported properties, the server, a
 * save timer and the update checker. DataUpdate, Handle, Action and the timer all share one lock
 * (sync) over config, cars, the left/right selection, focus and the dirty flag. Settings changes
 * made over HTTP go through Validate before they replace config. End sets disposed under that
 * lock, so later timer ticks and telemetry frames do nothing, and then releases resources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using GameReaderCommon;

namespace DalvaTra {
 [PluginName("DalvaTra"), PluginAuthor("DalvaTra"), PluginDescription("DalvaTra iRacing wheel dashboard and configurator. Local test build 0.1.0.")]
 public class DalvaTraPlugin:IDataPlugin,IWPFSettingsV2 {
  public const string Version="0.1.0-test";
  public const int BuildRevision=6;
  readonly UpdateNotice notice=new UpdateNotice(Version,BuildRevision,null);
  UpdateInstall install;
  public PluginManager PluginManager{get;set;}
  public string LeftMenuTitle{get{return "DalvaTra";}}
  public ImageSource PictureIcon{get{return icon;}}
  static readonly ImageSource icon=Create();
  /// <summary>
  /// Builds the 24x24 menu icon from two path shapes that get the same shear but different
  /// horizontal offsets. The group is scaled so its larger side is 21 units and then centred, so
  /// the offset is (24 - size*scale)/2 minus the shifted origin. The transparent 24x24 rectangle
  /// keeps the image bounds at the full square. Freezing lets the static image be used from any
  /// thread.
  /// </summary>
  static ImageSource Create(){
   Geometry a=Geometry.Parse("M0 0H6.6674V17.6316C6.6674 23.8529 11.5715 28.8962 17.621 28.8962H37.6232V35.753H0V0Z").Clone();
   Geometry b=Geometry.Parse("M0 0H6.6674V15.1828H24.2884V22.0395H4.28619C1.91902 22.0395 0 20.066 0 17.6316V0Z").Clone();
   double skew=-Math.Tan(3*Math.PI/40);
   a.Transform=new MatrixTransform(1,0,skew,1,8.58,0);
   b.Transform=new MatrixTransform(1,0,skew,1,22.8,0);
   var fill=new SolidColorBrush(Color.FromRgb(0xF2,0xF2,0xED));
   var drawing=new DrawingGroup();
   drawing.Children.Add(new GeometryDrawing(fill,null,a));
   drawing.Children.Add(new GeometryDrawing(fill,null,b));
   Rect box=drawing.Bounds; double scale=21.0/Math.Max(box.Width,box.Height);
   drawing.Transform=new MatrixTransform(scale,0,0,scale,(24-box.Width*scale)/2-box.X*scale,(24-box.Height*scale)/2-box.Y*scale);
   var collection=new DrawingGroup();
   collection.Children.Add(new GeometryDrawing(Brushes.Transparent,null,new RectangleGeometry(new Rect(0,0,24,24))));
   collection.Children.Add(drawing); collection.Freeze();
   var image=new DrawingImage(collection); image.Freeze(); return image;
  }
  readonly object sync=new object();
  readonly Engine engine=new Engine();
  readonly Stopwatch clock=Stopwatch.StartNew();
  /// <summary>
  /// Starts far in the past so that the first DataUpdate always passes the 45 ms throttle.
  /// </summary>
  double last=-999;
  /// <summary>
  /// cars maps a car ID to the car name read from telemetry, and it is saved separately from
  /// config.
  /// </summary>
  JObject config, cars=new JObject();
  string folder, file, history, carFile;
  LocalServer server;
  Timer timer;
  bool disposed, dirty, focus;
  string diagnostic="";
  /// <summary>
  /// Goes up whenever config changes or a new car is recorded, so clients can tell that their copy
  /// is stale.
  /// </summary>
  int revision=1;
  string left="", right="";
  /// <summary>
  /// defaults.json must exist and parse, or Init throws. A saved file that cannot be read or fails
  /// Validate leaves the defaults in place and sets diagnostic.
  /// </summary>
  public void Init(PluginManager manager){
   PluginManager=manager;
   folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalvaTra");
   file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"PluginsData","Common","DalvaTra.Settings.json");
   history=Path.Combine(Path.GetDirectoryName(file),"DalvaTra.ValidLaps.json");
   carFile=Path.Combine(Path.GetDirectoryName(file),"DalvaTra.Cars.json");
   config=JObject.Parse(File.ReadAllText(Path.Combine(folder,"defaults.json")));
   // Saved settings go through the same Validate as HTTP posts, so anything invalid on disk falls
   // back to the defaults.
   if(File.Exists(file)){ try{config=Validate(JObject.Parse(File.ReadAllText(file)));}catch(Exception x){diagnostic="Saved configuration could not be read: "+x.Message;} }
   if(File.Exists(history)){ try{engine.Historical=JObject.Parse(File.ReadAllText(history));}catch{diagnostic="Previous lap references unavailable.";} }
   if(File.Exists(carFile)){ try{cars=JObject.Parse(File.ReadAllText(carFile));}catch{} }
   engine.SaveHistory=SaveHistory;
   // Historical laps are looked up under the user's Documents folder in iRacing\lapfiles, using
   // the reference driver, car and track chosen in the selection.
   engine.LoadHistorical=delegate(JObject selected){return HistoricalLapFile.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"iRacing","lapfiles"),(int)Values.Num(selected["referenceDriverId"],0),Values.S(selected["referenceCarPath"]),Values.S(selected["referenceTrackPath"]));};
   ResetSelected();
   manager.InputToActionTriggered+=new PluginManager.InputToActionTriggeredDelegate(OnNativeAction);
   this.AddAction("NextLeft",delegate(PluginManager plugin,string name){Action("A");});
   this.AddAction("NextRight",delegate(PluginManager plugin,string name){Action("B");});
   this.AddAction("ToggleFocus",delegate(PluginManager plugin,string name){Action("C");});
   this.AttachDelegate("Version",delegate(){return Version;});
   this.AttachDelegate("Status",delegate(){return diagnostic.Length>0?diagnostic:Values.S(engine.State["connection"]);});
   this.AttachDelegate("LastAction",delegate(){return currentAction;});
   // A server that fails to start is not fatal; the error becomes the Status property and is
   // logged.
   try{server=new LocalServer(folder,Handle);server.Start();}catch(Exception x){diagnostic="DalvaTra local display could not start: "+x.Message;Log(diagnostic);}
   // First tick after 1 s, then every 2 s. It writes only when something is dirty, so a failed
   // Save is retried on the next tick.
   timer=new Timer(delegate(object sender){lock(sync){if(disposed)return; if(dirty)Save();}},null,1000,2000);
   // The installer gets TrySave so it can flush pending settings before a restart.
   install=new UpdateInstall(notice,AppDomain.CurrentDomain.BaseDirectory,Version,BuildRevision,delegate(){return TrySave();});
   notice.Start();
   Log("Started "+Version+"; UI http://127.0.0.1:"+LocalServer.Port+"/config.html");
  }
  /// <summary>
  /// Logging is best effort: any write failure is swallowed.
  /// </summary>
  void Log(string line){try{File.AppendAllText(Path.Combine(folder,"DalvaTra.log"),DateTime.Now.ToString("s")+" "+line+Environment.NewLine);}catch{}}
  string currentAction="";
  /// <summary>
  /// Accepts SimHub action names ending in ActionA/B/C, either bare or after a '.' or '_'. For
  /// example "DalvaTra.ActionB" triggers "B".
  /// </summary>
  public void OnNativeAction(string input,string action){
   if(string.IsNullOrEmpty(action))return;
   foreach(string mapped in new string[]{"A","B","C"})
    if(action=="Action"+mapped||action.EndsWith(".Action"+mapped,StringComparison.Ordinal)||action.EndsWith("_Action"+mapped,StringComparison.Ordinal)){Action(mapped);break;}
  }
  /// <summary>
  /// C toggles focus. A and B cycle the left or right module only while focus is off. The lock is
  /// re-entrant, so Handle can call this while it already holds sync.
  /// </summary>
  public void Action(string action){
   lock(sync){
    if(action=="C") focus=!focus;
    else if(!focus && (action=="A"||action=="B")){
     string side=action=="A"?"left":"right";
     string current=side=="left"?left:right;
     var active=((JArray)config["global"]["modules"][side]["active"]).Values<string>().ToList();
     // IndexOf gives -1 when the current module is not active, so the cycle restarts at the first
     // entry. With active [track, relative] and current relative, (1+1)%2 = 0 selects track.
     string next=active.Count==0?"":active[( active.IndexOf(current)+1)%active.Count];
     if(side=="left")left=next; else right=next;
    }
    currentAction=action; Log("Action "+action+" Focus="+focus);
   }
  }
  void ResetSelected(){
   left=Values.S(config["global"]["modules"]["left"]["default"]); right=Values.S(config["global"]["modules"]["right"]["default"]);
  }
  /// <summary>
  /// Builds a fresh copy from defaults.json and copies in only the settings keys that the defaults
  /// already have, after checking their types. Unknown keys are dropped, and any failure throws
  /// ArgumentException with a message for the user.
  /// </summary>
  public JObject Validate(JObject incoming){
   JObject next=JObject.Parse(File.ReadAllText(Path.Combine(folder,"defaults.json")));
   if(Values.Num(incoming["schema"],0)!=1) throw new ArgumentException("Invalid configuration version.");
   JObject settings=incoming["global"]==null?null:incoming["global"]["settings"] as JObject;
   if(settings==null)throw new ArgumentException("Settings missing.");
   foreach(JProperty p in ((JObject)next["global"]["settings"]).Properties()){
    var value=settings[p.Name]; if(value==null)continue;
    if(p.Value.Type==JTokenType.Boolean&&value.Type!=JTokenType.Boolean) throw new ArgumentException("Invalid toggle.");
    if(p.Value.Type==JTokenType.String&&value.Type!=JTokenType.String) throw new ArgumentException("Invalid text setting.");
    if(p.Value.Type==JTokenType.Integer&&!Values.N(value).HasValue) throw new ArgumentException("Invalid numeric setting.");
    next["global"]["settings"][p.Name]=value.DeepClone();
   }
   JObject sv=(JObject)next["global"]["settings"];
   // A true showNumber maps to the "Car number" driver symbol, and showNumber itself is always
   // stored as false.
   if(Values.B(sv["showNumber"])) sv["driverSymbol"]="Car number";
   sv["showNumber"]=false;
   if(!new[]{"Nationality","Car symbol","Car number","None"}.Contains(Values.S(sv["driverSymbol"]))) throw new ArgumentException("Invalid driver display option.");
   // The length is checked before the regex so that a huge string is never matched against the
   // pattern.
   if(Values.S(sv["idleImage"]).Length>16000000) throw new ArgumentException("Image too large.");
   string image=Values.S(sv["idleImage"]);
   if(image.Length>0&&!Regex.IsMatch(image,"^data:image/(png|jpeg|webp);base64,[A-Za-z0-9+/=]+$")) throw new ArgumentException("Choose a supported image.");
   foreach(string key in new[]{"rpmLow","rpmMid","rpmHigh","rpmRed1","rpmRed2","rpmRed3"}) if(!Regex.IsMatch(Values.S(sv[key]),"^#[0-9a-fA-F]{6}$")) throw new ArgumentException("Invalid LED colour.");
   // changeDelay is forced to 1000 whatever was sent. fuelAverageLaps is clamped to 1..20 (30
   // becomes 20, 0 becomes 1) and rpmStart to 0..95.
   sv["changeDelay"]=1000;
   sv["fuelAverageLaps"]=Math.Max(1,Math.Min(20,(int)Values.Num(sv["fuelAverageLaps"],3)));
   sv["rpmStart"]=Math.Max(0,Math.Min(95,Values.Num(sv["rpmStart"],25)));
   foreach(string side in new[]{"left","right"}){
    // Duplicate module names are removed. If default or last is not in the active list, it falls
    // back to the first active module, or to null when the list is empty.
    JToken src=incoming["global"]["modules"][side]; var active=((JArray)src["active"]).Values<string>().Distinct().ToList();
    if(active.Any(delegate(string m){return !new[]{"track","class","relative","standings","lapTimes","lapHistory"}.Contains(m);})) throw new ArgumentException("Unknown module.");
    next["global"]["modules"][side]=new JObject(new JProperty("active",new JArray(active)),new JProperty("default",active.Contains(Values.S(src["default"]))?Values.S(src["default"]):active.FirstOrDefault()),new JProperty("last",active.Contains(Values.S(src["last"]))?Values.S(src["last"]):active.FirstOrDefault()));
   }
   JObject incomingCars=incoming["cars"] as JObject; if(incomingCars==null) throw new ArgumentException("Missing panels."); next["cars"]=new JObject();
   foreach(JProperty car in incomingCars.Properties()){
    if(!Regex.IsMatch(car.Name,"^[a-zA-Z0-9_-]{1,80}$"))throw new ArgumentException("Invalid car ID.");
    var parsed=new JObject();
    // Each side must be an array of at most five keys, each one from Engine.PanelKeys. A missing
    // side rejects the whole configuration.
    foreach(string side in new[]{"left","right"}){ var arr=car.Value[side] as JArray; if(arr!=null&&arr.Count<=5&&arr.Values<string>().All(delegate(string key){return Engine.PanelKeys.Contains(key);})) parsed[side]=arr.DeepClone(); else throw new ArgumentException("Invalid panel selection."); }
    next["cars"][car.Name]=parsed;
   }
   // The "default" panel entry has to be present because it is required for a valid configuration.
   if(next["cars"]["default"]==null)throw new ArgumentException("Default panels missing.");
   return next;
  }
  /// <summary>
  /// On failure dirty stays true so the timer retries, and diagnostic shows the pending retry. On
  /// success any earlier diagnostic is cleared.
  /// </summary>
  void Save(){try{Values.Atomic(file,config.ToString(Newtonsoft.Json.Formatting.None));Values.Atomic(carFile,cars.ToString(Newtonsoft.Json.Formatting.None));dirty=false;diagnostic="";}catch(Exception x){dirty=true;diagnostic="Saving automatically; retry pending: "+x.Message;Log(diagnostic);}}
  public void DataUpdate(PluginManager manager,ref GameData game){
   double time=clock.Elapsed.TotalSeconds;
   // Throttles processing to at most one frame per 45 ms. last is updated before the lock, and
   // Snapshot measures the data age from it.
   if(time-last<0.045)return;
   last=time;
   lock(sync){
    if(disposed)return;
    try{
     var raw=Telemetry.Read(game,manager.GetPropertyValue);
     engine.Accept(raw,(JObject)config["global"]["settings"],time);
     string activeCar=Values.S(raw["carId"]);
     // The first time a car ID is seen, its name is recorded, revision goes up and a save is
     // scheduled.
     if(activeCar.Length>0&&cars[activeCar]==null){cars[activeCar]=Values.S(raw["car"]);revision++;dirty=true;}
    }catch(Exception x){engine.State=new JObject(new JProperty("connection","lost"));if(diagnostic!=x.Message){diagnostic=x.Message;Log("Telemetry: "+x);}}
   }
  }
  /// <summary>
  /// Returns a copy of the engine state. If no frame has been accepted for more than 1.5 s, a
  /// "live" state is replaced by "lost". Focus, selection, revision, version, diagnostic and data
  /// age in milliseconds are then added.
  /// </summary>
  public JObject Snapshot(){lock(sync){JObject state=(JObject)engine.State.DeepClone();if(clock.Elapsed.TotalSeconds-last>1.5&&Values.S(state["connection"])=="live") state=new JObject(new JProperty("connection","lost")); state["focus"]=focus;state["selected"]=new JObject(new JProperty("left",left),new JProperty("right",right));state["revision"]=revision;state["version"]=Version;state["diagnostic"]=diagnostic;state["receivedAgeMs"]=(clock.Elapsed.TotalSeconds-last)*1000;return state;}}
  /// <summary>
  /// Routes the local HTTP API. Unmatched routes return null. Malformed JSON or a failed validation
  /// throws, and the exception passes to the caller.
  /// </summary>
  public Response Handle(string method,string path,string body){
   lock(sync){
    if(method=="GET"&&path=="/api/state")return Response.Json(Snapshot());
    if(method=="GET"&&path=="/api/update")return Response.Json(install==null?notice.Snapshot():install.Snapshot());
    // Installing requires confirmRestart to be true in the body and an existing installer.
    if(method=="POST"&&path=="/api/update/install"){var request=JObject.Parse(body);if(!Values.B(request["confirmRestart"])||install==null)throw new ArgumentException("Restart confirmation required.");bool accepted=install.Start();return Response.Json(new JObject(new JProperty("accepted",accepted)));}
    if(method=="POST"&&path=="/api/update/dismiss"){if(install!=null)install.Dismiss();return Response.Json(new JObject(new JProperty("ok",true)));}
    if(method=="GET"&&path=="/api/config")return Response.Json(new JObject(new JProperty("config",config.DeepClone()),new JProperty("cars",cars.DeepClone()),new JProperty("revision",revision),new JProperty("saved",!dirty)));
    // Embeds the config, the car names and the server token in a script, so the page starts with
    // the current data and the token.
    if(method=="GET"&&path=="/bootstrap.js")return new Response("application/javascript",Encoding.UTF8.GetBytes("window.DalvaTraInitial="+new JObject(new JProperty("config",config.DeepClone()),new JProperty("cars",cars.DeepClone()),new JProperty("token",server.Token)).ToString(Newtonsoft.Json.Formatting.None)+";window.POSONE_VERSION='"+Version+"';"));
    // After a valid post, a selected module that is no longer active is reset to its side's
    // default. The save happens at once, and "saved" reports whether the write succeeded.
    if(method=="POST"&&path=="/api/config"){config=Validate(JObject.Parse(body));foreach(string side in new[]{"left","right"}){var values=((JArray)config["global"]["modules"][side]["active"]).Values<string>();if(!values.Contains(side=="left"?left:right))if(side=="left")left=Values.S(config["global"]["modules"][side]["default"]);else right=Values.S(config["global"]["modules"][side]["default"]);}revision++;dirty=true;Save();return Response.Json(new JObject(new JProperty("saved",!dirty),new JProperty("revision",revision)));}
    if(method=="POST"&&path=="/api/action"){string a=Values.S(JObject.Parse(body)["action"]);if(!new[]{"A","B","C"}.Contains(a))throw new ArgumentException("Unknown action.");Action(a);return Response.Json(new JObject(new JProperty("ok",true)));}
    return null;
   }
  }
  public Control GetWPFSettingsControl(PluginManager manager){
   // SimHub ships a WebPageView control; it is used through reflection,
   // which avoids a hard build reference.
   try{
    Type webPage=typeof(PluginManager).Assembly.GetType("SimHub.Plugins.OutputPlugins.EditorControls.WebPageView");
    Control control=(Control)Activator.CreateInstance(webPage);
    // If the type, property or construction fails, the catch shows the URL in a read-only text box
    // instead.
    webPage.GetProperty("Adress").SetValue(control,"http://127.0.0.1:"+LocalServer.Port+"/config.html",null);
    return control;
   }catch(Exception x){
    return new TextBox{Text="DalvaTra configuration: http://127.0.0.1:"+LocalServer.Port+"/config.html\n"+x.Message,IsReadOnly=true};
   }
  }
  /// <summary>
  /// Sets disposed and does a final save under the lock, so the timer and DataUpdate stop.
  /// Resources are released outside the lock.
  /// </summary>
  public void End(PluginManager manager){lock(sync){disposed=true;if(dirty)Save();}if(timer!=null)timer.Dispose();notice.Dispose();if(install!=null)install.Dispose();manager.InputToActionTriggered-=new PluginManager.InputToActionTriggeredDelegate(OnNativeAction);if(server!=null)server.Dispose();}
  public DalvaTraPlugin() { }
  /// <summary>
  /// Failures here only set diagnostic; they are not logged or retried.
  /// </summary>
  void SaveHistory(){try{Values.Atomic(history,engine.Historical.ToString(Newtonsoft.Json.Formatting.None));}catch(Exception x){diagnostic="Lap reference could not be saved: "+x.Message;}}
  /// <summary>
  /// Refuses after End. Otherwise saves and reports whether the write succeeded.
  /// </summary>
  bool TrySave() { lock (sync) { if (disposed) return false; Save(); return !dirty; } }
 }
}
