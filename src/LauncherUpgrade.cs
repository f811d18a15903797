/*
 * Keeps the launcher executable up to date by swapping it for a newer build. Check compares the
 * running file's SHA-256 with a published digest, downloads a verified copy beside it if they
 * differ, and starts that copy with the current process id, path and arguments encoded in Base64.
 * The copy runs ReplaceMode, waits for the old process to exit, overwrites the old path with
 * itself and restarts it with the original arguments. Both methods return true when the caller
 * should exit.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.RegularExpressions;

internal static class LauncherUpgrade {
    /// <summary>
    /// Hashes as lowercase hex with no dashes, the same form the published digest is checked
    /// against.
    /// </summary>
    private static string Digest(string file) {
        using (FileStream s=File.OpenRead(file))
        using (SHA256 h=SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
    }
    internal static bool ReplaceMode(string[] args) {
        if (args.Length!=4 || args[0]!="--replace-launcher") return false;
        int pid=int.Parse(args[1]);
        string old=Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
        string current=Assembly.GetExecutingAssembly().Location;
        old=Path.GetFullPath(old);
        // Only a file named like the launcher in this copy's own folder may be overwritten.
        if(!String.Equals(Path.GetDirectoryName(old),Path.GetDirectoryName(current),StringComparison.OrdinalIgnoreCase)||Path.GetFileName(old)!="Jugar-IxlaVia.exe") throw new IOException("Destino de launcher inválido");
        // Polls for up to 30 seconds, since Mono cannot wait on a process that is not its child.
        try { using(Process p=Process.GetProcessById(pid)){ for(int w=0;!p.HasExited;w++) { if(w==300) throw new IOException("El launcher anterior sigue abierto"); Thread.Sleep(100); } } } catch(ArgumentException) {}
        // Tries up to 21 times, 500 ms apart, because the old file may stay locked briefly after
        // exit; the last failure is rethrown.
        for(int i=0;;i++) { try { File.Copy(current,old,true); break; } catch(IOException) { if(i==20) throw; Thread.Sleep(500); } }
        Process.Start(new ProcessStartInfo(old,Encoding.UTF8.GetString(Convert.FromBase64String(args[3]))){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(old)});
        return true;
    }
    internal static bool Check(Uri source, string arguments) {
        string current=Assembly.GetExecutingAssembly().Location;
        if(Path.GetFileName(current)!="Jugar-IxlaVia.exe") return false;
        using (var client=new WebClient()) {
            client.Proxy=null;
            client.Headers[HttpRequestHeader.CacheControl]="no-cache";
            string expected=client.DownloadString(new Uri(source,"launcher.sha256")).Trim();
            if(!Regex.IsMatch(expected,"^[a-f0-9]{64}$")) throw new IOException("Firma de launcher inválida");
            if(Digest(current)==expected) return false;
            // The first 16 hex digits keep each version's file distinct, so a verified leftover
            // from an earlier run is reused.
            string file=Path.Combine(Path.GetDirectoryName(current),".launcher-next-"+expected.Substring(0,16)+".exe");
            // The download goes to a side file and is moved into place only after its digest
            // matches.
            if(!File.Exists(file)||Digest(file)!=expected) { string partial=file+".download"; client.DownloadFile(new Uri(source,"files/"+expected),partial); if(Digest(partial)!=expected) throw new IOException("Launcher descargado incompleto"); if(File.Exists(file)) File.Delete(file); File.Move(partial,file); }
            // Empty arguments are sent as a space, because empty Base64 would drop a field and
            // ReplaceMode needs exactly four.
            var psi=new ProcessStartInfo(file,"--replace-launcher "+Process.GetCurrentProcess().Id+" "+Convert.ToBase64String(Encoding.UTF8.GetBytes(current))+" "+Convert.ToBase64String(Encoding.UTF8.GetBytes(arguments.Length==0?" ":arguments)));
            psi.UseShellExecute=true; psi.WorkingDirectory=Path.GetDirectoryName(current); Process.Start(psi); return true;
        }
    }
}
