using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace BipFlowSetup
{
    // As opções da linha de comando.
    internal sealed class Options
    {
        public bool Simulated;          // --simulate: a instalação vem das opções abaixo, não do registro
        public string InstalledVersion; // --installed VERSÃO
        public bool NoInstalled;        // --no-installed
        public string AppData;          // --appdata PASTA: onde está o atualizacoes.ini
        public bool? RunningOverride;   // --running / --not-running
        public bool Demo;               // --demo: a instalação é encenada, nada é gravado
        public int DemoExit;            // --demo-exit N: o código com que a encenação termina
        public bool Auto;               // --auto: com --demo, Enter um segundo depois de abrir
        public bool NoActivate;         // --no-activate
        public string DecisionFile;     // --decision ARQUIVO: grava decision.json e sai
        public string SnapshotsDir;     // --snapshots PASTA: grava os quadros de cada tela e sai

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            // Unknown words are ignored. A flag that takes a value reads the next word.
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--simulate": o.Simulated = true; break;
                    case "--installed": o.InstalledVersion = next; i++; break;
                    case "--no-installed": o.NoInstalled = true; break;
                    case "--appdata": o.AppData = next; i++; break;
                    case "--running": o.RunningOverride = true; break;
                    case "--not-running": o.RunningOverride = false; break;
                    case "--demo": o.Demo = true; break;
                    case "--demo-exit": o.DemoExit = Int32.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--auto": o.Auto = true; break;
                    case "--no-activate": o.NoActivate = true; break;
                    case "--decision": o.DecisionFile = next; i++; break;
                    case "--snapshots": o.SnapshotsDir = next; i++; break;
                }
            }
            return o;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Options opt = Options.Parse(args);
            Decision dec = Detection.Decide(opt);
            if (opt.DecisionFile != null) { File.WriteAllText(opt.DecisionFile, dec.ToJson()); return; }
            if (opt.SnapshotsDir != null) { SaveSnapshots(opt, dec, opt.SnapshotsDir); return; }
            Application.EnableVisualStyles();
            Application.Run(new SetupForm(opt, dec));
        }

        // Um quadro parado de cada tela, 760x480, como <pasta>\<nome>.png.
        static void SaveSnapshots(Options opt, Decision dec, string dir)
        {
            Directory.CreateDirectory(dir);
            // The view paints without a host. What the stills show of the machine (the installed
            // version, the licence date) comes from the decision.
            View v = new View(opt, null, dec);
            Save(v, dir, "welcome-new", Screen(ScreenKind.Welcome, dec));
            v.SnapshotFolder(Path.Combine(dir, "BipFlow"));
            Save(v, dir, "welcome-folder", Screen(ScreenKind.Welcome, dec));
            ScreenModel update = Screen(ScreenKind.Welcome, dec);
            update.Update = true;
            Save(v, dir, "welcome-update", update);
            // The news opens over the update screen that Save has just set up.
            v.SnapshotNews();
            Render(v, dir, "news");
            // One still a slide, the progress rising.
            for (int i = 0; i < Texts.Slides.Length; i++)
            {
                v.SnapshotInstalling(false, (i + 1) / (Texts.Slides.Length + 1.0), i);
                Render(v, dir, "installing-" + (i + 1));
            }
            v.SnapshotInstalling(true, 0.5, 0);
            Render(v, dir, "installing-update");
            Save(v, dir, "done-new", Screen(ScreenKind.Done, dec));
            ScreenModel done = Screen(ScreenKind.Done, dec);
            done.Update = true;
            Save(v, dir, "done-update", done);
            Save(v, dir, "same", Screen(ScreenKind.Same, dec));
            ScreenModel error = Screen(ScreenKind.Error, dec);
            error.Code = opt.DemoExit;
            Save(v, dir, "error", error);
            Save(v, dir, "blocked-license", Blocked(Case.License, dec));
            Save(v, dir, "blocked-downgrade", Blocked(Case.Downgrade, dec));
            Save(v, dir, "blocked-caixa", Blocked(Case.Caixa, dec));
            Save(v, dir, "blocked-running", Blocked(Case.Running, dec));
        }

        static ScreenModel Screen(ScreenKind kind, Decision dec)
        {
            return new ScreenModel { Kind = kind, Installed = dec.InstalledVersion, LicenseUntil = dec.Ini.LicenseUntil };
        }

        static ScreenModel Blocked(Case block, Decision dec)
        {
            ScreenModel m = Screen(ScreenKind.Blocked, dec);
            m.Block = block;
            m.Update = dec.IsInstalled;
            return m;
        }

        static void Save(View v, string dir, string name, ScreenModel m)
        {
            v.SnapshotScreen(m);
            Render(v, dir, name);
        }

        static void Render(View v, string dir, string name)
        {
            using (Bitmap b = new Bitmap((int)View.W, (int)View.H, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                    v.Render(g, 1f, b.Width, b.Height);
                b.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
            }
        }
    }
}
