using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BipFlowSetup
{
    // A instalação: o pacote embutido ("payload.exe") roda escondido; no ensaio, nada roda.
    internal sealed class InstallJob
    {
        // O ensaio dura o bastante para os slides trocarem.
        const double DemoSeconds = 10;

        readonly bool demo;
        readonly int demoExit;
        readonly string folder, customFolder;
        readonly Stopwatch clock = new Stopwatch();
        readonly Stopwatch walked = new Stopwatch();
        DateTime started;
        double estimate;
        volatile bool finished;
        volatile int exitCode;

        public InstallJob(bool demo, int demoExit, string folder, string customFolder)
        {
            this.demo = demo;
            this.demoExit = demoExit;
            this.folder = folder;
            this.customFolder = customFolder;
        }

        public bool Finished { get { return demo ? clock.Elapsed.TotalSeconds >= DemoSeconds : finished; } }
        public int ExitCode { get { return demo ? demoExit : exitCode; } }

        public void Start()
        {
            // File times may be kept in whole seconds, so a file written in the same second as
            // the start still counts.
            started = DateTime.UtcNow.AddSeconds(-1);
            clock.Start();
            if (!demo) new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            string temp = Path.Combine(Path.GetTempPath(), "BipFlowSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            int code;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                {
                    // A setup built without its package cannot install.
                    if (s == null) throw new FileNotFoundException("payload.exe");
                    using (FileStream f = File.Create(temp)) s.CopyTo(f);
                }
                // Updates and reinstalls pass no folder: the package keeps the one it has.
                string args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                if (customFolder != null) args += " /DIR=\"" + customFolder + "\"";
                ProcessStartInfo psi = new ProcessStartInfo(temp, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    code = p.ExitCode;
                }
            }
            catch (Exception) { code = 1; }
            try { File.Delete(temp); } catch (Exception) { }
            // The code is set before Finished, which is what View reads first.
            exitCode = code;
            finished = true;
        }

        // A parte de ExpectedInstallBytes já gravada na pasta desde o início, sempre abaixo de 1.
        public double Estimate()
        {
            if (demo) return Math.Min(0.99, clock.Elapsed.TotalSeconds / DemoSeconds);
            // View asks every frame; the folder is walked at most four times a second.
            if (walked.IsRunning && walked.ElapsedMilliseconds < 250) return estimate;
            walked.Restart();
            long bytes = 0;
            try
            {
                foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    FileInfo fi = new FileInfo(f);
                    if (fi.LastWriteTimeUtc >= started) bytes += fi.Length;
                }
            }
            catch (Exception) { }
            estimate = Math.Min(0.99, (double)bytes / BuildInfo.ExpectedInstallBytes);
            return estimate;
        }
    }
}
