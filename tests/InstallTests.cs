/*
 * Tests the install job and how the view turns its outcome into the final screen. Real jobs are
 * started in the background and polled until they finish. Each is then checked for its exit code,
 * the copied exe and the uninstall entry registered under the current user. The last test drives
 * three demo views with a fake host and a hand-advanced clock to their end screens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BipFlowSetup;
using Microsoft.Win32;
using Xunit;
using View = BipFlowSetup.View;

public class InstallTests
{
    /// <summary>
    /// Records what the view asks of its host without any window: Launched and Closed keep the
    /// calls, and PickFolder returns whatever the test put in Picked.
    /// </summary>
    internal sealed class Host : IHost
    {
        public string Launched;
        public bool Closed;
        public string Picked;
        public void Changed() { }
        public void CloseWindow() { Closed = true; }
        public string PickFolder(string startIn) { return Picked; }
        public void Launch(string folder) { Launched = folder; }
    }

    /// <summary>
    /// Every install test shares this key. Deleting it with throwOnMissingSubKey false lets cleanup
    /// run even when the job registered nothing.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BipFlow";

    static InstallJob Run(string folder) { return Run(new InstallJob(false, 0, folder, folder)); }

    static InstallJob Run(InstallJob job)
    {
        job.Start();
        // Polls every 100 ms for up to 60 s, and the assertion after the loop turns a job that
        // never ends into a failure instead of a hang.
        Stopwatch waited = Stopwatch.StartNew();
        while (!job.Finished && waited.Elapsed.TotalSeconds < 60) Thread.Sleep(100);
        Assert.True(job.Finished);
        return job;
    }

    // Runs the job as View.StartInstall makes it and checks what it leaves in the folder.
    static void Installs(string folder, string customFolder)
    {
        try
        {
            InstallJob job = Run(new InstallJob(false, 0, folder, customFolder));
            Assert.Equal(0, job.ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "BipFlow.exe")));
            Assert.True(job.Estimate() > 0.9);
            InstalledApp app = Detection.FindInstalled();
            Assert.Equal(folder, app.Folder);
            Assert.Equal(BuildInfo.Version, app.Version);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
    }

    [Fact]
    public void Real_job_installs_through_the_package_and_registers_it()
    {
        string folder = Path.Combine(DetectionTests.TempDir(), "BipFlow");
        Installs(folder, folder);
    }

    [Fact]
    public void Update_job_installs_into_the_folder_of_the_registered_copy()
    {
        string folder = Path.Combine(DetectionTests.TempDir(), "Lojas");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", "BipFlow 0.4.1");
            k.SetValue("DisplayVersion", "0.4.1");
            k.SetValue("InstallLocation", folder);
        }
        // An update passes no folder to the package.
        Installs(folder, null);
    }

    [Fact]
    public void Real_job_into_a_folder_that_cannot_be_made_fails()
    {
        // A regular file sits where a folder is needed, so BipFlow cannot be created under it and
        // the job must end with a non-zero code.
        string file = Path.Combine(DetectionTests.TempDir(), "arquivo");
        File.WriteAllText(file, "");
        Assert.NotEqual(0, Run(Path.Combine(file, "BipFlow")).ExitCode);
    }

    [Fact]
    public void Tick_leaves_the_played_install_for_its_result()
    {
        // DemoExit sets the result the demo install reports: 0 ends on Done, 5 on the caixa block,
        // and 9 on the error screen with code 9.
        int[] codes = { 0, 5, 9 };
        Host[] hosts = codes.Select(c => new Host()).ToArray();
        View[] views = codes.Select((c, i) =>
        {
            Options opt = new Options { Simulated = true, NoInstalled = true, Demo = true, DemoExit = c, AppData = DetectionTests.TempDir(), RunningOverride = false };
            return new View(opt, hosts[i], Detection.Decide(opt));
        }).ToArray();
        foreach (View v in views)
        {
            using (Bitmap b = new Bitmap(760, 480))
            using (Graphics g = Graphics.FromImage(b)) v.Render(g, 1f, 760, 480);
            v.Key(Keys.Enter);
            Assert.False(v.CanClose);
        }
        // now is a fake clock that moves 0.05 s per round whatever real time passes. The 30 s
        // stopwatch still bounds the loop in real time.
        double now = 0;
        Stopwatch waited = Stopwatch.StartNew();
        while (views.Any(v => !v.CanClose) && waited.Elapsed.TotalSeconds < 30)
        {
            now += 0.05;
            foreach (View v in views) v.Tick(now);
            Thread.Sleep(20);
        }
        // cur is private, so renaming it in View breaks this test at run time rather than at
        // compile time.
        FieldInfo cur = typeof(View).GetField("cur", BindingFlags.Instance | BindingFlags.NonPublic);
        ScreenModel[] ends = views.Select(v => (ScreenModel)cur.GetValue(v)).ToArray();
        Assert.Equal(ScreenKind.Done, ends[0].Kind);
        Assert.Equal(ScreenKind.Blocked, ends[1].Kind);
        Assert.Equal(Case.Caixa, ends[1].Block);
        Assert.Equal(ScreenKind.Error, ends[2].Kind);
        Assert.Equal(9, ends[2].Code);
    }
}
