/*
 * Runs the launcher as a real process in a fresh temporary folder, which the constructor fills
 * with draderex.exe and libuser32.so and Dispose deletes once every process whose command line
 * mentions it is killed. Each test puts either the built main program or a small shell script at
 * draderex_core.exe, then starts the launcher through Launch. Answered presses Return on the
 * launcher's message box through xdotool until it exits. Language detection is instead called
 * directly by reflection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

/// Each test drives the built draderex.exe in a folder of its own, beside libuser32.so, on the
/// X display that the README's test command provides.
public class LauncherTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test its own folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string core;

    public LauncherTests()
    {
        core = Path.Combine(dir, "draderex_core.exe");
        Directory.CreateDirectory(dir);
        foreach (string f in new[] { "draderex.exe", "libuser32.so" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f));
    }

    public void Dispose()
    {
        // Kills must come before the delete. Errors are ignored because a listed process may
        // already have exited.
        foreach (int pid in Pids(dir)) try { Process.GetProcessById(pid).Kill(); } catch { }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void LanguageComesFromSettingsThenSystem()
    {
        var detect = Assembly.LoadFrom(Path.Combine(Bin, "draderex.exe")).GetType("Program")
            .GetMethod("DetectPortuguese", BindingFlags.NonPublic | BindingFlags.Static);
        string ini = Path.Combine(dir, "draderex_py_settings.ini");
        Func<bool> pt = () => (bool)detect.Invoke(null, new object[] { dir });
        var ui = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
            Assert.True(pt());
            // The first Language entry is expected to decide, so en wins over the later pt-BR. A
            // file without any Language key falls back to the UI culture.
            File.WriteAllText(ini, "[General]\nLanguage=en\nLanguage = pt-BR\n");
            Assert.False(pt());
            File.WriteAllText(ini, "Theme=dark\n");
            Assert.True(pt());
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Assert.False(pt());
            // A bare LanguageName line is not a key, while an indented, lower-case key with spaces
            // around = still counts and overrides en-US.
            File.WriteAllText(ini, "LanguageName\n  language = pt-BR\n");
            Assert.True(pt());
        }
        finally { Thread.CurrentThread.CurrentUICulture = ui; }
    }

    [Fact]
    public void StartPassesArgumentsAndClosesWhenTheMainWindowShows()
    {
        File.Copy(Path.Combine(Bin, "draderex_core.exe"), core);
        // Under Windows quoting rules, \" becomes a literal quote and \\ before a space becomes
        // one backslash. The launcher is expected to put --launched first.
        Process p = Launch("a \"b\\\"c\" dir\\\\ e");
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        Assert.Equal(new[] { "--launched", "a", "b\"c", "dir\\", "e" },
            Enumerable.Range(0, 5).Select(i => p.StandardOutput.ReadLine()));
        // The launcher has exited, yet the main program's window must still be visible.
        Assert.Equal(0, Run("xdotool", "search --onlyvisible --name \"DRADEREX Eye_tracker\""));
    }

    [Fact]
    public void AlreadyRunningStartsNoSecondMainProgram()
    {
        File.Copy(Path.Combine(Bin, "draderex_core.exe"), core);
        Process.Start(new ProcessStartInfo(core) { UseShellExecute = false, RedirectStandardOutput = true });
        // Polls for the main window every 500 ms, for up to 30 s.
        for (int i = 0; i < 60 && Run("xdotool", "search --onlyvisible --name \"DRADEREX Eye_tracker\"") != 0; i++)
            Thread.Sleep(500);
        Process p = Launch("");
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(0, p.ExitCode);
        // Only the first main program may have draderex_core.exe in its command line.
        Assert.Single(Pids(core));
    }

    [Fact]
    public void StartupFailuresAreReported()
    {
        // With no draderex_core.exe at all, a message box is expected and the exit code is 1.
        Assert.Equal(1, Answered(Launch("")));
        Core("exit 0", true);
        Assert.Equal(0, Answered(Launch("")));
        Core("exit 3", true);
        Process p = Launch("");
        // No Answered here: a script exiting 3 must end the launcher without a message box.
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        Core("exit 0", false);
        Assert.Equal(0, Answered(Launch("")));
    }

    Process Launch(string args)
    {
        var si = new ProcessStartInfo(Path.Combine(dir, "draderex.exe"), args);
        si.UseShellExecute = false;
        si.RedirectStandardOutput = true;
        return Process.Start(si);
    }

    void Core(string script, bool runnable)
    {
        File.WriteAllText(core, "#!/bin/sh\n" + script + "\n");
        Run("chmod", (runnable ? "+x " : "-x ") + core);
    }

    /// The launcher waits on a message box; it is answered with Return, and the exit code returned.
    static int Answered(Process p)
    {
        // Still running after 4 s shows the launcher is waiting on the box.
        Assert.False(p.WaitForExit(4000));
        while (!p.WaitForExit(500))
            Run("xdotool", "search --onlyvisible --name \"DRADEREX Eye-Tracker\" key --window %@ Return");
        return p.ExitCode;
    }

    static int Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
        p.WaitForExit();
        return p.ExitCode;
    }

    /// The processes whose command line names the path.
    static int[] Pids(string path)
    {
        // Numeric /proc entries are process IDs. The match is by substring, and an unreadable
        // cmdline counts as no match.
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
            .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(path); } catch { return false; } })
            .Select(int.Parse).ToArray();
    }
}
