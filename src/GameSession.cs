/*
 * Starts the game executable from an installed slot and gives it a fresh per-run directory under
 * the store root, whose path is passed through an environment variable. The launcher and the game
 * then exchange small newline-terminated files in that directory: Set writes files such as
 * "status", and WaitForHealthy polls for a "ready" file that must contain the slot's version.
 * Dispose deletes the directory only if the game process has already exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

sealed class GameSession : IDisposable {
    internal const int UpdateExit = 73;
    internal readonly Process Game;
    internal readonly string DirectoryPath;
    private readonly Version version;

    internal GameSession(Store store,string slot,string status) {
        version=store.ReadInstalled(slot).Version;
        string slotDirectory=store.DirectoryFor(slot);
        // A new GUID for each session keeps run directories from colliding with leftovers or with
        // other sessions.
        DirectoryPath=Path.Combine(store.Root,"run-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryPath);
        try{
            Set("status",status);
            var start=new ProcessStartInfo(Path.Combine(slotDirectory,Release.Game)){
                WorkingDirectory=slotDirectory,
                UseShellExecute=false
            };
            start.EnvironmentVariables["RISSALTO_UPDATE_SESSION"]=DirectoryPath;
            Game=Process.Start(start)
                ?? throw new IOException("Unable to start SysaDex.");
        }catch{
            Store.BestEffortRemove(DirectoryPath);
            throw;
        }
    }

    internal bool WaitForHealthy(TimeSpan timeout) {
        var clock=Stopwatch.StartNew();
        long seenAt=-1;
        string ready=Path.Combine(DirectoryPath,"ready");
        bool exited=false;
        while(!exited&&clock.Elapsed<timeout){
            exited=Game.WaitForExit(100);
            if(seenAt<0&&File.Exists(ready)){
                try{
                    if(Encoding.ASCII.GetString(Paths.ReadBounded(ready,64))==
                       version.ToString()+"\n")seenAt=clock.ElapsedMilliseconds;
                }catch(IOException){
                }catch(InvalidDataException){
                }
            }
            // Healthy means the matching ready file was seen and the process then stayed alive for
            // 1500 ms; e.g. seen at 2000 ms, true once the clock reaches 3500 ms.
            if(!exited&&seenAt>=0&&clock.ElapsedMilliseconds-seenAt>=1500)return true;
        }
        // A game that signalled readiness and then exited with code 0 also counts as healthy.
        if(Game.HasExited&&Game.ExitCode==0&&seenAt>=0)return true;
        if(!Game.HasExited){
            try{
                Game.Kill();
            }catch(InvalidOperationException){
                // Kill can fail because the process exited in the meantime, so it only rethrows if
                // the process is still running.
                if(!Game.HasExited)throw;
            }
            if(!Game.WaitForExit(5000))
                throw new IOException("SysaDex did not exit after failed startup.");
        }
        return false;
    }

    internal void Set(string file,string value) {
        Paths.WriteAtomic(Path.Combine(DirectoryPath,file),value+"\n");
    }

    public void Dispose() {
        bool removable=Game.HasExited;
        Game.Dispose();
        if(removable)Store.BestEffortRemove(DirectoryPath);
    }
}
