/*
 * Runs the built launcher under Mono as a separate process and drives it from outside. xdotool
 * clicks at window coordinates, and the log file beside the launcher is polled to learn which
 * state it reached. Client folders hold empty required files and shell scripts named like the game
 * and settings programs, which touch a .started file, so each launch shows up on disk. One test
 * starts a Python patch server script and checks the launcher replacing itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built launcher as its own process with Mono on the display that xvfb-run gives the tests.
/// </summary>
public class WindowTests
{
    static readonly string Built = typeof(IxlaViaLauncher).Assembly.Location;

    static Process Run(string program, string arguments)
    {
        return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
    }

    // A launcher folder that holds only the launcher, so no self-update is checked.
    static string Launcher()
    {
        // Copies the build under the expected launcher name into a fresh folder.
        string launcher = Path.Combine(LauncherTests.NewFolder(), "Jugar-IxlaVia.exe");
        File.Copy(Built, launcher);
        return launcher;
    }

    static bool WaitFor(Func<bool> condition)
    {
        // Checks every 100 ms up to 300 times, about 30 s in all. The final check is returned, so
        // a success on the last try still counts.
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    static string Log(string launcher)
    {
        string path = Path.Combine(Path.GetDirectoryName(launcher), "Registro-IxlaVia.txt");
        // Returns empty text until the log exists, so polling conditions simply stay false.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    // A client folder with the files that the check requires, and programs that leave a mark when started.
    static string Client(params string[] without)
    {
        string root = LauncherTests.NewFolder();
        // Paths listed in without are left out as files, but their folders are still created.
        foreach (var required in new[] { "python27.dll", "granny2.dll", "MSS32.DLL", "pack/root.eix", "pack/root.epk", "pack/maps.eix", "pack/maps.epk" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, required)));
            if (Array.IndexOf(without, required) < 0) File.WriteAllText(Path.Combine(root, required), "");
        }
        foreach (var program in new[] { "metin2client.exe", "config.exe" })
        {
            // Each script touches <program>.started and then stays alive for 6 s.
            File.WriteAllText(Path.Combine(root, program), "#!/bin/sh\ntouch \"$0.started\"\nsleep 6\n");
            // The scripts need the execute bit to be started directly.
            Run("chmod", "+x " + Path.Combine(root, program)).WaitForExit();
        }
        return root;
    }

    static void Click(int x, int y)
    {
        // Clicks at x,y relative to the first visible window titled exactly IxlaVia.
        Run("sh", "-c \"xdotool mousemove --window $(xdotool search --onlyvisible --name '^IxlaVia$' | head -n 1) " + x + " " + y + " click 1\"").WaitForExit();
    }

    [Fact]
    public void Preview_writes_the_window_image()
    {
        string image = Path.Combine(LauncherTests.NewFolder(), "vista.png");
        using (var launcher = Run("mono", "\"" + Built + "\" --preview \"" + image + "\""))
            Assert.True(launcher.WaitForExit(60000) && launcher.ExitCode == 0);
        // The preview image must have the window's size, 1056 by 660.
        using (var saved = Image.FromFile(image)) Assert.Equal(new Size(1056, 660), saved.Size);
    }

    [Fact]
    public void Local_client_opens_settings_then_plays_and_closes()
    {
        string client = Client(), launcher = Launcher();
        using (var process = Run("mono", "\"" + launcher + "\" --local \"" + client + "\""))
        {
            Assert.True(WaitFor(() => Log(launcher).Contains("Cliente local listo")), Log(launcher));
            // This click must start config.exe. The click at 879,560 must then start the game and
            // make the launcher exit.
            Click(411, 20);
            Assert.True(WaitFor(() => File.Exists(Path.Combine(client, "config.exe.started"))));
            Click(879, 560);
            Assert.True(process.WaitForExit(30000));
            Assert.True(File.Exists(Path.Combine(client, "metin2client.exe.started")));
        }
    }

    [Fact]
    public void Local_client_without_a_required_file_is_refused()
    {
        string launcher = Launcher();
        using (var process = Run("mono", "\"" + launcher + "\" --local \"" + Client("pack/maps.epk") + "\""))
        {
            bool refused = WaitFor(() => Log(launcher).Contains("Falta pack/maps.epk"));
            // The launcher is killed before the assert, so it never outlives a failed check.
            process.Kill();
            Assert.True(refused, Log(launcher));
        }
    }

    // Needs root: the patch server stand-in serves the official address through the hosts file.
    [Fact]
    public void Local_launcher_updates_itself_and_restarts_on_a_folder_ending_in_a_backslash()
    {
        string launcher = Launcher(), published = LauncherTests.NewFolder(), client = Client();
        // Appending text changes the launcher's hash, so it finds the published build as an
        // upgrade.
        File.AppendAllText(launcher, "versión anterior");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servidor-Parche.txt"), Path.Combine(Path.GetDirectoryName(launcher), "Servidor-Parche.txt"));
        File.Copy(Built, Path.Combine(published, "Jugar-IxlaVia.exe"));
        // Stands for a drive root, whose path ends in a backslash.
        Directory.Move(client, client + "\\");
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "patch-server");
        using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" \"" + published + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // The first line of server output marks it as ready to serve.
            server.StandardOutput.ReadLine();
            // The C# literal puts two backslashes before the closing quote. Under the usual
            // argument-splitting rules, the argument then ends in one backslash and names the
            // moved folder.
            Run("mono", "\"" + launcher + "\" --local \"" + client + "\\\\\"").Dispose();
            bool restarted = WaitFor(() => Log(launcher).Contains("Cliente local listo"));
            // Kills every process whose command line contains the launcher folder, including the
            // restarted launcher.
            Run("pkill", "-f " + Path.GetDirectoryName(launcher)).WaitForExit();
            server.Kill();
            Assert.True(restarted, Log(launcher));
        }
        // The launcher file must now be byte-equal to the published build.
        Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(launcher));
    }

    [Fact]
    public void Replace_mode_waits_for_the_old_launcher_then_overwrites_and_restarts_it()
    {
        string folder = LauncherTests.NewFolder(), old = Path.Combine(folder, "Jugar-IxlaVia.exe"), next = Path.Combine(folder, ".launcher-next-prueba.exe");
        File.WriteAllText(old, "versión anterior");
        File.Copy(Built, next);
        string image = Path.Combine(folder, "vista.png");
        // The sleep process acts as the old launcher. Its id is passed so the replacer waits for
        // it to exit before overwriting old.
        using (var previous = Run("sleep", "2"))
        using (var replacer = Run("mono", "\"" + next + "\" --replace-launcher " + previous.Id + " " + LauncherTests.Encode(old) + " " + LauncherTests.Encode("--preview \"" + image + "\"")))
        {
            Assert.True(replacer.WaitForExit(60000) && replacer.ExitCode == 0);
            Assert.True(previous.HasExited);
        }
        Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(old));
        // The image appears only if old was restarted with the forwarded --preview arguments.
        Assert.True(WaitFor(() => File.Exists(image)));
    }
}
