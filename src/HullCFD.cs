/*
 * Starts, reuses and tracks a local web application running in a WSL distribution, and handles the
 * install, removal and command-line entry points of its Windows setup program. Main reads the
 * arguments and runs most work inside Exclusive, a per-account named mutex, so one setup or launch
 * runs at a time. Session.Open checks the engine record, starts the guest through wsl.exe and
 * waits for a loopback URL with a session token on its standard output. It then saves that URL in
 * session.json so a later launch can reuse the instance through Active. Marked output lines raise
 * folder-open and memory prompts, which are confirmed back through Request, and a watcher thread
 * deletes the record when the guest exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HullCFD {
  sealed class Session {
    /// <summary>
    /// Active reads this record, and the watcher in Open deletes it once its own instance has
    /// exited.
    /// </summary>
    internal static readonly string PathName=Path.Combine(Host.Data,"session.json");
    /// <summary>
    /// Group 1 is the port and group 2 is the bearer token taken from the fragment. The pattern
    /// allows ports up to 99999, so Request checks the numeric range itself.
    /// </summary>
    static readonly Regex Address=new Regex(@"^http://127\.0\.0\.1:([0-9]{1,5})/#session=([A-Za-z0-9_-]{32,128})$");
    /// <summary>
    /// Holds 0 or 1. ReviewMemory uses it so that at most one memory prompt is in flight.
    /// </summary>
    readonly Host host; readonly Engine engine; int reviewingMemory;
    internal Session(Host host){this.host=host;engine=new Engine(host);}
    /// <summary>
    /// Sends a GET when body is null and a JSON POST otherwise, to /api/v1/&lt;endpoint&gt; on the
    /// port parsed from url, and returns the decoded object. A bad URL throws InvalidDataException,
    /// an unexpected reply throws IOException, and transport errors surface as WebException.
    /// </summary>
    internal static Dictionary<string,object> Request(string url,string endpoint,object body=null){
      Match a=Address.Match(url??string.Empty);
      // Port 70000 matches the pattern but fails here, and so does port 0.
      if(!a.Success||int.Parse(a.Groups[1].Value)>65535||int.Parse(a.Groups[1].Value)<1) throw new InvalidDataException("The application returned an invalid local address.");
      string origin="http://127.0.0.1:"+a.Groups[1].Value;
      HttpWebRequest r=(HttpWebRequest)WebRequest.Create(origin+"/api/v1/"+endpoint);
      // Disabling the proxy sends loopback traffic directly. Refusing redirects keeps the bearer
      // header off any other address. The 2.5 s timeouts keep each Ready poll short.
      r.Proxy=null; r.AllowAutoRedirect=false; r.Timeout=2500; r.ReadWriteTimeout=2500;
      r.Headers["Authorization"]="Bearer "+a.Groups[2].Value;
      if(body!=null){
        r.Method="POST"; r.ContentType="application/json"; r.Headers["Origin"]=origin;
        byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
        r.ContentLength=bytes.Length;
        using(Stream input=r.GetRequestStream()) input.Write(bytes,0,bytes.Length);
      }
      using(HttpWebResponse response=(HttpWebResponse)r.GetResponse())
      using(StreamReader reader=new StreamReader(response.GetResponseStream()))
      {
        // A chunked reply reports a ContentLength of -1 and is rejected, as is any body above 4096
        // bytes. Only the media type before a ';' parameter is compared.
        if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength<1||response.ContentLength>4096||response.ContentType.Split(';')[0]!="application/json") throw new IOException("Unexpected application response.");
        return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
      }
    }
    static bool Ready(string url){
      // The instance counts as healthy only when the schema matches and closing is false. A
      // malformed URL throws InvalidDataException, which derives from IOException, so it yields
      // false here.
      try{Dictionary<string,object> r=Request(url,"health",null);return (string)r["schema"]=="shipcfd.health/1"&&!(bool)r["closing"];}
      catch(WebException){return false;}
      catch(IOException){return false;}
    }
    /// <summary>
    /// Returns the saved URL only when the record names the same engine Id and release as r and
    /// that instance still answers Ready. Otherwise, including when no record exists, it returns
    /// null.
    /// </summary>
    internal static string Active(EngineRecord r){
      if(!File.Exists(PathName)) return null;
      SessionRecord p=Host.Read<SessionRecord>(PathName);
      return p.Id==r.Id&&p.Release==r.Application&&Ready(p.Url)?p.Url:null;
    }
    // Open HullCFD in Microsoft Edge's app mode — a chrome-less window with its
    // own taskbar entry. Without Edge, the default browser is offered instead.
    static void OpenBrowser(string url){
      // The x86 Program Files folder is tried first and the first copy found is used.
      foreach(string files in new []{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}){
        string edge=Path.Combine(files,"Microsoft","Edge","Application","msedge.exe");
        // The whole --app= argument is quoted as one argument, and the executable starts directly
        // without the shell.
        if(File.Exists(edge)){Process.Start(new ProcessStartInfo(edge,Host.Quote("--app="+url)){UseShellExecute=false}).Dispose();return;}
      }
      if(MessageBox.Show("Microsoft Edge was unavailable. Open HullCFD in your default browser?","MidaTia Hull Resistance CFD",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
      Process.Start(new ProcessStartInfo(url){UseShellExecute=true}).Dispose();
    }
    /// <summary>
    /// Maps a '/'-separated workspace-relative path to a UNC path on the distribution's \\wsl$
    /// share. It throws InvalidDataException for a null, too long, empty, reserved or badly formed
    /// segment.
    /// </summary>
    static string SafeFolder(string relative,EngineRecord r){
      if(relative==null||relative.Length>3072) throw new InvalidDataException("Invalid folder name.");
      // Paths use '/' separators. An empty string means the workspace root. ".." is rejected
      // because it ends with '.'. For example, "hull/run1" becomes
      // \\wsl$\<Name>\home\midatia\.local\share\MidaTia-HullCFD\workspace\hull\run1.
      foreach(string part in relative.Length==0?new string[0]:relative.Split('/')) if(part.Length==0||part.Length>255||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid folder name.");
      // The fixed workspace path is written with '/' and converted, so the returned path uses '\'
      // throughout.
      return @"\\wsl$\"+r.Name+"/home/midatia/.local/share/MidaTia-HullCFD/workspace".Replace('/','\\')+(relative.Length==0?string.Empty:@"\"+relative.Replace('/','\\'));
    }
    /// <summary>
    /// Handles one open-folder output line in this order: parse the JSON after the prefix, validate
    /// it, claim it from the application, start Explorer, then post a receipt. Failures are
    /// reported through host rather than thrown, because this runs on the output callback.
    /// </summary>
    void Folder(string url,string line,EngineRecord r){
      try{
        // Lines longer than 8192 characters are dropped without a report.
        if(line.Length>8192) return;
        Dictionary<string,string> request=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(line.Substring("MIDATIA_OPEN_FOLDER=".Length));
        // Only request_id and relative_path may appear. If request_id is missing, a
        // KeyNotFoundException reaches the outer catch. The id must be 32 lowercase hex
        // characters.
        if(request.Count!=2||!Regex.IsMatch(request["request_id"],"^[a-f0-9]{32}$")) return;
        // The path is validated before the claim, so a rejected path never reaches the
        // application.
        string path=SafeFolder(request["relative_path"],r);
        // The claim posts the parsed request back. The reply must echo the same id and set allowed
        // to true.
        Dictionary<string,object> answer=Request(url,"folder-open-claim",request);
        if((string)answer["request_id"]!=request["request_id"]||!(bool)answer["allowed"]) return;
        // The receipt stays "failed" unless Explorer starts. The finally posts it for every
        // request that passed the claim.
        string receipt="failed";
        try{
          // The registration is checked again just before Explorer is launched.
          engine.CheckRegistration(r);
          string explorer=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe");
          Process.Start(new ProcessStartInfo(explorer,Host.Quote(path)){UseShellExecute=false}).Dispose();
          receipt="requested";
        }
        finally{Request(url,"folder-open-receipt",new {request_id=request["request_id"],status=receipt});}
      }
      catch(Exception){host.Report("File Explorer could not confirm a folder request.");}
    }
    /// <summary>
    /// Runs the prompt on a thread-pool thread so the output callback is not blocked.
    /// Interlocked.Exchange returns the previous value, so a call made while the flag is 1 returns
    /// at once, and the finally clears the flag.
    /// </summary>
    void ReviewMemory(string url,string token){
      if(Interlocked.Exchange(ref reviewingMemory,1)!=0) return;
      ThreadPool.QueueUserWorkItem(delegate{
        try{
          int[] recommended=Maintenance.Recommended();
          // A null result means no recommendation, so no prompt is shown. Index 0 is RAM in GiB
          // and index 1 is swap in GiB.
          if(recommended==null) return;
          string question="HullCFD recommends at least "+recommended[0]+" GiB RAM and "+recommended[1]+
            " GiB swap for WSL 2 on this PC. This changes the shared allowance for every WSL 2 distribution. Higher existing limits are retained. Windows must restart for a changed allowance to take effect. Apply these settings?";
          // The default button is No, so pressing Enter declines.
          if(MessageBox.Show(question,"HullCFD memory settings",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
          bool changed=Maintenance.AdjustMemory();
          // The per-launch token is reported back only when the limits actually changed.
          if(changed) Request(url,"wsl-memory-applied",new {token=token});
          MessageBox.Show(changed?"Settings saved. Save other WSL work, then restart Windows. Open HullCFD and start the case again.":"The configured limits already meet the recommendation.","HullCFD memory settings");
        }catch(Exception ex){MessageBox.Show(ex.Message,"HullCFD memory settings");}
        finally{Interlocked.Exchange(ref reviewingMemory,0);}
      });
    }
    /// <summary>
    /// Reuses an active instance or starts a new one. browser set to false is the --serve path,
    /// which only starts the instance. The isolation check and the runtime digest check in the
    /// guest both run before the long-lived process is launched.
    /// </summary>
    internal void Open(bool browser){
      Engine.CheckWindows(); EngineRecord r=Engine.Read(); engine.CheckRegistration(r);
      // The release must equal the same fixed value that the digest check below expects from
      // sha256sum.
      if(r.Phase!="ready"||r.Application!="652c4f31d0f0cba931dd07312e2a87373283a3413fbbbbb20ed49bcba7b65916") throw new IOException("Install this version before opening it.");
      string existing=Active(r);
      // A reused instance gets only a window, and no new process is started.
      if(existing!=null){if(browser) OpenBrowser(existing);return;}
      host.Step("Starting the private Ubuntu engine"); engine.Identity(r);
      host.Step("Checking the engine settings and version");
      string configured=engine.Guest(r,"midatia",new []{"/opt/midatia-hullcfd/current/app/hullcfd","isolation","--check"},90,null,false);
      // Expects the prefix followed by a JSON object whose configured field is true. Anything else
      // is reported as needing repair.
      if(!configured.StartsWith("MIDATIA_ISOLATION_RESULT=",StringComparison.Ordinal)||!(bool)new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(configured.Substring("MIDATIA_ISOLATION_RESULT=".Length))["configured"]) throw new IOException("The private Linux settings require repair.");
      string manifest=engine.Guest(r,"midatia",new []{"/usr/bin/sha256sum","/opt/midatia-hullcfd/current/app/runtime.json"},90,null,false);
      // sha256sum prints the digest, two spaces and the file name, so this prefix compares the
      // whole digest.
      if(!manifest.StartsWith("652c4f31d0f0cba931dd07312e2a87373283a3413fbbbbb20ed49bcba7b65916  ",StringComparison.Ordinal)) throw new IOException("The installed version requires repair.");
      // wsl.exe selects the distribution, user and working folder. /usr/bin/env then sets the
      // variables before the shell starts.
      List<string> args=new List<string>{"--distribution",r.Name,"--user","midatia","--cd","/home/midatia","--exec","/usr/bin/env",
        "SHIPCFD_FOLDER_BRIDGE=stdout-v1",
        "PATH=/opt/midatia-hullcfd/current/python/bin:/usr/local/bin:/usr/bin:/bin"};
      // This value is fresh for each launch, so only output from the instance started here can
      // trigger the memory prompt.
      string memoryReview=Guid.NewGuid().ToString("N");
      args.Add("SHIPCFD_WSL_MEMORY_REVIEW="+memoryReview);
      // The host's resource figures, when available, go into the guest
      // environment; otherwise the variable is omitted.
      string resources=Maintenance.Resources();
      // The memory prompt runs in its own thread, but folder requests are handled synchronously on
      // the output-reading thread.
      if(resources!=null) args.Add("SHIPCFD_HOST_RESOURCES_B64="+resources);
      // The script sources the solver environment with its output discarded, then execs $0 with
      // "$@", where $0 is the application path and the rest are its arguments. If sourcing fails,
      // the && skips the exec.
      args.AddRange(new []{"/bin/bash","--noprofile","--norc","-c","load_foam() { source /usr/lib/openfoam/openfoam2412/etc/bashrc; }; load_foam >/dev/null && exec \"$0\" \"$@\"","/opt/midatia-hullcfd/current/app/hullcfd","gui","--enable-native-execution","--no-browser","--workspace","/home/midatia/.local/share/MidaTia-HullCFD/workspace"});
      Process process=new Process{StartInfo=Host.ProcessInfo(Engine.Wsl,args.ToArray())};
      // address is written on the output thread and read here after gotUrl is signalled or the
      // wait ends.
      string address=null; ManualResetEvent gotUrl=new ManualResetEvent(false);
      process.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs e){
        if(e.Data==null) return;
        // Every line that matches Address replaces address and signals gotUrl.
        if(Address.IsMatch(e.Data)){address=e.Data;gotUrl.Set();return;}
        // The memory prompt must reach whichever HullCFD instance this Setup started;
        // another live instance would otherwise own its browser page's questions.
        if(address!=null&&e.Data=="MIDATIA_REVIEW_MEMORY="+memoryReview){ReviewMemory(address,memoryReview);return;}
        if(address!=null&&e.Data.StartsWith("MIDATIA_OPEN_FOLDER=",StringComparison.Ordinal)) Folder(address,e.Data,r);
      };
      // Standard error is forwarded, except any line that contains a session fragment, so the
      // token is not reported.
      process.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){if(!String.IsNullOrEmpty(e.Data)&&!e.Data.Contains("#session=")) host.Report(e.Data);};
      // Closing standard input gives the guest an immediate end of input.
      host.Step("Loading OpenFOAM and starting HullCFD"); process.Start(); process.StandardInput.Close();
      process.BeginOutputReadLine(); process.BeginErrorReadLine();
      Stopwatch wait=Stopwatch.StartNew();
      // Waits for the URL in 250 ms slices for up to 75 s, and stops early if the process exits.
      while(!gotUrl.WaitOne(250)&&!process.HasExited&&wait.Elapsed.TotalSeconds<75) {}
      // Health polling shares the same stopwatch within a 90 s total. For example, a URL seen at
      // 20 s leaves 70 s of polling every 200 ms.
      if(address!=null) host.Step("Waiting for HullCFD to answer");
      while(address!=null&&!Ready(address)&&!process.HasExited&&wait.Elapsed.TotalSeconds<90) Thread.Sleep(200);
      // An instance that missed its check is stopped and released, as no session record will name it.
      if(address==null||!Ready(address)){try{process.Kill();}catch(InvalidOperationException){}process.WaitForExit();process.Dispose();gotUrl.Dispose();throw new IOException("The installed application did not answer its startup check. Open the setup log for details.");}
      // The record is written only after a successful health check.
      Host.Save(PathName,new SessionRecord{Id=r.Id,Release=r.Application,Url=address});
      if(browser){host.Step("Opening the HullCFD window");OpenBrowser(address);}
      host.Report("HullCFD is open.");
      // The record is deleted only if it still names this address, so a record written for a newer
      // instance survives.
      Thread watcher=new Thread(delegate(){try{process.WaitForExit();if(File.Exists(PathName)&&Host.Read<SessionRecord>(PathName).Url==address) File.Delete(PathName);}catch(IOException) {}finally{process.Dispose();gotUrl.Dispose();}});
      // A foreground thread keeps this process alive until the guest exits, so the cleanup still
      // runs after Main returns.
      watcher.IsBackground=false;watcher.Start();
    }
  }
  static class Program {
    /// <summary>
    /// Serializes appends from output callbacks, thread-pool work and the main thread.
    /// </summary>
    static readonly object LogLock=new object();
    internal static string LogPath;
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    /// <summary>
    /// Does nothing until StartLog sets LogPath. Lines carrying a session token are dropped, and
    /// listed file errors are swallowed so logging never fails its caller.
    /// </summary>
    internal static void Log(string line){
      if(String.IsNullOrEmpty(LogPath)||line.Contains("#session=")) return;
      try{lock(LogLock){File.AppendAllText(LogPath,DateTime.Now.ToString("HH:mm:ss")+"  "+line+Environment.NewLine);}}
      catch(IOException) {}catch(UnauthorizedAccessException) {}catch(System.Security.SecurityException) {}catch(NotSupportedException) {}
    }
    /// <summary>
    /// Returns early when already started. The time stamp plus a random 32-hex suffix gives each
    /// run its own file.
    /// </summary>
    internal static void StartLog(){
      if(LogPath!=null) return;Host.Plain(Host.Data);Directory.CreateDirectory(Host.Data);
      LogPath=Path.Combine(Host.Data,"setup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".log");
    }
    /// <summary>
    /// The mutex name includes the account, in the Local namespace. WaitOne(0) does not wait, an
    /// abandoned mutex counts as acquired, a busy one throws SetupBusy, and only an owned mutex is
    /// released.
    /// </summary>
    internal static void Exclusive(Action operation){
      using(Mutex g=new Mutex(false,@"Local\MidaTia-ResistanceCFD-"+Host.Account)){
        bool owned=false; try{
          try{owned=g.WaitOne(0);}catch(AbandonedMutexException) {owned=true;}
          if(!owned) throw new SetupBusy();
          operation();
        }finally{if(owned)g.ReleaseMutex();}
      }
    }
    /// <summary>
    /// Refuses to run while an instance is active. When expected is given, it must match the
    /// inventory's kind before anything changes.
    /// </summary>
    internal static void Install(Host host,bool memory,Func<EarlierInstall,EarlierChoice> review=null,SetupKind? expected=null){
      Engine engine=new Engine(host);
      if(File.Exists(Engine.RecordPath)&&Session.Active(Engine.Read())!=null) throw new IOException("Choose Close application in HullCFD, then reopen Setup.");
      host.Stage(1,"Checking for an earlier installation");
      using(Host.Payload()){}
      bool alongside=false;
      EarlierInstall.WithOldInstallerLock(delegate(){
        EarlierInstall snapshot=EarlierInstall.Inspect();
        EngineRecord owner=File.Exists(Engine.RecordPath)?Engine.Read():null;
        SetupInventory inventory=SetupInventory.Describe(owner,owner==null?null:Maintenance.InstalledVersion(owner),snapshot.Found);
        if(!inventory.CanInstall||(expected.HasValue&&expected.Value!=inventory.Kind)) throw new IOException("The installation state has changed or requires a different Setup. Reopen the installer for the installed version.");
        EarlierChoice choice=null;
        // Without a review, an earlier installation is kept alongside.
        alongside=snapshot.Found;
        // The review is asked only when an earlier installation exists and no ready engine record
        // owns the machine. A null choice cancels the install.
        if(snapshot.Found&&(owner==null||owner.Phase!="ready")){
          if(review==null) throw new IOException("Open setup to review the earlier installation and the project-copy option.");
          choice=review(snapshot);if(choice==null) throw new OperationCanceledException("Installation cancelled. Your earlier installation and projects were kept.");
          alongside=choice.Alongside;
        }
        // The log starts only after the choices are made. Copying applies when the user chose not
        // to keep the earlier installation alongside.
        StartLog();bool copy=choice!=null&&!alongside;
        engine.Prepare(copy);
        if(copy) snapshot.Replace(host,choice.CopyPath,Engine.VerifySpace,true);
      });
      EngineRecord installed=engine.Install();
      host.Stage(5,"Creating the Windows shortcuts and registration");
      Maintenance.Register(installed,host,alongside);
      // Memory settings change only when requested, after registration.
      if(memory) Maintenance.AdjustMemory();
      host.Stage(6,"Installation completed.");
    }
    /// <summary>
    /// Requires a ready engine record and a valid registration. A null or alongside choice cancels.
    /// The registration check is passed into Replace and runs again there, and the standalone
    /// shortcuts are restored afterwards.
    /// </summary>
    internal static void RemoveEarlier(Host host,Func<EarlierInstall,EarlierChoice> review){
      EarlierInstall.WithOldInstallerLock(()=>{
        EngineRecord compiled=Engine.Read();
        if(compiled.Phase!="ready") throw new IOException("Finish the compiled installation first.");
        Engine engine=new Engine(host);engine.CheckRegistration(compiled);
        EarlierInstall snapshot=EarlierInstall.Inspect();if(!snapshot.Found) throw new IOException("The earlier installation could not be found.");
        EarlierChoice choice=review(snapshot);if(choice==null||choice.Alongside) throw new OperationCanceledException("Removal cancelled.");
        StartLog();
        snapshot.Replace(host,choice.CopyPath,delegate(){engine.CheckRegistration(compiled);},false);
        Maintenance.RestoreStandaloneShortcuts(compiled,host);
      });
    }
    // The double-click entry point: the launch runs behind a progress window,
    // and a failure offers to continue into Setup for repair or the log.
    static int Launch(){
      LaunchWindow launch=new LaunchWindow();Application.Run(launch);
      // Returns 0 on success and 1 after any failure.
      if(launch.Failure==null) return 0;
      // SetupBusy comes from Exclusive and is shown as information rather than as an error.
      if(launch.Failure is SetupBusy){MessageBox.Show("HullCFD is already opening, or Setup is running. Its window appears when it is ready.","MidaTia Hull Resistance CFD",MessageBoxButtons.OK,MessageBoxIcon.Information);return 1;}
      if(MessageBox.Show(launch.Failure.Message+Environment.NewLine+Environment.NewLine+"Open Setup to repair HullCFD or to show the log?","MidaTia Hull Resistance CFD",MessageBoxButtons.YesNo,MessageBoxIcon.Error)==DialogResult.Yes)
        Application.Run(new SetupWindow(String.Empty));
      return 1;
    }
    /// <summary>
    /// Exit codes are 0 on success, 1 on failure and 3010 for WindowsRestartRequired. --enable-wsl
    /// instead returns a native error code or HResult.
    /// </summary>
    [STAThread] static int Main(string[] args){
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
      try{
        if(args.Length==1&&args[0]=="--verify"){using(Host.Payload()){}return 0;}
        // This runs before CheckWindows, with a Host that discards its lines. The third argument
        // must be a Guid in 32-digit "N" form.
        if(args.Length==3&&args[0]=="--enable-wsl") return new Engine(new Host(delegate(string line){})).Enable(args[1],Guid.ParseExact(args[2],"N"));
        Engine.CheckWindows();
        if(args.Length==1&&args[0]=="--install-engine"){
          Exclusive(delegate(){Install(new Host(Log),false);});
          return 0;
        }
        if(args.Length==1&&args[0]=="--serve"){
          StartLog();
          Exclusive(delegate(){new Session(new Host(Log)).Open(false);});
          return 0;
        }
        // Only no argument, --open, --remove or --resume reaches the windowed paths.
        if(args.Length>1||(args.Length==1&&args[0]!="--open"&&args[0]!="--remove"&&args[0]!="--resume")) throw new ArgumentException("Unrecognized setup option.");
        SetProcessDPIAware();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        if(args.Length==1&&args[0]=="--open") return Launch();
        Application.Run(new SetupWindow(args.Length==0?String.Empty:args[0]));
        return 0;
      }catch(Exception ex){
        // A Win32Exception gives its native code, and any other exception gives its HResult.
        if(args.Length>0&&args[0]=="--enable-wsl"){Win32Exception native=ex as Win32Exception;return native==null?ex.HResult:native.NativeErrorCode;}
        if(LogPath!=null) Log(ex.Message);
        // The headless modes --verify, --install-engine and --serve show no message box.
        if(args.Length==0||(args[0]!="--verify"&&args[0]!="--install-engine"&&args[0]!="--serve")) MessageBox.Show(ex.Message,"MidaTia Hull Resistance CFD",MessageBoxButtons.OK,MessageBoxIcon.Error);
        return ex is WindowsRestartRequired?3010:1;
      }
    }
  }
  /// <summary>
  /// Because it derives from IOException, handlers for IOException also catch it.
  /// </summary>
  sealed class SetupBusy:IOException{internal SetupBusy():base("Another HullCFD setup or launch is in progress.") {}}
}
