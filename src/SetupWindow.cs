/*
 * A setup window that reads the current installation inventory, shows a title, notice and facts
 * for the detected kind, and offers install, repair, update, removal or restart. Each long
 * operation goes through BeginWork: it builds a Host whose log, stage and estimate callbacks post
 * back to the UI thread, runs the action on a worker task inside Program.Exclusive, and passes the
 * outcome to FinishWork. FinishWork rereads the inventory, saves resume options when a restart is
 * required, and sets the final status. The busy, completed and restartPending flags, together with
 * the inventory, drive RefreshControls, which must run after any of them changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HullCFD {
internal sealed class SetupWindow : Form {
    /// <summary>
    /// Status colours; SetStatus swaps them for the system text colour in high-contrast mode.
    /// </summary>
    internal static readonly Color Blue=Color.FromArgb(11,83,148),Red=Color.FromArgb(138,28,18),Green=Color.FromArgb(30,102,52);
    /// <summary>
    /// Stays null until ReadInventory runs on Shown, so RefreshControls and the primary click
    /// return early before then.
    /// </summary>
    SetupInventory inventory;
    /// <summary>
    /// Host of the current or last operation; the cancel button and FormClosing only touch it while
    /// busy, and BeginWork has assigned it by then.
    /// </summary>
    Host host;
    /// <summary>
    /// busy runs from ShowWorking to FinishWork; completed means the last operation ended with no
    /// error and no restart; restartPending means it threw WindowsRestartRequired;
    /// progressScrollQueued keeps at most one scroll callback pending.
    /// </summary>
    bool busy,restartPending,completed,showProgress,progressScrollQueued;
    string savedPath;
    readonly Label title=new Label{Name="stepHeading",AutoSize=true},notice=SetupAppearance.Notice(),facts=new Label{Name="installationFacts",AutoSize=true},status=new Label{Name="setupStatus",AutoSize=true},timing=new Label{AutoSize=true};
    readonly LinkLabel saved=new LinkLabel{AutoSize=true},help=new LinkLabel{Text="Installation help",AutoSize=true};
    readonly Panel scroll=new Panel{AutoScroll=true,Dock=DockStyle.Fill};
    /// <summary>
    /// ShowStage clamps reported stages into 0..Maximum, and FinishWork fills the bar to Maximum on
    /// success.
    /// </summary>
    readonly ProgressBar progress=new ProgressBar{Dock=DockStyle.Fill,Height=18,Maximum=6};
    readonly TextBox log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,TabStop=false};
    readonly Button primary=new Button(),remove=new Button{Text="Remove"},removeEarlier=new Button{Text="Remove earlier version"},cancel=new Button(),details=new Button{Text="Show log"},abortResume=new Button{Text="Cancel setup"};
    readonly CheckBox memory=new CheckBox{AutoSize=true},consent=new CheckBox{AutoSize=true,Checked=true,Text="I understand what Setup will install"};
    readonly CheckBox launch=new CheckBox{Name="openOnFinish",Text="Open HullCFD when Setup finishes",Checked=true,AutoSize=true};
    readonly Stopwatch elapsed=new Stopwatch();
    /// <summary>
    /// A Forms timer ticks on the UI thread, so ShowTime can write the label directly.
    /// </summary>
    readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=1000};
    /// <summary>
    /// Set through Host.OnEstimate during work and cleared when work starts and finishes; ShowTime
    /// omits it when empty.
    /// </summary>
    string estimate=string.Empty;
    internal SetupWindow(string mode){
        Text="MidaTia Hull Resistance CFD";
        AutoScaleDimensions=new SizeF(96f,96f);AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",10);
        ClientSize=new Size(820,805);MinimumSize=new Size(340,320);Load+=delegate{SetupAppearance.FitToDesktop(this);};StartPosition=FormStartPosition.CenterScreen;BackColor=SystemColors.Window;
        Icon=Icon.ExtractAssociatedIcon(Host.Self);
        var grid=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(18,10,18,8)};
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        SetupAppearance.Style(this,title,1.4f,FontStyle.Bold);SetupAppearance.Style(this,status,1f,FontStyle.Bold);
        // Recommended returns null or an array whose first two entries fill the RAM and swap
        // figures below; when it is null the box stays hidden and unchecked.
        int[] wsl=Maintenance.Recommended();
        memory.Visible=memory.Checked=wsl!=null;
        if(wsl!=null)memory.Text="Use recommended WSL 2 settings ("+wsl[0]+" GiB RAM, "+wsl[1]+" GiB swap). Applies to all WSL 2 applications after WSL restarts.";
        // Runs after the memory default is set so that a saved choice from before the restart
        // overrides it.
        if(mode=="--resume")ReadResumeOptions();
        Control banner=SetupAppearance.Banner(this,"Setup");
        // Each control gets its own auto-sized row; the row index is the style count after the
        // style is added.
        foreach(Control c in new Control[]{banner,title,notice,facts,consent,memory,status,progress,timing,log,saved}){c.Margin=new Padding(3,3,3,4);grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));grid.Controls.Add(c,0,grid.RowStyles.Count-1);}
        var actions=new FlowLayoutPanel{Name="setupActions",AutoSize=true,Dock=DockStyle.Fill,Padding=new Padding(18,5,18,10),WrapContents=true};
        foreach(Button b in new Button[]{primary,remove,removeEarlier,details,abortResume,cancel}){b.AutoSize=true;b.AutoSizeMode=AutoSizeMode.GrowAndShrink;b.MinimumSize=new Size(76,0);actions.Controls.Add(b);}
        var options=new FlowLayoutPanel{Name="setupFooterOptions",Dock=DockStyle.Fill,AutoSize=true,Padding=new Padding(18,3,18,0),WrapContents=true,Margin=Padding.Empty};
        options.Controls.Add(launch);options.Controls.Add(help);
        var footer=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1,RowCount=2};
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        actions.Margin=Padding.Empty;footer.Controls.Add(options,0,0);footer.Controls.Add(actions,0,1);
        scroll.Controls.Add(grid);Controls.Add(SetupAppearance.WithFooter(scroll,footer));
        // Wraps labels to the usable width: client width minus grid padding, scroll bar width and
        // 12, with a floor of 190. For example, 820 − 36 − 17 − 12 gives 755 with a 17-pixel
        // scroll bar.
        scroll.ClientSizeChanged+=delegate{int w=Math.Max(190,scroll.ClientSize.Width-grid.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-12);
            foreach(Control c in new Control[]{title,notice,facts,consent,memory,status,timing,saved})c.MaximumSize=new Size(w,0);
            // The log takes one third of the viewport height, clamped to 85..310; a 600-pixel
            // viewport gives 200.
            log.Height=Math.Max(85,Math.Min(310,scroll.ClientSize.Height/3));QueueProgressView();};
        // Opens the folder that holds the recorded copy, and only while that file still exists.
        saved.LinkClicked+=delegate{if(!String.IsNullOrEmpty(savedPath)&&File.Exists(savedPath))Process.Start(new ProcessStartInfo(Path.GetDirectoryName(savedPath)){UseShellExecute=true});};
        help.LinkClicked+=delegate{ShowHelp(this);};
        timer.Tick+=delegate{ShowTime();};FormClosed+=delegate{timer.Dispose();};
        primary.Click+=delegate{
            // A pending restart takes over the primary button, so this check comes before the
            // inventory test.
            if(restartPending){Restart();return;}
            if(inventory==null||!inventory.CanInstall)return;
            // Reads the kind and checkbox states on the UI thread before the worker starts, so the
            // worker never reads controls.
            SetupKind action=inventory.Kind;bool adjust=memory.Checked,openAfter=launch.Checked;
            // Incomplete shares the Repairing wording and the Repair result text.
            string verb=action==SetupKind.Repair||action==SetupKind.Incomplete?"Repairing":action==SetupKind.Update?"Updating":"Installing";
            // ReviewEarlier is called from the worker and marshals its dialog to the UI thread.
            BeginWork(verb+" HullCFD…",h=>{Program.Install(h,adjust,old=>ReviewEarlier(old,false),action);
                string result=action==SetupKind.Update?"Update complete.":verb=="Repairing"?"Repair complete.":"Installation complete.";
                // A failure to open after setup is reported without failing the operation; the
                // result then tells the user to use the shortcut.
                return OpenAfterSetup(openAfter,()=>new Session(h).Open(true),Append,result);});
        };
        remove.Click+=delegate{Removal();};
        removeEarlier.Click+=delegate{BeginWork("Removing the earlier HullCFD…",
            h=>{Program.RemoveEarlier(h,old=>ReviewEarlier(old,true));return "The earlier version was removed. Your compiled HullCFD installation is available.";});};
        details.Click+=delegate{ShowLog(this);};
        // The confirmation defaults to No.
        abortResume.Click+=delegate{if(MessageBox.Show(this,"Cancel automatic setup continuation at sign-in?","Cancel setup",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            // Clears the resume entry keyed on this setup executable's hash under the versions
            // folder, then drops the restart state so Restart later becomes Close.
            try{Engine.ClearResume(Path.Combine(Host.Data,"versions",Host.FileHash(Host.Self),"HullCFD.exe"));restartPending=false;SetStatus("Automatic continuation cancelled. Reopen Setup to continue.",Red);RefreshControls();}
            catch(Exception x){SetStatus(x.Message,Red);}};
        // Cancellation is cooperative: while busy it only sets the flag, and the worker stops at
        // its next check.
        cancel.Click+=delegate{if(!busy)Close();else{host.Cancelled=true;SetStatus("Stopping after the current component finishes…",Blue);}};
        consent.CheckedChanged+=delegate{RefreshControls();};
        // ActionStyle sizes the buttons from status.Font, so a font change needs a refresh.
        status.FontChanged+=delegate{RefreshControls();};
        // The window cannot close during work; closing asks the operation to stop instead.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;host.Cancelled=true;SetStatus("Stopping after the current component finishes…",Blue);}};
        // The inventory is read only once the window is visible. The "--remove" mode starts
        // removal only when an engine is present; otherwise the default button gets focus.
        Shown+=delegate{ReadInventory();SetStatus(mode=="--resume"?"Windows has restarted. Continue Setup when ready.":"Ready.",SystemColors.WindowText);ShowTime();
            if(mode=="--remove"&&inventory.HasEngine)Removal();else if(AcceptButton!=null)((Button)AcceptButton).Select();};
    }
    /// <summary>
    /// Called from the worker thread; Invoke blocks it until the dialog closes and returns null
    /// when the user does not confirm.
    /// </summary>
    EarlierChoice ReviewEarlier(EarlierInstall old,bool removeOnly){
        return (EarlierChoice)Invoke(new Func<EarlierChoice>(delegate{
            using(var review=new EarlierWindow(old,removeOnly))return review.ShowDialog(this)==DialogResult.OK?review.Choice:null;}));
    }
    void SetStatus(string message,Color color){status.Text=message;status.ForeColor=SystemInformation.HighContrast?SystemColors.WindowText:color;}
    void ReadInventory(){
        // A read failure becomes an Unknown inventory whose Problem text the default case shows as
        // the notice.
        try{inventory=SetupInventory.Read();}catch(Exception ex){inventory=new SetupInventory{Kind=SetupKind.Unknown,Problem=ex.Message};}
        ApplyInventory(inventory);
        // Only IO and access errors from the copy record are absorbed; they hide the link and go
        // to the log.
        try{RefreshCopy();}catch(IOException copyError){saved.Visible=false;Program.Log(copyError.Message);}
        catch(UnauthorizedAccessException accessError){saved.Visible=false;Program.Log(accessError.Message);}
    }
    /// <summary>
    /// Sets the title, notice and version line for each kind, then adds the projects location and,
    /// when installing is possible, download and disk-space facts.
    /// </summary>
    void ApplyInventory(SetupInventory state){
        inventory=state;string version;
        switch(state.Kind){
            case SetupKind.Fresh:
                title.Text="Install Hull Resistance CFD";
                notice.Text="Setup will install HullCFD for this Windows user in a private Ubuntu environment.";
                version="Setup version 1.0.17.";break;
            case SetupKind.Earlier:
                title.Text="An earlier Hull Resistance CFD installation was found";
                notice.Text="Choose whether to replace the earlier version or install this version alongside it. Keeping both gives each version its own projects and shortcut.";
                version="This Setup holds the newer compiled version 1.0.17.";break;
            case SetupKind.Repair:
            case SetupKind.Update:
                bool update=state.Kind==SetupKind.Update;
                title.Text=update?"Update or remove Hull Resistance CFD":"Repair or remove Hull Resistance CFD";
                notice.Text="HullCFD "+state.Version+" is installed for this user. "+(update?"Update installs 1.0.17 and keeps your projects.":"Repair restores its files and keeps your projects.")+" Remove lets you choose what to uninstall.";
                version=update?"This Setup holds the newer version 1.0.17.":"This Setup holds the same version.";break;
            case SetupKind.Incomplete:
                title.Text="Complete the Hull Resistance CFD installation";
                notice.Text="Setup found a partially installed engine. Repair checks its identity and continues the installation.";
                version="Setup version 1.0.17.";break;
            case SetupKind.Newer:
                title.Text="A newer Hull Resistance CFD version is installed";
                notice.Text="Use the newer installer to repair or remove HullCFD "+state.Version+".";
                version="This Setup holds the older version 1.0.17.";break;
            default:
                title.Text="Check the Hull Resistance CFD installation";
                notice.Text=state.Problem??"Setup could not verify the installed version. Open the installer that installed it.";
                version="Setup version 1.0.17.";break;}
        // Appended after the switch so it applies to any kind that has both an engine and an
        // earlier install.
        if(state.HasEarlier&&state.HasEngine)notice.Text+=" An earlier installation is also present and can be removed separately.";
        facts.Text=version;
        if(!String.IsNullOrEmpty(state.Distribution))facts.Text+=Environment.NewLine+"Projects in "+state.Distribution+": /home/midatia/.local/share/MidaTia-HullCFD/workspace";
        if(state.CanInstall){
            // Repair and Update need 4 GiB and download only missing parts; every other
            // installable kind asks for 12 GiB.
            bool light=state.Kind==SetupKind.Repair||state.Kind==SetupKind.Update;
            facts.Text+=Environment.NewLine+(light?"Downloads only missing installation components.":"First download: about 370 MiB for Ubuntu 24.04, plus OpenFOAM v2412, its dependencies and WSL if needed.");
            string space=(light?"4":"12")+" GiB required";
            // If free space cannot be read with an IOException, only the required figure is shown.
            try{space+=", "+ProjectCopy.Format(new DriveInfo(Path.GetPathRoot(Host.Data)).AvailableFreeSpace)+" available";}catch(IOException){}
            facts.Text+=Environment.NewLine+"Installation space: "+space+".";}
        RefreshControls();
    }
    /// <summary>
    /// Derives every button's text, visibility and enabled state from the flags and inventory;
    /// normal means idle with no finished result and no pending restart.
    /// </summary>
    void RefreshControls(){
        if(inventory==null)return;
        bool normal=!busy&&!completed&&!restartPending;
        // Text is picked in order: restart, Update, Earlier, existing engine (Repair), then
        // Install.
        primary.Text=restartPending?"Restart Windows…":inventory.Kind==SetupKind.Update?"Update":inventory.Kind==SetupKind.Earlier?"Choose how to install…":inventory.HasEngine?"Repair":"Install";
        // Consent gates installing but not restarting.
        primary.Visible=restartPending||(normal&&inventory.CanInstall);primary.Enabled=restartPending||consent.Checked;
        remove.Visible=normal&&inventory.HasEngine;
        // The separate earlier-version removal appears only when the installed engine is being
        // updated or repaired.
        removeEarlier.Visible=normal&&inventory.HasEarlier&&(inventory.Kind==SetupKind.Update||inventory.Kind==SetupKind.Repair);
        abortResume.Visible=restartPending;
        cancel.Text=busy?"Cancel":restartPending?"Restart later":"Close";
        bool offerInstall=inventory.CanInstall&&!completed;
        launch.Visible=offerInstall;consent.Visible=offerInstall&&normal;
        memory.Visible=offerInstall&&normal&&!String.IsNullOrEmpty(memory.Text);
        consent.Enabled=launch.Enabled=memory.Enabled=normal;
        foreach(Button b in new Button[]{primary,remove,removeEarlier,details,abortResume,cancel})SetupAppearance.ActionStyle(b,b==primary||(b==cancel&&completed),status.Font);
        // After completion Enter closes the window; otherwise Enter triggers the primary button
        // only when it is visible and usable, else nothing.
        AcceptButton=completed?cancel:(normal&&primary.Visible&&primary.Enabled?primary:(IButtonControl)null);
    }
    /// <summary>
    /// Coalesces scroll requests into one posted callback, which runs after the pending layout.
    /// </summary>
    void QueueProgressView(){
        if(!showProgress||progressScrollQueued||IsDisposed||!IsHandleCreated)return;
        progressScrollQueued=true;
        BeginInvoke(new Action(delegate{progressScrollQueued=false;
            if(IsDisposed||!scroll.VerticalScroll.Visible||scroll.ClientSize.Height<1)return;
            // Positions are relative to the viewport: statusY is the status top, and logY is the
            // bottom of the first two log lines, or of the whole log if it is shorter.
            int statusY=scroll.PointToClient(status.PointToScreen(Point.Empty)).Y,visibleLog=Math.Min(log.Height,2*log.Font.Height+8);
            int logY=scroll.PointToClient(log.PointToScreen(new Point(0,visibleLog))).Y;
            // A status above the viewport scrolls up to it; otherwise the view scrolls down just
            // enough to show those log lines, never past the status. With statusY 300, logY 600
            // and a 500-pixel viewport, the target is min(300, 104) = 104.
            int target=statusY<0?statusY:Math.Max(0,Math.Min(statusY,logY-scroll.ClientSize.Height+4));
            // The AutoScrollPosition getter returns negative offsets while the setter takes
            // positive ones, hence the negation.
            if(target!=0)scroll.AutoScrollPosition=new Point(0,Math.Max(0,-scroll.AutoScrollPosition.Y+target));
        }));
    }
    void ShowTime(){timing.Text="Elapsed  "+elapsed.Elapsed.ToString(@"hh\:mm\:ss")+(String.IsNullOrEmpty(estimate)?String.Empty:"     "+estimate);}
    internal static void ShowHelp(IWin32Window owner){MessageBox.Show(owner,"First installation needs internet access and 12 GiB of free space. Windows may request administrator approval or a restart. After a restart sign in to the same account and continue Setup."+
        Environment.NewLine+Environment.NewLine+"An earlier source-based installation can be kept alongside this version or replaced. Replacement offers a verified copy of its projects. When both are installed, use HullCFD (compiled) for this version."+
        Environment.NewLine+Environment.NewLine+"Close the running HullCFD application before repair or removal. Use Show log for setup problems, or Save diagnostics in the application for a mesh or solve problem.","HullCFD installation help",MessageBoxButtons.OK,MessageBoxIcon.Information);}
    internal static void ShowLog(IWin32Window owner){try{
            // Picks the most recently written non-empty setup-*.log in the data folder, or null
            // when the folder is missing.
            var latest=!Directory.Exists(Host.Data)?null:new DirectoryInfo(Host.Data).EnumerateFiles("setup-*.log").Where(file=>file.Length>0).OrderByDescending(file=>file.LastWriteTimeUtc).FirstOrDefault();
            if(latest==null){MessageBox.Show(owner,"Setup creates a log when an operation begins.","Setup log");return;}
            // Starts Notepad from the system folder with the quoted path and without the shell;
            // any failure appears in a message box.
            Host.Plain(latest.FullName);Process.Start(new ProcessStartInfo(Path.Combine(Host.Sys,"notepad.exe"),Host.Quote(latest.FullName)){UseShellExecute=false});
        }catch(Exception x){MessageBox.Show(owner,x.Message,"Setup log");}}
    /// <summary>
    /// Defaults to No; Windows restarts only after explicit confirmation, and a failure to start
    /// the restart is shown as the status.
    /// </summary>
    void Restart(){if(MessageBox.Show(this,"Save your work before restarting Windows. Restart now and continue Setup at your next sign-in?","Restart Windows",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        try{new Host(Append).Run(Path.Combine(Host.Sys,"shutdown.exe"),new[]{"/r","/t","0"},30,null,false);}
        catch(Exception x){SetStatus(x.Message,Red);}}
    static string OptionsPath{get{return Path.Combine(Host.Data,"resume-options.json");}}
    sealed class ResumeOptions{public string Installer{get;set;}public bool Open{get;set;}public bool Memory{get;set;}}
    /// <summary>
    /// Saved options apply only when they were written by this same setup executable, matched by
    /// file hash; read errors are only logged.
    /// </summary>
    void ReadResumeOptions(){try{if(!File.Exists(OptionsPath))return;var options=Host.Read<ResumeOptions>(OptionsPath);
        if(options!=null&&options.Installer==Host.FileHash(Host.Self)){launch.Checked=options.Open;memory.Checked=options.Memory;}
    }catch(Exception x){Program.Log(x.Message);}}
    /// <summary>
    /// The record file holds the path of a verified project copy; the link shows only while that
    /// path exists.
    /// </summary>
    void RefreshCopy(){var record=Path.Combine(Host.Data,"earlier-project-copy.txt");Host.Plain(record);
        savedPath=File.Exists(record)?File.ReadAllText(record):null;
        saved.Visible=!String.IsNullOrEmpty(savedPath)&&File.Exists(savedPath);
        if(saved.Visible)saved.Text="Open folder of verified project copy: "+savedPath;}
    /// <summary>
    /// Can be called from any thread: it always logs to the file, and it posts to the log box only
    /// once a window handle exists.
    /// </summary>
    void Append(string message){
        Program.Log(message);
        if(IsDisposed||!IsHandleCreated)return;
        // Past 16000 characters the first 8000 are dropped, which bounds the text box. An
        // InvalidOperationException from a handle destroyed after the check is absorbed.
        try{BeginInvoke(new Action(delegate{if(IsDisposed)return;if(log.TextLength>16000)log.Text=log.Text.Substring(8000);log.AppendText(message+Environment.NewLine);}));}
        catch(InvalidOperationException){}
    }
    /// <summary>
    /// Enters the busy state with a marquee bar and a restarted clock; refreshing hides the idle
    /// buttons and relabels Cancel.
    /// </summary>
    void ShowWorking(string message){
        busy=showProgress=true;completed=restartPending=false;SetStatus(message,Blue);
        progress.Value=0;progress.Style=ProgressBarStyle.Marquee;progress.MarqueeAnimationSpeed=35;
        estimate=string.Empty;elapsed.Restart();timer.Start();RefreshControls();QueueProgressView();
    }
    /// <summary>
    /// Runs open only when selected and turns a launch failure into a report plus an amended
    /// result, so the setup outcome stays a success.
    /// </summary>
    internal static string OpenAfterSetup(bool selected,Action open,Action<string> report,string result){
        if(selected){try{open();}catch(Exception launchError){report("HullCFD could not open automatically. "+launchError.Message);return result+" Open HullCFD from its shortcut.";}}
        return result;
    }
    void ShowStage(int stage){progress.Style=ProgressBarStyle.Blocks;progress.Value=Math.Max(0,Math.Min(progress.Maximum,stage));}
    void BeginWork(string message,Func<Host,string> action){
        // A second request while busy is ignored.
        if(busy)return;
        // Stage and estimate callbacks come from the worker, so they post to the UI thread.
        host=new Host(Append);host.OnStage=stage=>BeginInvoke(new Action(delegate{ShowStage(stage);}));
        host.OnEstimate=value=>BeginInvoke(new Action(delegate{estimate=value;}));
        ShowWorking(message);
        Task.Run(delegate{
            string result=null,error=null;bool restart=false;
            try{Program.Exclusive(delegate{result=action(host);});}
            catch(Exception x){error=x.Message;restart=x is WindowsRestartRequired;Append(error);}
            // Skips the posting once the form is disposed, since BeginInvoke needs a live handle.
            if(!IsDisposed){BeginInvoke(new Action(delegate{FinishWork(result,error,restart);}));}
        });
    }
    /// <summary>
    /// Flags are set before ReadInventory so that its RefreshControls pass sees the final state.
    /// </summary>
    void FinishWork(string result,string error,bool restart){
        elapsed.Stop();timer.Stop();estimate=string.Empty;ShowTime();busy=false;showProgress=true;restartPending=restart;completed=error==null&&!restart;progress.MarqueeAnimationSpeed=0;
        progress.Style=ProgressBarStyle.Blocks;if(completed)progress.Value=progress.Maximum;
        // Rereading the inventory reflects what the operation changed, but it also resets the
        // title and notice, which the completion text below then replaces.
        ReadInventory();
        // Saved only on a restart, so ReadResumeOptions can restore the checkbox choices after
        // sign-in.
        if(restart){try{Host.Save(OptionsPath,new ResumeOptions{Installer=Host.FileHash(Host.Self),Open=launch.Checked,Memory=memory.Checked});}
            catch(Exception saveError){Append(saveError.Message);}}
        SetStatus(restart?"Restart Windows to continue Setup.":completed?result+" Choose Close to finish.":"Setup stopped. "+error,restart?Blue:completed?Green:Red);
        if(completed){title.Text="Hull Resistance CFD setup complete";
            notice.Text="Setup has finished. You can view the setup log or close this window.";
            facts.Visible=false;cancel.Select();}
        QueueProgressView();
    }
    /// <summary>
    /// Needs the engine record. When running from the installed directory, it hands off to a
    /// removal copy and closes.
    /// </summary>
    void Removal(){
        if(busy||!File.Exists(Engine.RecordPath))return;
        if(Maintenance.InInstalledDirectory()){Maintenance.OpenRemovalCopy();Close();return;}
        using(var ask=new Form{Text="Remove Hull Resistance CFD",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(550,206),MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}){
            var shortcutsOnly=new RadioButton{Text="Remove Windows shortcuts and registration. Keep projects and engine.",AutoSize=true,Checked=true,Left=16,Top=20};
            var engine=new RadioButton{Text="Remove the private Linux engine and its projects from this computer.",AutoSize=true,Left=16,Top=53};
            var back=new CheckBox{Text="Export a backup before removing the engine",Checked=true,Enabled=false,AutoSize=true,Left=37,Top=86};
            // A backup applies only to engine removal.
            engine.CheckedChanged+=delegate{back.Enabled=engine.Checked;};
            var work=new Button{Text="Continue",AutoSize=true,Left=330,Top=145,DialogResult=DialogResult.OK};
            var cancel=new Button{Text="Cancel",AutoSize=true,Left=423,Top=145,DialogResult=DialogResult.Cancel};
            ask.Controls.AddRange(new Control[]{shortcutsOnly,engine,back,work,cancel});ask.CancelButton=cancel;
            if(ask.ShowDialog(this)!=DialogResult.OK)return;
            string backup=null;bool erase=engine.Checked;
            if(erase&&back.Checked){using(var save=new SaveFileDialog{Filter="WSL backup (*.tar)|*.tar",FileName="HullCFD-backup.tar"}){
                // Cancelling the save dialog abandons the whole removal.
                if(save.ShowDialog(this)!=DialogResult.OK)return;backup=save.FileName;}}
            // Engine removal needs a second confirmation that defaults to No.
            if(erase&&MessageBox.Show(this,"Remove the verified private HullCFD engine and all projects in it?","Confirm engine removal",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            // The choices are captured in locals before the worker starts, so the disposed dialog
            // is never read.
            BeginWork("Removing HullCFD…",h=>{Program.StartLog();Maintenance.Remove(h,erase,backup);return erase?"HullCFD was removed.":"Windows shortcuts and registration were removed. Your projects and engine were kept.";});
        }
    }
}
}
