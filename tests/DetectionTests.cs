/*
 * Tests how the setup reads its surroundings: the settings ini under an app-data folder, uninstall
 * entries in the current user's registry, the program name check, and the case Decide picks from
 * these and from the option flags. Each test writes its own temporary folder or registry subkey,
 * and registry keys are deleted in finally blocks. One test runs the built program under mono to
 * check the file it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BipFlowSetup;
using Microsoft.Win32;
using Xunit;

public class DetectionTests
{
    /// <summary>
    /// This path is relative to HKCU; each test adds its own subkey under it and deletes that tree
    /// afterwards.
    /// </summary>
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    internal static string TempDir()
    {
        // The GUID in N format, 32 hex digits with no dashes, makes every folder new, so tests
        // never see each other's files.
        string d = Path.Combine(Path.GetTempPath(), "bipflow-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // O programa como o usuário o roda: mono BipFlowSetup.exe [opções].
    internal static int RunSetup(string args)
    {
        // The test loads the setup assembly itself, so the assembly's location is the program's
        // exe.
        string exe = typeof(Detection).Assembly.Location;
        // Only the exe path is quoted here, so callers must quote any path inside args themselves,
        // as the tests do.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Two license rows differ only in the date, so the cutoff lies between 20261130 and 20261209,
    /// and an expired license still reports downgrade when the copy is newer. With the cash section
    /// open and the running flag set, an installed copy gives caixa but no copy gives running. A
    /// [programa] version overrides the given one (0.4.1 plus 0.5.0 gives same), and with no copy
    /// it can still give downgrade.
    /// </summary>
    [Theory]
    [InlineData(null, "", false, "new")]
    [InlineData("0.4.1", "", false, "update")]
    [InlineData("0.5.0", "", false, "same")]
    [InlineData("0.6.0", "[licenca]\nate=20200101", false, "downgrade")]
    [InlineData("0.4.1", "[licenca]\nate=20261130", false, "license")]
    [InlineData("0.4.1", "[licenca]\nate=20261209", false, "update")]
    [InlineData("0.4.1", "[caixa]\naberto=1", true, "caixa")]
    [InlineData(null, "[licenca]\nate=20200101\n[caixa]\naberto=1", true, "running")]
    [InlineData(null, "[programa]\nversao=0.5.0", false, "new")]
    [InlineData(null, "[programa]\nversao=0.6.0", false, "downgrade")]
    [InlineData("0.4.1", "[programa]\nversao=0.5.0", false, "same")]
    public void Decide_follows_the_ini_and_the_flags(string installed, string ini, bool running, string expected)
    {
        // Each row gets its own app-data folder, so one row's ini never reaches another.
        string appData = TempDir();
        Directory.CreateDirectory(Path.Combine(appData, "BipFlow"));
        File.WriteAllText(Path.Combine(appData, "BipFlow", "atualizacoes.ini"), ini);
        Options opt = new Options { Simulated = true, InstalledVersion = installed, NoInstalled = installed == null, AppData = appData, RunningOverride = running };
        Assert.Equal(expected, Detection.Decide(opt).CaseName);
    }

    [Fact]
    public void Decision_json_is_written_by_the_program()
    {
        string file = Path.Combine(TempDir(), "decision.json");
        // Exit code 0 and this exact text fix the key order: case, installed, version. The file
        // has no spaces or trailing newline. The 0.5.0 here is the version this build installs,
        // which is why installed 0.5.0 gives same above.
        Assert.Equal(0, RunSetup("--simulate --installed 0.4.1 --decision \"" + file + "\""));
        Assert.Equal("{\"case\":\"update\",\"installed\":\"0.4.1\",\"version\":\"0.5.0\"}", File.ReadAllText(file));
    }

    [Fact]
    public void ReadIni_takes_sections_comments_bom_and_quotes()
    {
        string appData = TempDir();
        Directory.CreateDirectory(Path.Combine(appData, "BipFlow"));
        // The file holds a key before any section, an upper-case section and key, commented lines,
        // spaces and quotes around a value, a repeated key and a UTF-8 byte-order mark.
        File.WriteAllText(Path.Combine(appData, "BipFlow", "atualizacoes.ini"),
            "versao=9.9.9\n[LICENCA]\n; ate=20000101\n# ate=20000102\nATE = \"20261130\"\n[programa]\nversao=0.4.0\nversao=\"0.4.2\"\n[caixa]\naberto=sim\n",
            new UTF8Encoding(true));
        IniInfo ini = Detection.ReadIni(appData);
        // The key outside a section is ignored and the ; and # lines are skipped. Names match
        // regardless of case, and the spaces and quotes are stripped from the value.
        Assert.Equal("20261130", ini.LicenseUntil);
        // When a key repeats in a section, the later value wins.
        Assert.Equal("0.4.2", ini.Version);
        Assert.False(ini.CashOpen);

        // Only the eight-character date and the exact "1" count.
        File.WriteAllText(Path.Combine(appData, "BipFlow", "atualizacoes.ini"), "[licenca]\nate=2026113\n[caixa]\naberto=1\n");
        ini = Detection.ReadIni(appData);
        Assert.Null(ini.LicenseUntil);
        Assert.True(ini.CashOpen);
    }

    [Fact]
    public void IniPath_falls_back_to_the_root_file_only_with_an_override()
    {
        string appData = TempDir();
        string root = Path.Combine(appData, "atualizacoes.ini");
        File.WriteAllText(root, "[programa]\nversao=0.3.0\n");
        // With only the root-level file present, IniPath returns it and ReadIni reads from it.
        Assert.Equal(root, Detection.IniPath(appData));
        Assert.Equal("0.3.0", Detection.ReadIni(appData).Version);

        string folder = Path.Combine(appData, "BipFlow", "atualizacoes.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(folder));
        File.WriteAllText(folder, "");
        // Once the file in the BipFlow subfolder exists, it wins over the root file, even when it
        // is empty.
        Assert.Equal(folder, Detection.IniPath(appData));
        // With null the path is built from somewhere else, not from this temporary folder.
        Assert.NotEqual(root, Detection.IniPath(null));
    }

    [Fact]
    public void IsBipFlow_accepts_the_app_and_refuses_the_licence_tool()
    {
        // The name must begin with BipFlow, in any case, after leading spaces. Licenca right after
        // it, or a " - Licença" suffix, makes it the other tool. Null is refused without throwing.
        Assert.True(Detection.IsBipFlow("BipFlow"));
        Assert.True(Detection.IsBipFlow("  BipFlow 0.4.1"));
        Assert.True(Detection.IsBipFlow("bipflow_x64"));
        Assert.False(Detection.IsBipFlow("BipFlowLicenca"));
        Assert.False(Detection.IsBipFlow("BipFlow - Licença"));
        Assert.False(Detection.IsBipFlow("Outro BipFlow"));
        Assert.False(Detection.IsBipFlow(null));
    }

    /// <summary>
    /// Each row sets one location value. InstallLocation loses its quotes. DisplayIcon loses its
    /// icon index and file name while a comma inside the folder survives. UninstallString gives its
    /// exe's folder, quoted with a space or unquoted, and ignores the /SILENT argument.
    /// </summary>
    [Theory]
    [InlineData("InstallLocation", "\"/lojas/BipFlow\"", "/lojas/BipFlow")]
    [InlineData("DisplayIcon", "/lojas/a,b/BipFlow.exe,0", "/lojas/a,b")]
    [InlineData("UninstallString", "\"/lojas/c d/unins000.exe\" /SILENT", "/lojas/c d")]
    [InlineData("UninstallString", "/lojas/e/unins000.exe /SILENT", "/lojas/e")]
    public void FindInstalled_reads_the_folder_from_the_first_value_that_has_one(string name, string value, string folder)
    {
        // This writes to the real HKCU hive, and the finally below removes the key even when an
        // assertion fails.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall + "BipFlowTeste"))
        {
            k.SetValue("DisplayName", "BipFlow 0.4.1");
            // The spaces around this version are trimmed, since Version is expected as plain
            // 0.4.1.
            k.SetValue("DisplayVersion", " 0.4.1 ");
            k.SetValue(name, value);
        }
        try
        {
            InstalledApp app = Detection.FindInstalled();
            Assert.Equal(folder, app.Folder);
            Assert.Equal("0.4.1", app.Version);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "BipFlowTeste"); }
    }

    [Fact]
    public void FindInstalled_prefers_the_entry_whose_folder_has_the_exe()
    {
        string withExe = TempDir();
        File.WriteAllText(Path.Combine(withExe, "BipFlow.exe"), "");
        // A has the highest version but an empty folder, and C's folder only shares a prefix with
        // the one holding the exe. The expected 0.4.1 therefore shows that the exe check outranks
        // the version.
        string[][] entries = { new[] { "BipFlowA", "0.6.0", TempDir() }, new[] { "BipFlowB", "0.4.1", withExe }, new[] { "BipFlowC", "0.3.0", withExe + "-x" } };
        foreach (string[] e in entries)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall + e[0]))
            {
                k.SetValue("DisplayName", "BipFlow " + e[1]);
                k.SetValue("DisplayVersion", e[1]);
                k.SetValue("InstallLocation", e[2]);
            }
        try { Assert.Equal("0.4.1", Detection.FindInstalled().Version); }
        finally { foreach (string[] e in entries) Registry.CurrentUser.DeleteSubKeyTree(Uninstall + e[0]); }
    }
}
