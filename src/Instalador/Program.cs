using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Instalador
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Detect mode argument
                if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    PerformUninstall();
                    return;
                }

                bool isUpdate = args.Length > 0 && args[0].Equals("/update", StringComparison.OrdinalIgnoreCase);
                string? exeToWaitFor = (isUpdate && args.Length > 1) ? args[1].Trim('"') : null;

                ApplicationConfiguration.Initialize();
                // Pass update info to Form1 constructor
                Application.Run(new Form1(isUpdate, exeToWaitFor));
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_error.txt"), ex.ToString()); } catch {}
                MessageBox.Show(ex.ToString(), "Installer Init Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string DetectLang(string targetFolder)
        {
            try
            {
                string langCfg = Path.Combine(targetFolder, "lang_config.json");
                if (File.Exists(langCfg))
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(langCfg));
                    if (dict != null && dict.TryGetValue("lang", out string? lang) && !string.IsNullOrWhiteSpace(lang))
                        return lang.Trim().ToLowerInvariant();
                }
            }
            catch { }
            return "en";
        }

        private static string Msg(string lang, string key)
        {
            var pt = new Dictionary<string,string> { ["confirm"]="Tem certeza que deseja desinstalar o DeskZones e remover todas as bolhas?", ["done"]="DeskZones foi desinstalado com sucesso!" };
            var en = new Dictionary<string,string> { ["confirm"]="Are you sure you want to uninstall DeskZones and remove all bubbles?", ["done"]="DeskZones was successfully uninstalled!" };
            var es = new Dictionary<string,string> { ["confirm"]="¿Está seguro de que desea desinstalar DeskZones y eliminar todas las burbujas?", ["done"]="¡DeskZones se ha desinstalado correctamente!" };
            var fr = new Dictionary<string,string> { ["confirm"]="Voulez-vous vraiment désinstaller DeskZones et supprimer toutes les bulles ?", ["done"]="DeskZones a été désinstallé avec succès !" };
            var de = new Dictionary<string,string> { ["confirm"]="Möchten Sie DeskZones wirklich deinstallieren und alle Blasen entfernen?", ["done"]="DeskZones wurde erfolgreich deinstalliert!" };
            var ru = new Dictionary<string,string> { ["confirm"]="Удалить DeskZones и все пузыри?", ["done"]="DeskZones успешно удалён!" };
            var zh = new Dictionary<string,string> { ["confirm"]="确定要卸载 DeskZones 并删除所有气泡吗？", ["done"]="DeskZones 已成功卸载！" };
            var ja = new Dictionary<string,string> { ["confirm"]="DeskZones をアンインストールし、すべてのバブルを削除しますか？", ["done"]="DeskZones をアンインストールしました。" };
            var langs = new Dictionary<string,Dictionary<string,string>> { ["pt-br"]=pt,["en"]=en,["es"]=es,["fr"]=fr,["de"]=de,["ru"]=ru,["zh"]=zh,["ja"]=ja };
            if (!langs.TryGetValue(lang, out var d)) d = en;
            return d.TryGetValue(key, out string? v) ? v : en[key];
        }

        private static void PerformUninstall()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string targetFolder = Path.Combine(localApp, "DeskZones");
            string lang = DetectLang(targetFolder);
            string confirmMsg = Msg(lang, "confirm");
            string title = "DeskZones Uninstall";
            var choice = MessageBox.Show(confirmMsg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (choice == DialogResult.Yes)
            {
                try
                {
                    // Kill any running processes of DeskZones
                    foreach(var p in Process.GetProcessesByName("DeskZones"))
                    {
                        try { p.Kill(); p.WaitForExit(2000); } catch {}
                    }

                    // Remove registry keys
                    try
                    {
                        using (RegistryKey? rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                        {
                            rk?.DeleteValue("DeskZones", false);
                        }
                    } catch { }

                    try
                    {
                        using (RegistryKey? uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                        {
                            uninstallKey?.DeleteSubKeyTree("DeskZones", false);
                        }
                    } catch { }

                    // Remove Desktop shortcut
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string shortcutPath = Path.Combine(desktop, "DeskZones.lnk");
                    if (File.Exists(shortcutPath)) File.Delete(shortcutPath);

                    // Launch cleanup command, exit self
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "cmd.exe";
                    psi.Arguments = $"/c timeout /t 2 & rmdir /s /q \"{targetFolder}\"";
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    Process.Start(psi);

                    MessageBox.Show(Msg(lang, "done"), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Uninstall error: " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Fix High DPI blurring
#if NET
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
