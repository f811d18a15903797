/*
 * Reads a patch server address from a text file beside the client and accepts it only when it
 * matches one fixed HTTPS location. Update then fetches a tab-separated manifest from that address
 * and compares each listed file with disk by size and SHA-256. Only differing files are
 * downloaded, into a hidden state folder, and each is verified there. Once all are staged and no
 * client from that folder is running, they are swapped into place in order, and files already
 * applied are rolled back if a step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
internal static class IxlaViaLauncher
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder name, ref int size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// True when executable resolves to the client executable inside root; both paths are made
    /// absolute and compared ignoring case, so relative or differently cased paths still match.
    /// </summary>
    internal static bool SameClient(string root, string executable)
    {
        return string.Equals(Path.GetFullPath(Path.Combine(root, "metin2client.exe")), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
    }
    internal static bool IsClientRunning(string root)
    {
        foreach (Process p in Process.GetProcessesByName("metin2client"))
        {
            using (p)
            {
                // 0x1000 is the limited query access right that QueryFullProcessImageName needs; a
                // process that cannot be opened is skipped, not counted as running.
                IntPtr handle = OpenProcess(0x1000, false, p.Id);
                if (handle == IntPtr.Zero) continue;
                try
                {
                    // 32768 characters covers extended-length paths; size is in/out and holds the
                    // written length on success.
                    StringBuilder name = new StringBuilder(32768);
                    int size = name.Capacity;
                    if (QueryFullProcessImageName(handle, 0, name, ref size) && SameClient(root, name.ToString())) return true;
                }
                finally { CloseHandle(handle); }
            }
        }
        return false;
    }
    /// <summary>
    /// Lowercase hex without separators, the same form the manifest's hash column must have.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// One manifest entry: Path is the absolute destination, Hash and Size the expected values,
    /// Staged where the verified download waits before being applied.
    /// </summary>
    private sealed class Patch
    {
        internal string Path, Hash, Staged;
        internal long Size;
    }
    private static bool Matches(string path, Patch patch)
    {
        // A missing file never matches, and the hash is computed only when the length already
        // agrees.
        return File.Exists(path) && new FileInfo(path).Length == patch.Size && Hash(path) == patch.Hash;
    }
    /// <summary>
    /// Maps a '/'-separated manifest path under root. Each segment must be non-empty, not "." or
    /// "..", not end in a dot or space, and hold no invalid file name characters.
    /// </summary>
    private static string SafePath(string root, string relative)
    {
        foreach (string part in relative.Split('/'))
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Ruta de parche inválida.");
        string extension = Path.GetExtension(relative);
        // Allowed are paths under the top-level folders pack, BGM, lib or miles (exact case), a
        // root-level .dll, or the two named executables; "pack/a.eix" passes, while
        // "docs/readme.txt" or a bare "pack" throws.
        bool inClientFolder = relative.Split('/').Length > 1 && Array.Exists(new string[] { "pack", "BGM", "lib", "miles" }, dir => dir == relative.Split('/')[0]);
        bool rootFile = relative.Split('/').Length == 1 && (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) || relative == "metin2client.exe" || relative == "config.exe");
        if (!inClientFolder && !rootFile) throw new InvalidDataException("El parche contiene un archivo ajeno al cliente.");
        string combined = root;
        // Every component that already exists is checked, so a symbolic link or junction anywhere
        // on the path cannot redirect the write; components not yet created are not checked.
        foreach (string part in relative.Split('/')) {
            combined = Path.Combine(combined, part);
            if ((Directory.Exists(combined) || File.Exists(combined)) && (File.GetAttributes(combined) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("El parche no puede atravesar un vínculo.");
        }
        return combined;
    }
    /// <summary>
    /// Returns how many files differed and were replaced, 0 when all matched; progress gets a
    /// label, bytes done and bytes total.
    /// </summary>
    internal static int Update(string root, Uri source, Action<string, long, long> progress = null)
    {
        List<Patch> patches = new List<Patch>();
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string state = Path.Combine(root, ".ixlavia-update");
        if (Directory.Exists(state) && (File.GetAttributes(state) & FileAttributes.ReparsePoint) != 0) throw new IOException("La carpeta temporal del parche es un vínculo.");
        Directory.CreateDirectory(state);
        // The lock is held with FileShare.None for the whole update, so a second concurrent Update
        // on the same root fails here with IOException.
        using (File.Open(Path.Combine(state, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (WebClient client = new WebClient { Proxy = null })
        {
            client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            // Expected format: a header line, then lines of hash, size and relative path separated
            // by tabs.
            using (StreamReader reader = new StreamReader(client.OpenRead(new Uri(source, "manifest.tsv"))))
            {
                if (reader.ReadLine() != "IXLAVIA-PATCH-1") throw new InvalidDataException("El manifiesto de actualización no es válido.");
                string line;
                while ((line = reader.ReadLine()) != null) {
                    string[] fields = line.Split('\t');
                    long size;
                    // Rejects a wrong field count, a hash that is not 64 lowercase hex digits, a
                    // size with sign, spaces or separators, a path repeated ignoring case, or more
                    // than 4000 entries.
                    if (fields.Length != 3 || !Regex.IsMatch(fields[0], "^[a-f0-9]{64}$") || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) || !names.Add(fields[2]) || names.Count > 4000)
                        throw new InvalidDataException("El listado de archivos del parche no es válido.");
                    string target = SafePath(root, fields[2]);
                    // The name carries the entry's 1-based position, so entries with equal content
                    // get separate staging files; the third entry with hash h stages as
                    // h-3.verified.
                    Patch patch = new Patch { Path = target, Size = size, Hash = fields[0], Staged = Path.Combine(state, fields[0] + "-" + names.Count + ".verified") };
                    // Files already correct on disk drop out here and are never downloaded or
                    // replaced.
                    if (!Matches(target, patch)) patches.Add(patch);
                }
            }
            long total = 0, done = 0;
            // Files already verified in staging from an earlier interrupted run are neither
            // counted nor downloaded again.
            foreach (Patch patch in patches) if (!Matches(patch.Staged, patch)) total += patch.Size;
            foreach (Patch patch in patches) {
                if (Matches(patch.Staged, patch)) continue;
                string label = "Descargando " + Path.GetFileName(patch.Path);
                if (progress != null) progress(label, done, total);
                // A partial file never carries the .verified name; the finally block removes the
                // sidecar whether the download failed or was already moved.
                string temporary = patch.Staged + ".download";
                try {
                    if (File.Exists(temporary)) File.Delete(temporary);
                    using (Stream remote = client.OpenRead(new Uri(source, "files/" + patch.Hash)))
                    using (FileStream local = File.Open(temporary, FileMode.CreateNew)) {
                        byte[] buffer = new byte[131072];
                        long downloaded = 0;
                        int read;
                        while ((read = remote.Read(buffer, 0, buffer.Length)) > 0) {
                            downloaded += read;
                            // Stops as soon as more bytes arrive than declared; a short download
                            // is caught by Matches below.
                            if (downloaded > patch.Size) throw new InvalidDataException("Descarga más grande de lo previsto.");
                            local.Write(buffer, 0, read);
                            done += read;
                            if (progress != null) progress(label, done, total);
                        }
                    }
                    if (!Matches(temporary, patch)) throw new InvalidDataException("La descarga no coincide con el archivo publicado.");
                    if (File.Exists(patch.Staged)) File.Delete(patch.Staged);
                    File.Move(temporary, patch.Staged);
                } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            if (progress != null) progress("Aplicando archivos verificados…", total, total);
            // Checked after downloading, just before any file is replaced.
            if (IsClientRunning(root)) throw new IOException("Cierra IxlaVia de esta carpeta antes de aplicar el parche.");
            // Opening each existing target exclusively and closing it at once throws if another
            // process holds it, before anything has changed.
            foreach (Patch patch in patches) if (File.Exists(patch.Path)) using (File.Open(patch.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            Stack<Patch> applied = new Stack<Patch>();
            try {
                foreach (Patch patch in patches) {
                    Directory.CreateDirectory(Path.GetDirectoryName(patch.Path));
                    // The backup is named by the patch's index among applied ones, n.previous; a
                    // newly created file is moved and gets no backup.
                    string previous = Path.Combine(state, applied.Count.ToString(CultureInfo.InvariantCulture) + ".previous");
                    if (File.Exists(patch.Path)) File.Replace(patch.Staged, patch.Path, previous); else File.Move(patch.Staged, patch.Path);
                    applied.Push(patch);
                }
            } catch {
                // Undoes in reverse order. After Pop, Count equals the index used when that patch
                // was applied, so the same n.previous is found: replaced files get their backup
                // back and the new content returns to Staged, while created files move back to
                // Staged.
                while (applied.Count > 0) {
                    Patch patch = applied.Pop();
                    string previous = Path.Combine(state, applied.Count.ToString(CultureInfo.InvariantCulture) + ".previous");
                    if (File.Exists(previous)) File.Replace(previous, patch.Path, patch.Staged); else File.Move(patch.Path, patch.Staged);
                }
                throw;
            }
            // After success, backups are removed; staged files were already consumed by Replace or
            // Move.
            for (int i = 0; i < patches.Count; i++) { string previous = Path.Combine(state, i.ToString(CultureInfo.InvariantCulture) + ".previous"); if (File.Exists(previous)) File.Delete(previous); }
        }
        return patches.Count;
    }
    internal static Uri ReadSource(string directory)
    {
        string path = Path.Combine(directory, "Servidor-Parche.txt");
        if (!File.Exists(path)) throw new IOException("Extrae el paquete del launcher junto al cliente.");
        // Whitespace around the address is trimmed; text that is not an absolute URI makes the
        // constructor throw.
        Uri source = new Uri(File.ReadAllText(path).Trim());
        // Only one exact location passes: HTTPS on port 443 at a fixed host and path /parches/,
        // with no user info, query or fragment. The trailing slash matters because Update resolves
        // manifest.tsv and files/ relative to it.
        if (source.Scheme != Uri.UriSchemeHttps
            || !source.Host.Equals("patch-server.example", StringComparison.OrdinalIgnoreCase)
            || source.Port != 443
            || source.AbsolutePath != "/parches/"
            || source.UserInfo.Length != 0
            || source.Query.Length != 0
            || source.Fragment.Length != 0)
            throw new InvalidDataException("Usa la dirección oficial del actualizador de IxlaVia.");
        return source;
    }
}
