/*
 * Works out which case the setup is facing. It searches the uninstall registry entries for an
 * installed BipFlow, reads atualizacoes.ini for the license end date, the installed version and
 * the cash-register state, and checks for a running BipFlow process. Decide combines these: the
 * ini version takes precedence over the registry, a newer installed version gives Downgrade, and
 * an equal version with a registry entry gives Same. Otherwise a blocker (license, caixa, running)
 * decides, or else Update or New. Registry, file and process errors are swallowed and treated as
 * absence. Decision.ToJson then hands the result to the interface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace BipFlowSetup
{
    // O caso que a decisão escolhe; sai em minúsculas em decision.json.
    enum Case { New, Update, Same, Downgrade, License, Caixa, Running }

    /// <summary>
    /// One uninstall registry entry that IsBipFlow accepted.
    /// </summary>
    sealed class InstalledApp
    {
        public string DisplayName;
        /// <summary>
        /// The trimmed DisplayVersion, which may be an empty string.
        /// </summary>
        public string Version;
        public string Folder;  // onde o app está instalado
    }

    // atualizacoes.ini do app.
    sealed class IniInfo
    {
        /// <summary>
        /// Set only when the value has exactly 8 characters; otherwise null.
        /// </summary>
        public string LicenseUntil;   // licenca.ate = AAAAMMDD
        /// <summary>
        /// Null when the ini value is empty.
        /// </summary>
        public string Version;        // programa.versao = o build instalado
        /// <summary>
        /// True only for the exact value "1".
        /// </summary>
        public bool CashOpen;         // caixa.aberto = 1
    }

    // O que a interface recebe desta decisão sai como um objeto pronto (decision.json).
    sealed class Decision
    {
        /// <summary>
        /// Holds New, the first enum member, until Decide sets it.
        /// </summary>
        public Case Case;
        public InstalledApp Installed;  // registro do desinstalador, se houver
        public string InstalledVersion; // a vigente: o ini vale mais que o registro
        public bool Running;            // processo BipFlow aberto no computador
        /// <summary>
        /// Starts non-null, so Blocker can read it even before ReadIni has run.
        /// </summary>
        public IniInfo Ini = new IniInfo();

        public bool IsInstalled { get { return Installed != null; } }

        // Licença vencida, caixa aberto ou programa em execução impedem a instalação.
        public Case? Blocker()
        {
            // License and caixa block only when a registry entry exists; Running blocks in every
            // case. The order sets priority: License, then Caixa, then Running.
            if (Installed != null && LicenseEnded(Ini))
                return Case.License;
            if (Installed != null && Ini.CashOpen)
                return Case.Caixa;
            if (Running)
                return Case.Running;
            return null;
        }

        // Sem data, ou com data ilegível, a licença não conta como vencida.
        public static bool LicenseEnded(IniInfo ini)
        {
            if (String.IsNullOrEmpty(ini.LicenseUntil)) return false;
            int until;
            // NumberStyles.None rejects signs and spaces. ReadIni has already limited the value to
            // 8 characters.
            if (!Int32.TryParse(ini.LicenseUntil, NumberStyles.None, CultureInfo.InvariantCulture, out until))
                return false;
            // A license ending the day before the release date counts as ended. One ending on that
            // same day does not.
            return until < BuildInfo.ReleaseDateNumber;
        }

        /// <summary>
        /// For example, Case.Update is written as "update".
        /// </summary>
        public string CaseName { get { return Case.ToString().ToLowerInvariant(); } }

        // decision.json: case, installed, version.
        public string ToJson()
        {
            StringBuilder b = new StringBuilder();
            b.Append("{\"case\":").Append(Json.Str(CaseName));
            // installed is null whenever there is no registry entry, even if the ini has a
            // version. Example output: {"case":"update","installed":"0.4.1","version":"..."}.
            b.Append(",\"installed\":").Append(IsInstalled ? Json.Str(InstalledVersion) : "null");
            b.Append(",\"version\":").Append(Json.Str(BuildInfo.Version));
            b.Append('}');
            return b.ToString();
        }
    }

    static class Detection
    {
        /// <summary>
        /// The same relative path is opened in each hive and view.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        // Pasta padrão da instalação por usuário.
        public static string DefaultFolder()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The per-user LocalApplicationData\Programs\BipFlow folder, also used as the folder
            // of the simulated install.
            return Path.Combine(Path.Combine(local, "Programs"), "BipFlow");
        }

        // A versão vigente é a do ini; o registro é o reforço. Os bloqueios vêm da licença
        // vencida, do caixa aberto e do programa em execução.
        public static Decision Decide(Options opt)
        {
            Decision d = new Decision();
            // Simulation skips the registry and builds the entry from the options, unless
            // NoInstalled is set. The ini is still read from opt.AppData.
            if (opt.Simulated)
            {
                if (!opt.NoInstalled)
                    d.Installed = new InstalledApp
                    {
                        DisplayName = "BipFlow " + opt.InstalledVersion,
                        Version = opt.InstalledVersion,
                        Folder = DefaultFolder(),
                    };
            }
            else
                d.Installed = FindInstalled();
            d.Ini = ReadIni(opt.AppData);
            // An explicit override always wins. In simulation without one, Running is false.
            d.Running = opt.RunningOverride.HasValue ? opt.RunningOverride.Value : (!opt.Simulated && IsRunning());
            // For example, ini 0.4.1 and registry 0.4.0 give 0.4.1. Without an ini version the
            // registry value is used.
            d.InstalledVersion = !String.IsNullOrEmpty(d.Ini.Version) ? d.Ini.Version
                               : d.Installed != null ? d.Installed.Version : null;

            // Comparação ANTES de licença e caixa: uma versão mais nova ou igual decide o caso sozinha.
            if (!String.IsNullOrEmpty(d.InstalledVersion))
            {
                int cmp = Versions.Compare(d.InstalledVersion, BuildInfo.Version);
                // A newer installed version decides Downgrade even when the license or cash
                // register would block.
                if (cmp > 0) { d.Case = Case.Downgrade; return d; }
                // Same needs a registry entry. An equal version known only from the ini falls
                // through to the blockers and then to New.
                if (cmp == 0 && d.Installed != null) { d.Case = Case.Same; return d; }
            }

            Case? blocked = d.Blocker();
            // With no blocker the result is Update only when a registry entry was found; a version
            // known only from the ini still gives New.
            d.Case = blocked ?? (d.Installed != null ? Case.Update : Case.New);
            return d;
        }

        public static InstalledApp FindInstalled()
        {
            List<InstalledApp> found = new List<InstalledApp>();
            // Scans the current user first, then the 64-bit and 32-bit machine views, in that
            // order.
            Scan(RegistryHive.CurrentUser, RegistryView.Default, found);
            Scan(RegistryHive.LocalMachine, RegistryView.Registry64, found);
            Scan(RegistryHive.LocalMachine, RegistryView.Registry32, found);
            // The first entry found becomes best. After that, an entry whose folder has
            // BipFlow.exe beats one without it; otherwise the higher version wins. Ties keep the
            // earlier entry.
            InstalledApp best = null;
            foreach (InstalledApp a in found)
            {
                if (best == null)
                {
                    best = a;
                    continue;
                }
                bool aHas = HasExe(a.Folder);
                bool bHas = HasExe(best.Folder);
                if (aHas != bHas)
                {
                    if (aHas) best = a;  // a pasta com o executável vence a que não o tem
                    continue;
                }
                if (Versions.Compare(a.Version, best.Version) > 0)
                    best = a;
            }
            // Null when no entry matched.
            return best;
        }

        static bool HasExe(string folder)
        {
            // An exception, such as one from invalid path characters, counts as no executable.
            try { return !String.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "BipFlow.exe")); }
            catch (Exception) { return false; }
        }

        static void Scan(RegistryHive hive, RegistryView view, List<InstalledApp> found)
        {
            try
            {
                // OpenBaseKey with an explicit view reads the 64-bit or 32-bit registry whatever
                // the bitness of this process.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey root = baseKey.OpenSubKey(UninstallKey))
                {
                    if (root == null) return;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // Each subkey has its own try, so one unreadable entry does not stop the
                        // rest of the scan.
                        try
                        {
                            using (RegistryKey k = root.OpenSubKey(name))
                            {
                                if (k == null) continue;
                                string display = k.GetValue("DisplayName") as string;
                                if (!IsBipFlow(display)) continue;
                                InstalledApp app = new InstalledApp
                                {
                                    DisplayName = display,
                                    Version = ((k.GetValue("DisplayVersion") as string) ?? "").Trim(),
                                    Folder = FolderOf(k),
                                };
                                // An entry with the same folder (ignoring case) and the same
                                // version as one already found, as when both machine views list
                                // it, is added only once.
                                bool dup = false;
                                foreach (InstalledApp f in found)
                                    if (String.Equals(f.Folder, app.Folder, StringComparison.OrdinalIgnoreCase)
                                        && f.Version == app.Version)
                                    { dup = true; break; }
                                if (!dup) found.Add(app);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        // BipFlow por si ou seguido de espaco, hifen ou underline; BipFlowLicenca nao e o app.
        public static bool IsBipFlow(string displayName)
        {
            if (String.IsNullOrEmpty(displayName)) return false;
            string name = displayName.Trim();
            if (!name.StartsWith("BipFlow", StringComparison.OrdinalIgnoreCase)) return false;
            // 7 is the length of "BipFlow". "BipFlowX" is rejected by the letter test. "BipFlow
            // 0.4", "BipFlow2" and plain "BipFlow" pass. "BipFlow - Licença" is rejected after the
            // separators are trimmed.
            string rest = name.Substring(7);
            if (rest.Length > 0 && Char.IsLetter(rest[0])) return false;
            rest = rest.TrimStart(' ', '-', '_');
            return !rest.StartsWith("Licen", StringComparison.OrdinalIgnoreCase);
        }

        // Pasta da instalação: InstallLocation; senão DisplayIcon ("C:\...\BipFlow.exe,0");
        // senão o caminho de UninstallString.
        static string FolderOf(RegistryKey k)
        {
            string location = Clean(k.GetValue("InstallLocation") as string);
            // The trailing backslash is removed, so the folder matches the other sources in
            // duplicate checks.
            if (!String.IsNullOrEmpty(location)) return location.TrimEnd('\\');
            string icon = Clean(k.GetValue("DisplayIcon") as string);
            if (!String.IsNullOrEmpty(icon))
            {
                int comma = icon.LastIndexOf(',');
                // comma > 2 keeps a drive colon area from being cut, and the backslash test skips
                // commas that sit inside folder names. For example, "C:\App\BipFlow.exe,0" gives
                // "C:\App\BipFlow.exe", whose folder is "C:\App".
                if (comma > 2 && icon.IndexOf('\\', comma) < 0) icon = Clean(icon.Substring(0, comma));
                // GetDirectoryName can throw on invalid characters; in that case the uninstall
                // string is tried next.
                try { string dir = Path.GetDirectoryName(icon); if (!String.IsNullOrEmpty(dir)) return dir; }
                catch (Exception) { }
            }
            string uninstall = ((k.GetValue("UninstallString") as string) ?? "").Trim();
            // A quoted path is taken from between the quotes.
            if (uninstall.StartsWith("\""))
            {
                int end = uninstall.IndexOf('"', 1);
                if (end > 1) uninstall = uninstall.Substring(1, end - 1);
            }
            else
            {
                int exe = uninstall.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exe > 0) uninstall = uninstall.Substring(0, exe + 4);
            }
            try { if (uninstall.Length > 0) return Path.GetDirectoryName(uninstall); } catch (Exception) { }
            // Null when no source gave a folder.
            return null;
        }

        static string Clean(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            // Keeps only the text inside a leading quote pair, so anything after the closing quote
            // is dropped. A leading quote with no closing quote is just removed.
            if (s.Length >= 2 && s[0] == '"')
            {
                int end = s.IndexOf('"', 1);
                s = end > 0 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            return s.Trim();
        }

        // atualizacoes.ini na pasta BipFlow do AppData; com um AppData dado, vale também
        // o arquivo na raiz quando a pasta não o tem.
        public static string IniPath(string appDataOverride)
        {
            // The override takes the place of the roaming ApplicationData folder.
            string appData = appDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(Path.Combine(appData, "BipFlow"), "atualizacoes.ini");
            // The fallback to the file at the AppData root applies only when an override is given.
            if (appDataOverride != null && !File.Exists(folder))
            {
                string legacy = Path.Combine(appData, "atualizacoes.ini");
                if (File.Exists(legacy)) return legacy;
            }
            return folder;
        }

        // Só as chaves que a decisão usa.
        public static IniInfo ReadIni(string appDataOverride)
        {
            IniInfo info = new IniInfo();
            string path = IniPath(appDataOverride);
            string[] lines;
            // A missing or unreadable file leaves the defaults: no license date, no version, cash
            // register closed.
            try { if (!File.Exists(path)) return info; lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (Exception) { return info; }

            string section = "";
            foreach (string raw in lines)
            {
                // Removes a byte-order mark that could remain at the start of the first line.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    int close = line.IndexOf(']');
                    // Section names are compared in lowercase. A header without ']' takes the rest
                    // of the line.
                    section = (close > 0 ? line.Substring(1, close - 1) : line.Substring(1)).Trim().ToLowerInvariant();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines with an empty key.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                // Surrounding quotes around the value are removed.
                string value = line.Substring(eq + 1).Trim().Trim('"');
                // Keys are matched case-insensitively. When a key repeats, the later line
                // overwrites the earlier one.
                if (section == "licenca" && key == "ate") info.LicenseUntil = value.Length == 8 ? value : null;
                else if (section == "programa" && key == "versao") info.Version = value.Length > 0 ? value : null;
                else if (section == "caixa" && key == "aberto") info.CashOpen = value == "1";
            }
            return info;
        }

        // O próprio processo não conta.
        public static bool IsRunning()
        {
            int self = Process.GetCurrentProcess().Id;
            Process[] all;
            // If the process list can't be read, BipFlow counts as not running.
            try { all = Process.GetProcessesByName("BipFlow"); } catch (Exception) { return false; }
            bool found = false;
            foreach (Process p in all)
            {
                if (p.Id != self) found = true;
                // Every Process object returned is disposed, including the matching ones.
                p.Dispose();
            }
            return found;
        }
    }
}
