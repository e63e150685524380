/*
 * Fetches the latest release from CloudFeed when the window loads, shows its version and notes,
 * and enables Install only after that fetch succeeds, so InstallAsync can rely on latest being
 * set. In update mode the install starts by itself after the fetch. The install waits for the
 * named process to exit, then downloads and extracts the package to a temp folder. It copies the
 * files into LocalApplicationData\DeskZones and writes the per-user Run and Uninstall registry
 * entries. It then tries to add a desktop shortcut, starts the app and closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Instalador;

/// <summary>
/// Installer window: shows the latest version from the cloud feed, then installs or updates DeskZones.
/// </summary>
public class Form1 : Form
{
    /// <summary>
    /// Set from the /update argument: the install starts without a click, and after a failure the
    /// button stays disabled.
    /// </summary>
    private readonly bool isUpdate;
    /// <summary>
    /// Path of a running executable to wait for; it is also the program restarted at the end
    /// instead of the freshly copied exe.
    /// </summary>
    private readonly string? exeToWaitFor;
    private readonly Label status = new() { Dock = DockStyle.Fill, Padding = new Padding(10), Text = "..." };
    private readonly ProgressBar bar = new() { Dock = DockStyle.Bottom };
    private readonly Button install = new() { Dock = DockStyle.Bottom, Text = "Install", Enabled = false };
    /// <summary>
    /// Filled by FetchAsync; InstallAsync dereferences it with the null-forgiving operator, which
    /// relies on Install being enabled only after a successful fetch.
    /// </summary>
    private CloudFeed.Latest? latest;

    public Form1(bool isUpdate, string? exeToWaitFor)
    {
        this.isUpdate = isUpdate;
        this.exeToWaitFor = exeToWaitFor;
        Text = "DeskZones Setup";
        ClientSize = new System.Drawing.Size(420, 220);
        Controls.AddRange(new Control[] { status, bar, install });
        install.Click += async (s, e) => await InstallAsync();
        Load += async (s, e) => await FetchAsync();
    }

    private async Task FetchAsync()
    {
        try
        {
            latest = await CloudFeed.FetchAsync();
            status.Text = $"DeskZones {latest.Version}\n\n{latest.Notes}";
            install.Enabled = true;
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return;
        }
        // Reached only when the fetch succeeded, because the catch returns first.
        if (isUpdate) await InstallAsync();
    }

    private async Task InstallAsync()
    {
        // Disabled first so a second click cannot start a parallel install while this one awaits.
        install.Enabled = false;
        try
        {
            string targetFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskZones");
            string exe = Path.Combine(targetFolder, "DeskZones.exe");
            if (exeToWaitFor != null)
            {
                status.Text = "Waiting for DeskZones to close...";
                string name = Path.GetFileNameWithoutExtension(exeToWaitFor);
                // Polls every 500 ms on a pool thread so the window keeps painting; it matches by
                // process name only, so any process with that name delays the install.
                await Task.Run(() => { while (Process.GetProcessesByName(name).Length > 0) Thread.Sleep(500); });
            }

            status.Text = "Downloading DeskZones " + latest!.Version + "...";
            // Progress marshals each report back to the UI thread, where the bar can be touched.
            IProgress<int> progress = new Progress<int>(v => bar.Value = v);
            string payload = await CloudFeed.DownloadAndExtractAsync(latest, Path.Combine(Path.GetTempPath(), "DeskZonesSetup"),
                progress.Report);

            string[] files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // Strips the payload folder plus one separator to get the relative path, e.g.
                // payload/sub/a.dll becomes sub/a.dll under the target folder.
                string dest = Path.Combine(targetFolder, files[i].Substring(payload.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(files[i], dest, true);
                // Download reports cover 0 to 70 and copying fills 70 to 100 in integer steps:
                // with 4 files the bar reads 77, 85, 92, 100.
                bar.Value = 70 + 30 * (i + 1) / files.Length;
            }

            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                rk.SetValue("DeskZones", $"\"{exe}\"");
            using (RegistryKey uninstallKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DeskZones"))
            {
                uninstallKey.SetValue("DisplayName", "DeskZones");
                uninstallKey.SetValue("DisplayVersion", latest.Version);
                uninstallKey.SetValue("InstallLocation", targetFolder);
                // Points back at this installer with /uninstall, which Program.Main routes to the
                // uninstall path.
                uninstallKey.SetValue("UninstallString", $"\"{Application.ExecutablePath}\" /uninstall");
            }

            // Desktop shortcut through the Windows shell (no COM under Mono: skipped there)
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                var shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DeskZones.lnk"));
                shortcut.TargetPath = exe;
                shortcut.Save();
            } catch { }

            // In update mode the caller's executable path is restarted; otherwise the newly
            // installed exe starts.
            Process.Start(exeToWaitFor ?? exe);
            Close();
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            // Only a manual install gets a retry button back.
            install.Enabled = !isUpdate;
        }
    }
}
