/*
 * Main holds an exclusive lock file and builds the store and update feed from embedded resources.
 * It stops if a game from the versions folder is already running, undoes an unfinished trial, and
 * seeds an install from files beside the executable. It then copies the launcher and a Start-menu
 * shortcut into the store root, runs one update check behind a small window, and enters Run. Run
 * starts a slot through StartGame, which prefers a pending update, then the active slot, then the
 * previous one, and watches the game while polling the feed in the background. An exit with
 * UpdateExit after an update request restarts the loop. The store's Active, Pending and Previous
 * slot names are empty strings when unset.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

sealed class Launcher {
    private static readonly TimeSpan StartupHealth=TimeSpan.FromSeconds(45);
    private static readonly TimeSpan PollInterval=TimeSpan.FromSeconds(45);
    private readonly Store store;
    private readonly UpdateFeed feed;

    internal Launcher(Store store,UpdateFeed feed) {
        this.store=store;
        this.feed=feed;
    }

    internal bool RunningGameExists() {
        // Appending the separator makes only executables inside the versions folder match, not a
        // sibling folder that shares the same name prefix.
        string folder=store.Versions+Path.DirectorySeparatorChar;
        foreach(Process candidate in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(Release.Game))){
            using(candidate)
                try{
                    if(candidate.MainModule.FileName.StartsWith(
                        folder,StringComparison.OrdinalIgnoreCase))return true;
                }catch(Win32Exception){
                }catch(InvalidOperationException){
                }
        }
        return false;
    }

    internal void UseSeed(string source) {
        string receiptPath=Path.Combine(source,Store.Receipt);
        string payload=Path.Combine(source,"payload.zip");
        // With neither a receipt nor a payload beside the executable there is nothing to seed.
        if(!File.Exists(receiptPath)&&!File.Exists(payload))return;
        var release=store.ReadReceipt(receiptPath);
        // When an active slot exists, a seed is used only if the store reports its release as new.
        if(!store.IsNew(release)&&store.State.Active!="")return;
        // With no active slot, seeding is skipped once Highest is above 0.0.0, so a seed only
        // bootstraps a store that has no recorded version.
        if(store.State.Active==""&&store.State.Highest.CompareTo(new Version(0,0,0))>0)return;
        store.Stage(release,payload);
        // A store with no active slot takes the seed as its active slot at once; otherwise the
        // staged release is handed to Queue.
        if(store.State.Active=="") {
            store.State.Active=release.Slot;
            store.State.Highest=release.Version;
            store.Save();
        }else store.Queue(release);
    }

    internal void Run(string status) {
        // Each pass starts a session and watches it. A watch that ends in an accepted update
        // request loops with status "staged"; any other outcome ends the launcher.
        while(true){
            using(GameSession session=StartGame(ref status,StartupHealth)) {
                if(Watch(session))status="staged";
                else break;
            }
        }
    }

    internal GameSession StartGame(ref string status,TimeSpan healthTimeout) {
        // The pending slot is tried first. Trial is saved before the launch so that an interrupted
        // trial is seen by Main at the next start and rolled back.
        if(store.State.Pending!="") {
            store.State.Trial=true;
            store.Save();
            GameSession candidate=TryLaunch(store.State.Pending,"updated",healthTimeout);
            if(candidate!=null) {
                store.CommitTrial();
                store.Cleanup();
                return candidate;
            }
            // The pending slot failed its health check, so the trial is cleared and the active
            // slot is started with status "rollback".
            store.ClearTrial();
            status="rollback";
        }
        if(store.State.Active!="") {
            GameSession recovered=TryLaunch(store.State.Active,status,healthTimeout);
            if(recovered!=null)return recovered;
        }
        // Without a previous slot there is nothing left to fall back to.
        if(store.State.Previous=="")
            throw new IOException(
                "Impossibile avviare SysaDex. Ripeti l'installazione con un pacchetto aggiornato.");
        GameSession old=TryLaunch(store.State.Previous,"rollback",healthTimeout);
        if(old==null)
            throw new IOException("Impossibile avviare anche la versione precedente di SysaDex.");
        // The previous slot started, so it becomes active and is no longer kept as the fallback
        // before cleanup runs.
        store.State.Active=store.State.Previous;
        store.State.Previous="";
        store.Save();
        store.Cleanup();
        return old;
    }

    private GameSession TryLaunch(string slot,string status,TimeSpan healthTimeout) {
        GameSession candidate;
        // These construction failures mean the slot cannot start, so TryLaunch returns null and
        // StartGame moves on; other exception types propagate.
        try{
            candidate=new GameSession(store,slot,status);
        }catch(IOException){
            return null;
        }catch(InvalidDataException){
            return null;
        }catch(UnauthorizedAccessException){
            return null;
        }catch(CryptographicException){
            return null;
        }catch(Win32Exception){
            return null;
        }
        try{
            if(candidate.WaitForHealthy(healthTimeout))return candidate;
        }catch{
            candidate.Dispose();
            throw;
        }
        candidate.Dispose();
        return null;
    }

    private bool Watch(GameSession game) {
        var checks=new Stopwatch();
        checks.Start();
        using(var stop=new CancellationTokenSource()) {
            Task<string> background=null;
            bool signalled=false;
            // Loops in 150 ms steps until the game exits, with at most one feed check in flight at
            // a time.
            while(!game.Game.WaitForExit(150)) {
                // A finished check's result string becomes the game's status, and the poll timer
                // restarts from that moment.
                if(background!=null&&background.IsCompleted){
                    string result=background.GetAwaiter().GetResult();
                    game.Set("status",result);
                    background=null;
                    checks.Restart();
                }
                // Once a slot is pending, the game is sent a request file with that slot's
                // version, once per session, and no further checks start.
                if(background==null&&!signalled&&store.State.Pending!="") {
                    game.Set("request",Release.SlotVersion(store.State.Pending).ToString());
                    signalled=true;
                }
                if(background==null&&!signalled&&checks.Elapsed>=PollInterval)
                    background=Task.Run(()=>feed.Check(store,stop.Token,()=>game.Set("status","preparing")));
            }
            // Cancelling and then awaiting the last check makes it finish before the session is
            // disposed, and rethrows any failure it had.
            stop.Cancel();
            if(background!=null)background.GetAwaiter().GetResult();
            // Run restarts only when a request was sent and the game exited with UpdateExit.
            return signalled&&game.Game.ExitCode==GameSession.UpdateExit;
        }
    }

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        try{
            string source=AppDomain.CurrentDomain.BaseDirectory;
            string localData=Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            if(string.IsNullOrEmpty(localData))
                throw new IOException("Cartella locale utente non disponibile.");
            string root=Path.Combine(localData,"RISSALTO");
            Directory.CreateDirectory(root);
            Paths.Regular(root,true);
            // The exclusive lease allows only one launcher instance; if another process holds it,
            // this one quits silently.
            using(FileStream instanceLease=TryLease(root)) {
                if(instanceLease==null)return;
                byte[] key=Convert.FromBase64String(Resource("release-key"));
                var store=new Store(root,key);
                using(var feed=new UpdateFeed(new Uri(Resource("release-feed")),
                    new HttpClientHandler { AllowAutoRedirect=false })) {
                    var launcher=new Launcher(store,feed);
                    if(launcher.RunningGameExists())return;
                    string startup="checking";
                    // Trial still set at startup means the last trial launch never committed, so
                    // it is undone and the run starts as a rollback.
                    if(store.State.Trial) {
                        store.ClearTrial();
                        startup="rollback";
                    }
                    store.Cleanup();
                    // Seeding is skipped while an update is already pending.
                    if(store.State.Pending=="")launcher.TryUseSeed(source);
                    launcher.InstallLauncher();
                    var updateCheck=CheckBeforeTitle(feed,store);
                    // A startup "rollback" status is kept unless the pre-title check staged an
                    // update.
                    if(startup!="rollback"||updateCheck=="staged")startup=updateCheck;
                    launcher.Run(startup);
                }
            }
        }catch(Exception) {
            MessageBox.Show("SysaDex non si è avviato. Chiudi eventuali sessioni di gioco e riprova da un pacchetto ufficiale aggiornato.",
                "SysaDex",MessageBoxButtons.OK,MessageBoxIcon.Hand);
        }
    }

    internal static FileStream TryLease(string root) {
        string lease=Path.Combine(root,"launcher.lock");
        if(File.Exists(lease))Paths.Regular(lease,false);
        try{
            return new FileStream(lease,FileMode.OpenOrCreate,
                FileAccess.ReadWrite,FileShare.None);
        }catch(IOException failure) {
            // The low 16 bits of HResult carry the Win32 error code. Only codes 32 and 33 return
            // null; any other I/O failure propagates.
            int code=failure.HResult&0xffff;
            if(code!=32&&code!=33)throw;
            return null;
        }
    }

    private void TryUseSeed(string source) {
        try{
            UseSeed(source);
        }catch(IOException) {
            // Seeding problems are tolerated while an active slot can still be launched; on a
            // store with no active slot they abort startup.
            if(store.State.Active=="")throw;
        }catch(InvalidDataException) {
            if(store.State.Active=="")throw;
        }catch(UnauthorizedAccessException) {
            if(store.State.Active=="")throw;
        }catch(CryptographicException) {
            if(store.State.Active=="")throw;
        }catch(FormatException) {
            if(store.State.Active=="")throw;
        }
    }

    private void InstallLauncher() {
        string destination=Path.Combine(store.Root,"RISSALTO.exe");
        // The launcher is copied into the store root before the shortcut that targets that copy is
        // created.
        RefreshInstalledLauncher(destination);
        string programs=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if(string.IsNullOrEmpty(programs))return;
        try{
            Type shellType=Type.GetTypeFromProgID("WScript.Shell");
            if(shellType==null)return;
            dynamic shell=Activator.CreateInstance(shellType);
            string shortcut=Path.Combine(programs,"SysaDex.lnk");
            // An existing shortcut is left untouched.
            if(File.Exists(shortcut))return;
            string legacyShortcut=Path.Combine(programs,"RISSALTO.lnk");
            // A shortcut with the older name is deleted only when it points at this launcher and
            // store root, and failures to delete it are ignored.
            if(File.Exists(legacyShortcut)) {
                dynamic legacy=shell.CreateShortcut(legacyShortcut);
                if(IsOurShortcut(legacy,destination)) {
                    try{
                        File.Delete(legacyShortcut);
                    }catch(IOException){
                    }catch(UnauthorizedAccessException){
                    }
                }
            }
            dynamic link=shell.CreateShortcut(shortcut);
            link.TargetPath=destination;
            link.WorkingDirectory=store.Root;
            link.Save();
        }catch(COMException){
        }catch(RuntimeBinderException){
        }
    }

    private bool IsOurShortcut(dynamic shortcut,string destination) {
        try{
            string target=shortcut.TargetPath as string;
            string workingDirectory=shortcut.WorkingDirectory as string;
            return !string.IsNullOrEmpty(target)&&!string.IsNullOrEmpty(workingDirectory)&&
                string.Equals(Path.GetFullPath(target),Path.GetFullPath(destination),
                    StringComparison.OrdinalIgnoreCase)&&
                string.Equals(Path.GetFullPath(workingDirectory),Path.GetFullPath(store.Root),
                    StringComparison.OrdinalIgnoreCase);
        }catch(COMException){
            return false;
        }catch(RuntimeBinderException){
            return false;
        }
    }

    private static void RefreshInstalledLauncher(string destination) {
        var running=Assembly.GetExecutingAssembly();
        // Nothing is copied when the launcher is already running from the installed location.
        if(string.Equals(running.Location,destination,StringComparison.OrdinalIgnoreCase))return;
        if(File.Exists(destination)) {
            Paths.Regular(destination,false);
            try{
                // An installed copy with an equal or newer assembly version is kept. An unreadable
                // image falls through and is overwritten.
                if(AssemblyName.GetAssemblyName(destination).Version>=running.GetName().Version)
                    return;
            }catch(BadImageFormatException){
            }
        }
        // The running executable is read with a bound of 8388608 bytes (8 MiB) and written
        // atomically over the destination.
        Paths.WriteAtomic(destination,Paths.ReadBounded(running.Location,8388608));
    }

    private static string CheckBeforeTitle(UpdateFeed feed,Store store) {
        using(var icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location))
        using(var notice=new Form {
            Text="SysaDex",
            StartPosition=FormStartPosition.CenterScreen,
            FormBorderStyle=FormBorderStyle.FixedDialog,
            ClientSize=new Size(365,58),
            ControlBox=false,
            Icon=icon
        }) {
            var message=new Label {
                Text="Verifica degli aggiornamenti…",
                AutoSize=true,
                Left=18,
                Top=17
            };
            // Closing by the user is blocked, so the window stays open until the check finishes.
            notice.FormClosing+=(sender,e)=>e.Cancel=
                e.CloseReason==CloseReason.UserClosing;
            notice.Controls.Add(message);
            notice.Show();
            notice.Refresh();
            int applying=0;
            bool showingInstall=false;
            // The callback only sets a flag on the worker thread; the UI thread reads it and
            // changes the label.
            Task<string> check=Task.Run(()=>feed.Check(store,CancellationToken.None,
                ()=>Interlocked.Exchange(ref applying,1)));
            // Waits in 40 ms steps and pumps window messages so the notice stays responsive while
            // the check runs.
            while(!check.Wait(40)) {
                if(!showingInstall&&Volatile.Read(ref applying)!=0) {
                    message.Text="Aggiornamento in corso…";
                    showingInstall=true;
                }
                Application.DoEvents();
            }
            return check.GetAwaiter().GetResult();
        }
    }

    private static string Resource(string name) {
        using(Stream stream=Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(name))
        using(var reader=new StreamReader(stream,Encoding.ASCII)) {
            // Resource text is read as ASCII and trimmed, so trailing newlines in the key or the
            // feed address do not matter.
            return reader.ReadToEnd().Trim();
        }
    }
}
