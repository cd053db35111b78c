using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs the launcher's own Main in the test process, so its base folder is the test output folder,
// where each test lays out system_en/ and deletes it after.
public class ZalroniaStartTests : IDisposable {
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string dir = Path.Combine(Root, "system_en");
    private readonly string other = Path.Combine(Path.GetTempPath(), "zalronia-other");
    private readonly List<Process> started = new List<Process>();
    private readonly List<string> captions = new List<string>();

    public ZalroniaStartTests() {
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(other);
        File.Copy(Path.Combine(Root, "l2.exe"), Path.Combine(dir, "l2.exe"));
        // The helper must be native: under Mono a managed one shows mono's path as its MainModule.
        File.Copy("/bin/sleep", Path.Combine(dir, "L2HeinePresence.exe"));
        File.Copy("/bin/sleep", Path.Combine(other, "L2HeinePresence.exe"));
        File.WriteAllText(Path.Combine(dir, "presence.ini"), "");
    }

    public void Dispose() {
        foreach (Process process in started) {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
        Directory.Delete(dir, true);
        Directory.Delete(other, true);
    }

    private static bool WaitFor(Func<bool> condition) {
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    // Starts a process and waits until the helper copy in helperFolder runs.
    private Process Start(string helperFolder, string file, string arguments) {
        Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        started.Add(process);
        string exe = Path.Combine(helperFolder, "L2HeinePresence.exe");
        Assert.True(WaitFor(() => Process.GetProcessesByName("L2HeinePresence").Any(p => p.MainModule.FileName == exe)));
        return process;
    }

    // Calls Main while a timer on this thread closes each message box and records its caption.
    private int RunMain() {
        var seen = new HashSet<Form>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 }) {
            timer.Tick += delegate {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
                    if (seen.Add(form)) captions.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            MethodInfo main = Type.GetType("ZalroniaStart, Jogar L2 Zalronia").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, null);
        }
    }

    [Fact]
    public void PlayStopsOnlyThisFoldersHelperAndStartsClientInSystemEn() {
        Process elsewhere = Start(other, Path.Combine(other, "L2HeinePresence.exe"), "60");

        Assert.Equal(0, RunMain());

        Assert.Empty(captions);
        Assert.False(File.Exists(Path.Combine(dir, "L2HeinePresence.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "presence.ini")));
        Assert.False(elsewhere.HasExited);
        string log = Path.Combine(dir, "l2.started");
        Assert.True(WaitFor(() => File.Exists(log)));
        Assert.Equal(new[] { dir }, File.ReadAllLines(log));
    }

    [Fact]
    public void MissingClientShowsBoxAndExitsOne() {
        File.Delete(Path.Combine(dir, "l2.exe"));

        Assert.Equal(1, RunMain());

        Assert.Equal(new[] { "L2 Zalronia" }, captions);
        Assert.True(File.Exists(Path.Combine(dir, "presence.ini")));
    }

    [Fact]
    public void HelperStillThereAfterKillAbortsWithExitTwo() {
        // The parent never reaps the helper, so once killed it stays listed as a zombie.
        Start(dir, "/bin/sh", "-c '\"" + Path.Combine(dir, "L2HeinePresence.exe") + "\" 60 & exec sleep 60'");

        Assert.Equal(2, RunMain());

        Assert.Equal(new[] { "L2 Zalronia" }, captions);
        Assert.True(File.Exists(Path.Combine(dir, "presence.ini")));
        Thread.Sleep(2000);
        Assert.False(File.Exists(Path.Combine(dir, "l2.started")));
    }
}
