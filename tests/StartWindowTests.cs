/*
 * Runs the real start window on its own STA thread with per-test data redirected to a temporary
 * folder, then reads the JSON report it writes under Playtest to check the failure it recorded.
 * Named mutexes held by the Held helper on the test thread stand in for other running clients and
 * for a concurrent starter. A form timer closes any error dialog so Application.Run returns and
 * the thread can be joined. No package file exists unless a test creates one, so a start that gets
 * past the locks fails on the missing package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// One class, so that no two windows run at once.
public class StartWindowTests : IDisposable {
    private readonly string data = Path.Combine(Path.GetTempPath(), "dalrorel-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Package file beside the test assembly; deleted before and after each test so one test's
    /// archive never reaches another.
    /// </summary>
    private readonly string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalrorel.package");
    /// <summary>
    /// Status text of the window's first control at the moment an error dialog was closed.
    /// </summary>
    private string shown;

    public StartWindowTests() {
        // Mono takes LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        File.Delete(package);
    }

    public void Dispose() {
        File.Delete(package);
        Directory.Delete(data, true);
    }

    private string Playtest(string name) {
        return Path.Combine(data, "DalrorelClient", "Playtest", name);
    }

    // Runs the window as Start.Main does, closing the error dialog and keeping the status shown under it.
    private Thread Open() {
        Thread ui = new Thread(delegate() {
            StartWindow window = new StartWindow();
            // Every 50 ms the timer looks for a second open form, which is taken to be the error
            // dialog.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
                timer.Tick += delegate {
                    foreach (Form f in Application.OpenForms)
                        if (f != window) { shown = window.Controls[0].Text; f.Close(); return; }
                };
                timer.Start();
                Application.Run(window);
            }
        });
        // Windows Forms needs a single-threaded apartment on the UI thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return ui;
    }

    private Dictionary<string, object> Report(Thread ui) {
        // A sixty-second limit makes a window that never finishes fail the test instead of hanging
        // it.
        Assert.True(ui.Join(60000));
        Dictionary<string, object> report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Playtest("launcher-DirectX.json")));
        Assert.Equal("FAILED", report["status"]);
        Assert.True(report.ContainsKey("dispatch_ms"));
        return report;
    }

    // Released before it is closed: Mono keeps a mutex that its thread still owns alive.
    private sealed class Held : IDisposable {
        private readonly Mutex m;
        /// <summary>
        /// Created with initial ownership on the calling thread, which must also be the thread that
        /// disposes it, because ReleaseMutex has to come from the owner.
        /// </summary>
        internal Held(string name) { m = new Mutex(true, name); }
        public void Dispose() { m.ReleaseMutex(); m.Dispose(); }
    }

    [Fact]
    public void OlderClientStopsTheStart() {
        using (new Held(@"Global\Dalrorel.PlayerClient.SingleInstance.v1"))
            Assert.Equal("Close the older Dalrorel client before starting the updated version.", Report(Open())["error"]);
    }

    [Fact]
    public void OneFreeTwoInstanceSlotIsEnough() {
        // With both two-instance slots held the start is refused; once slot 2 is released the
        // start proceeds and fails later on the missing package.
        using (new Held(@"Global\Dalrorel.PlayerClient.TwoInstances.v1.1")) {
            using (new Held(@"Global\Dalrorel.PlayerClient.TwoInstances.v1.2"))
                Assert.StartsWith("Two Dalrorel clients are already open.", (string)Report(Open())["error"]);
            Assert.Contains("Dalrorel.package", (string)Report(Open())["error"]);
        }
    }

    [Fact]
    public void SecondStarterWaitsForTheBootstrapLock() {
        Thread ui;
        using (new Held(@"Local\DalrorelSuiteQAUpdater20261015")) {
            ui = Open();
            // While the lock is held, the window thread is still running after 1.5 seconds and has
            // written no report.
            Assert.False(ui.Join(1500));
            Assert.False(File.Exists(Playtest("launcher-DirectX.json")));
        }
        // Releasing the lock lets the waiting start continue to the package check.
        Assert.Contains("Dalrorel.package", (string)Report(ui)["error"]);
    }

    [Fact]
    public void ForeignPackageIsRefused() {
        // Writes an archive with one entry of plain text, which the start must refuse as a damaged
        // package.
        using (ZipArchive zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
        using (StreamWriter w = new StreamWriter(zip.CreateEntry("Dalrorel.Update.exe").Open())) w.Write("not the maker's");
        Assert.Equal("Damaged installation package.", Report(Open())["error"]);
        Assert.Equal("Preparing Dalrorel for this computer...", shown);
        // Checks that no bootstrap directory with this name was created for the refused package.
        Assert.False(Directory.Exists(Playtest(Path.Combine("Bootstrap", "a265d8efb1459fab9005922991f21f1def02aebb4e1eaf49148e091709d99f3d"))));
    }
}
