/*
 * Starts the stubs/feed script with bash on a free loopback port and waits until it serves
 * latest.json. It then points the installer at that feed through environment variables and gives
 * the process its own HOME. Every test runs the installer's real entry point on one shared STA
 * thread, fed by a queue. A WinForms timer on that thread hands the open forms to the test's
 * callback, which lets tests click buttons in windows and dialogs that block Main.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Instalador;
using Xunit;

namespace Installer.Tests;

/// <summary>Starts stubs/feed on a loopback port, points the installer at it and gives it a home of its own.</summary>
public sealed class FeedFixture : IDisposable
{
    private readonly Process feed;
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    // One UI thread for all tests: Mono hands every await of a window to the first UI thread of the process.
    private static readonly BlockingCollection<Action> ui = new();

    static FeedFixture()
    {
        // A background thread that runs queued jobs one at a time forever; being background, it
        // does not keep the test host alive.
        var thread = new Thread(() => { foreach (var job in ui.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public FeedFixture()
    {
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        stubs = Path.Combine(stubs, "stubs");
        // Binding to port 0 lets the system choose a free port; the listener is stopped so the
        // feed process can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        feed = Process.Start(new ProcessStartInfo("bash", $"\"{stubs}/feed\" 1.0.0 {port}") { UseShellExecute = false })!;
        string url = "http://127.0.0.1:" + port;
        using var http = new HttpClient();
        // Retries every 500 ms up to 300 times, about 150 seconds; once the feed process has
        // exited, or the attempts run out, the exception propagates and the fixture fails.
        for (int i = 0; ; i++)
            try { http.GetStringAsync(url + "/latest.json").Wait(); break; }
            catch when (i < 300 && !feed.HasExited) { Thread.Sleep(500); }
        Environment.SetEnvironmentVariable("DESKZONES_UPDATES_URL", url);
        // HOME points at a fresh folder so per-user folders resolved from it, such as
        // InstallFolder, stay inside the fixture's home.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(home).FullName);
        // Puts stubs first so programs started by name are found there before the system's.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string InstallFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskZones");

    /// <summary>Starts the installer as the runtime does; each tick of a timer hands every open window to the user.</summary>
    public static void RunMain(Action<Form> user, params string[] args)
    {
        using var done = new ManualResetEventSlim();
        ui.Add(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // The timer ticks on the UI thread even while Main blocks in Application.Run or a
            // message box, so the callback sees every open form every 300 ms.
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(user);
            timer.Start();
            // Calls Program.Main synchronously with the test's arguments; done is set only after
            // Main returns.
            typeof(Form1).Assembly.EntryPoint!.Invoke(null, new object[] { args });
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the installer did not end");
    }

    /// <summary>
    /// Clicks the first enabled button with that caption and silently does nothing when there is
    /// none, so a callback can try captions that are not on the current form.
    /// </summary>
    public static void Click(Form form, string button)
        => form.Controls.OfType<Button>().FirstOrDefault(b => b.Enabled && b.Text == button)?.PerformClick();

    public static void WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times with 100 ms pauses, about 10 seconds, then asserts once more.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        feed.Kill();
        Directory.Delete(home, true);
    }
}

[CollectionDefinition("feed")]
public class FeedCollection : ICollectionFixture<FeedFixture> { }
