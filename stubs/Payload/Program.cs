// Stand-in do pacote do instalador do BipFlow, que é feito em outro lugar e não está aqui.
// Aceita /VERYSILENT /SUPPRESSMSGBOXES /NORESTART e /DIR="pasta" (as outras opções são
// ignoradas), instala na pasta dada, senão na InstallLocation do desinstalador que ele mesmo
// registra, senão na pasta padrão por usuário; grava BipFlow.exe (uma cópia de si) e os dados do
// programa até BuildInfo.ExpectedInstallBytes, registra o desinstalador do usuário e sai com 0;
// uma falha sai com 1. Rodando com o nome BipFlow.exe, faz as vezes do programa: uma janela
// pequena com o nome e a versão.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BipFlowSetup
{
    static class Payload
    {
        [STAThread]
        static int Main(string[] args)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            if (string.Equals(Path.GetFileName(self), "BipFlow.exe", StringComparison.OrdinalIgnoreCase))
            {
                Form window = new Form { Text = "BipFlow " + BuildInfo.Version, Width = 360, Height = 200 };
                window.Controls.Add(new Label { Text = window.Text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
                Application.Run(window);
                return 0;
            }
            // Sem /DIR, a pasta do desinstalador que ele mesmo registra, se houver; senão a pasta
            // padrão da instalação por usuário, a mesma de Detection.DefaultFolder.
            const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BipFlow";
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(Path.Combine(local, "Programs"), "BipFlow");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                string location = k == null ? null : k.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(location)) folder = location;
            }
            foreach (string a in args)
                if (a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) folder = a.Substring(5).Trim('"');
            try
            {
                Directory.CreateDirectory(folder);
                string exe = Path.Combine(folder, "BipFlow.exe");
                File.Copy(self, exe, true);
                // Os dados crescem em 20 passos por uns 3 s, para a barra andar; o arquivo pode
                // ficar esparso.
                long data = BuildInfo.ExpectedInstallBytes - new FileInfo(exe).Length;
                using (FileStream f = new FileStream(Path.Combine(folder, "BipFlow.dat"), FileMode.Create))
                    for (int step = 1; step <= 20; step++)
                    {
                        f.SetLength(data * step / 20);
                        f.Flush();
                        Thread.Sleep(150);
                    }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", "BipFlow " + BuildInfo.Version);
                    k.SetValue("DisplayVersion", BuildInfo.Version);
                    k.SetValue("InstallLocation", folder);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
