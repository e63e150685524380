/*
 * Drives the real installer end to end through FeedFixture.RunMain against the 1.0.0 feed. It
 * checks that a clicked install leaves the package's files, starts the app and writes the Run and
 * Uninstall entries. It checks that update mode needs no click, and that uninstall asks in the
 * configured language and removes the registry entries and the folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Installer.Tests.FeedFixture;

namespace Installer.Tests;

[Collection("feed")]
public class InstallerTests
{
    /// <summary>
    /// The same key paths that Form1 writes and Program's uninstall deletes.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DeskZones";
    private static string Exe => Path.Combine(InstallFolder, "DeskZones.exe");
    private static string Started => Path.Combine(InstallFolder, "started.txt");

    public InstallerTests()
    {
        // Each test starts without an install folder, so files left by another test cannot satisfy
        // its asserts.
        if (Directory.Exists(InstallFolder)) Directory.Delete(InstallFolder, true);
    }

    [Fact]
    public void InstallClickedByTheUserInstallsRegistersAndStartsTheApp()
    {
        RunMain(form => Click(form, "Install"));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(InstallFolder, "version.txt")).Trim());
        // started.txt appears only once the started app has run, which can be after Main has
        // returned.
        WaitFor(() => File.Exists(Started));
        Assert.Equal($"\"{Exe}\"", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("DeskZones"));
        Assert.EndsWith("/uninstall", (string)Registry.CurrentUser.OpenSubKey(UninstallKey)!.GetValue("UninstallString"));
    }

    [Fact]
    public void UpdateRunsWithoutAClickAndStartsTheAppAgain()
    {
        // The executable path is quoted as a shell would pass it; Program trims the quotes before
        // Form1 waits for and restarts it.
        RunMain(form => { }, "/update", $"\"{Exe}\"");
        Assert.True(File.Exists(Exe));
        WaitFor(() => File.Exists(Started));
    }

    [Fact]
    public void UninstallAsksInTheInstalledLanguageAndRemovesEverything()
    {
        Directory.CreateDirectory(InstallFolder);
        // Mixed case on purpose: DetectLang lowercases it to pt-br, the key Msg looks up.
        File.WriteAllText(Path.Combine(InstallFolder, "lang_config.json"), "{\"lang\":\"pt-BR\"}");
        Registry.CurrentUser.CreateSubKey(RunKey)!.SetValue("DeskZones", Exe);
        Registry.CurrentUser.CreateSubKey(UninstallKey)!.SetValue("DisplayName", "DeskZones");
        var asked = new List<string>();
        RunMain(dialog =>
        {
            asked.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog));
            // Yes answers the confirmation and OK closes the completion box; each tick clicks
            // whichever of the two is present.
            Click(dialog, "Yes");
            Click(dialog, "OK");
        }, "/uninstall");
        Assert.Equal("Tem certeza que deseja desinstalar o DeskZones e remover todas as bolhas?", asked[0]);
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("DeskZones"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        // The folder is removed by a command that first waits 2 seconds, so the test polls for it.
        WaitFor(() => !Directory.Exists(InstallFolder));
    }
}
