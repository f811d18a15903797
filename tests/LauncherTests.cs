/*
 * Exercises IxlaViaLauncher and LauncherUpgrade against an in-process HTTP server on loopback.
 * PatchServer keeps a manifest of hash, size and name lines as entries are published, and serves
 * it together with each file's bytes under files/<hash>. A test publishes entries, points the
 * launcher at Source, and then checks the client folder on disk. Each test works in its own temp
 * folder from NewFolder, and the assembly attribute makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Serves files on loopback the way the patch server publishes them under /parches/.
/// </summary>
sealed class PatchServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Gains one line per Publish call. The whole text is re-encoded into Files after each call, so
    /// the served manifest always lists every entry published so far.
    /// </summary>
    readonly StringBuilder manifest = new StringBuilder("IXLAVIA-PATCH-1\n");
    /// <summary>
    /// Maps the path below Source to the bytes served for it. Tests may also add entries directly,
    /// as the launcher.sha256 test does.
    /// </summary>
    internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    internal readonly Uri Source;

    internal PatchServer()
    {
        // Binding to port 0 lets the system pick a free port. That port is read and then released
        // so that HttpListener can claim it under the /parches/ prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Source = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/parches/");
        probe.Stop();
        listener.Prefixes.Add(Source.ToString());
        listener.Start();
        // Keeps one request pending at a time. Serve queues the next one before it answers the
        // current one.
        listener.BeginGetContext(Serve, null);
    }

    internal static string Hash(byte[] data)
    {
        // Gives lowercase hex without dashes. For example, BitConverter's "AB-01" becomes "ab01",
        // the form used both in the manifest and in file paths.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // Lists name in the manifest with the hash and size of listed, and serves served under that hash.
    internal void Publish(string name, string listed, string served = null)
    {
        byte[] data = Encoding.UTF8.GetBytes(listed);
        // The size is the UTF-8 byte count, not the character count. So "nuevo y más" is 12 bytes
        // for 11 characters.
        manifest.Append(Hash(data) + "\t" + data.Length + "\t" + name + "\n");
        Files["manifest.tsv"] = Encoding.UTF8.GetBytes(manifest.ToString());
        // A non-null served makes the download differ from what the manifest promises. This drives
        // the hash-mismatch and oversize cases.
        Files["files/" + Hash(data)] = served == null ? data : Encoding.UTF8.GetBytes(served);
    }

    void Serve(IAsyncResult result)
    {
        HttpListenerContext context;
        // Dispose closes the listener, which ends the pending call with one of these exceptions.
        // Returning there stops the serving loop.
        try { context = listener.EndGetContext(result); } catch (ObjectDisposedException) { return; } catch (HttpListenerException) { return; }
        listener.BeginGetContext(Serve, null);
        byte[] body;
        // Strips Source's path, so /parches/files/<hash> looks up files/<hash>. Any path not in
        // Files gets a 404 with an empty body.
        if (Files.TryGetValue(context.Request.Url.AbsolutePath.Substring(Source.AbsolutePath.Length), out body))
            context.Response.OutputStream.Write(body, 0, body.Length);
        else
            context.Response.StatusCode = 404;
        context.Response.Close();
    }

    public void Dispose() { listener.Close(); }
}

public class LauncherTests
{
    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ixlavia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // Encodes an argument of --replace-launcher as LauncherUpgrade.Check does.
    internal static string Encode(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// Builds a client whose pack/root.epk holds "viejo" and whose python27.dll already matches
    /// what the tests publish, so only changed entries should be replaced.
    /// </summary>
    static string ClientWithOldPack()
    {
        string root = NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "pack"));
        File.WriteAllText(Path.Combine(root, "pack", "root.epk"), "viejo");
        File.WriteAllText(Path.Combine(root, "python27.dll"), "igual");
        return root;
    }

    [Fact]
    public void Update_replaces_changed_files_and_then_finds_none()
    {
        string root = ClientWithOldPack();
        using (var server = new PatchServer())
        {
            server.Publish("python27.dll", "igual");
            server.Publish("pack/root.epk", "nuevo");
            server.Publish("lib/nuevo.py", "creado");
            var phases = new List<string>();
            // Expects 2 because root.epk changed and lib/nuevo.py is new. python27.dll matches its
            // listed hash and is skipped. The progress callback receives the phase text that names
            // the file.
            Assert.Equal(2, IxlaViaLauncher.Update(root, server.Source, (phase, done, total) => phases.Add(phase)));
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(root, "pack", "root.epk")));
            Assert.Equal("creado", File.ReadAllText(Path.Combine(root, "lib", "nuevo.py")));
            Assert.Contains("Descargando root.epk", phases);
            // A second run against the same manifest must find nothing left to replace.
            Assert.Equal(0, IxlaViaLauncher.Update(root, server.Source));
        }
    }

    /// <summary>
    /// Each row adds one bad entry after a valid root.epk entry: a name outside the client, a path
    /// escaping through "..", served bytes that differ from the listed hash, and served bytes
    /// longer than the listed size.
    /// </summary>
    [Theory]
    [InlineData("Servidor-Parche.txt", "nuevo", null, "ajeno al cliente")]
    [InlineData("pack/../python27.dll", "nuevo", null, "inválida")]
    [InlineData("lib/nuevo.py", "nuevo", "otro!", "no coincide")]
    [InlineData("lib/nuevo.py", "nuevo", "nuevo y más", "más grande")]
    public void Update_refuses_foreign_entries_and_bad_downloads_before_replacing(string name, string listed, string served, string reason)
    {
        string root = ClientWithOldPack();
        using (var server = new PatchServer())
        {
            server.Publish("pack/root.epk", "nuevo");
            server.Publish(name, listed, served);
            Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => IxlaViaLauncher.Update(root, server.Source)).Message);
            // root.epk must still hold "viejo", which shows the failure leaves earlier entries
            // unreplaced.
            Assert.Equal("viejo", File.ReadAllText(Path.Combine(root, "pack", "root.epk")));
        }
    }

    [Fact]
    public void Update_rolls_back_replaced_files_when_a_later_one_fails()
    {
        string root = ClientWithOldPack();
        // A file named lib stops the folder lib/ from being made, after root.epk was replaced.
        File.WriteAllText(Path.Combine(root, "lib"), "");
        using (var server = new PatchServer())
        {
            server.Publish("pack/root.epk", "nuevo");
            server.Publish("lib/nuevo.py", "creado");
            // ThrowsAny accepts any IOException subtype raised while making the folder.
            Assert.ThrowsAny<IOException>(() => IxlaViaLauncher.Update(root, server.Source));
            // The already-replaced root.epk must be restored to its old content.
            Assert.Equal("viejo", File.ReadAllText(Path.Combine(root, "pack", "root.epk")));
        }
    }

    [Fact]
    public void ReadSource_accepts_only_the_official_address_beside_the_launcher()
    {
        string directory = NewFolder();
        // With no address file beside it, reading fails with IOException.
        Assert.Throws<IOException>(() => IxlaViaLauncher.ReadSource(directory));
        string path = Path.Combine(directory, "Servidor-Parche.txt");
        // The trailing newline must be tolerated.
        File.WriteAllText(path, "https://patch-server.example/parches/\n");
        Assert.Equal(new Uri("https://patch-server.example/parches/"), IxlaViaLauncher.ReadSource(directory));
        File.WriteAllText(path, "https://otro-servidor.example/parches/");
        // A different host is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => IxlaViaLauncher.ReadSource(directory));
    }

    [Fact]
    public void Check_finds_no_upgrade_when_the_published_hash_is_the_running_launcher()
    {
        using (var server = new PatchServer())
        {
            // Publishes the hash of the assembly under test, so Check sees the running launcher as
            // current and returns false.
            server.Files["launcher.sha256"] = Encoding.ASCII.GetBytes(PatchServer.Hash(File.ReadAllBytes(typeof(LauncherUpgrade).Assembly.Location)) + "\n");
            Assert.False(LauncherUpgrade.Check(server.Source, ""));
        }
    }

    [Fact]
    public void ReplaceMode_ignores_other_arguments_and_refuses_another_target()
    {
        // Without --replace-launcher as the first argument it returns false.
        Assert.False(LauncherUpgrade.ReplaceMode(new[] { "--local", "juego" }));
        string other = Path.Combine(Path.GetDirectoryName(typeof(LauncherUpgrade).Assembly.Location), "Otro.exe");
        // The target sits beside the launcher but is not its file, so it must be refused with
        // IOException.
        Assert.Throws<IOException>(() => LauncherUpgrade.ReplaceMode(new[] { "--replace-launcher", "1", Encode(other), Encode(" ") }));
    }
}
