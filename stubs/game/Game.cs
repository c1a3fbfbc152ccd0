// Stand-in for the game Rissalto.Game.exe (a Godot program, not rebuilt here). It speaks the
// launcher's run-folder protocol: prints each status, writes ready, obeys an update request.
using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Needs RISSALTO_UPDATE_SESSION to name an existing folder, writes ready there by rename, then
/// polls status and request, exiting 0 on Enter, 73 on a request.
/// </summary>
static class Game {
    static int Main() {
        string run=Environment.GetEnvironmentVariable("RISSALTO_UPDATE_SESSION");
        if(string.IsNullOrEmpty(run)||!Directory.Exists(run)) {
            Console.Error.WriteLine("Rissalto.Game: start it from the launcher.");
            return 1;
        }
        string receipt=File.ReadAllText("release.rissalto",Encoding.ASCII).Split('\n')[0];
        string version=Encoding.ASCII.GetString(Convert.FromBase64String(receipt)).Split('\n')[1];
        Console.WriteLine("Rissalto.Game "+version+" (press Enter to quit)");
        int quit=0;
        new Thread(()=>{ if(Console.In.ReadLine()!=null)quit=1; }){ IsBackground=true }.Start();
        string ready=Path.Combine(run,"ready"),temporary=ready+".tmp";
        File.WriteAllText(temporary,version+"\n",Encoding.ASCII);
        File.Move(temporary,ready);
        string shown=null;
        while(Volatile.Read(ref quit)==0) {
            string status=Read(Path.Combine(run,"status"));
            if(status!=null&&status!=shown)Console.WriteLine("status: "+(shown=status));
            string request=Read(Path.Combine(run,"request"));
            if(request!=null) {
                Console.WriteLine("update requested: "+request);
                return 73;
            }
            Thread.Sleep(200);
        }
        return 0;
    }

    static string Read(string path) {
        try{
            return File.Exists(path)?File.ReadAllText(path,Encoding.ASCII).Trim():null;
        }catch(IOException){
            return null;
        }
    }
}
