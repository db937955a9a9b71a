/*
 * Shows a small fixed window and, once it is visible, runs the whole startup on a foreground
 * worker thread. The worker checks the instance-limit mutexes and takes a per-session bootstrap
 * mutex. It extracts the bundled package into a hash-named folder and checks its file hashes. It
 * then asks the bundled updater tool for the active release, installing the seed release through
 * SeedInstaller when none is recorded or the recorded one is older than SeedVersion. Finally it
 * re-hashes the active manifest, confirms the required components, launches the transport
 * executable and polls a phase log for readiness. Timings and the outcome collect in report, which
 * is written as JSON on every exit path before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class StartWindow : Form {
    private const string Renderer = "DirectX";
    /// <summary>
    /// Lowest release number accepted as active. It is also the exact version the seed install must
    /// report back.
    /// </summary>
    private const int SeedVersion = 18188;
    /// <summary>
    /// Lower-case hex SHA-256 that the bundled seed manifest must match, both after extraction here
    /// and again inside SeedInstaller.Install.
    /// </summary>
    private const string SeedDigest = "c170a7791d6d8fc54f0fa9e37b52f88c55f7139977accb331f4fdd32f40391ef";
    private readonly Label status = new Label();
    /// <summary>
    /// PrepareApp sets this to the extracted bootstrap folder. Tool launches the updater from here,
    /// so PrepareApp must run before any Tool call.
    /// </summary>
    private string app;
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DalrorelClient\Playtest");
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Dictionary<string, object> report = new Dictionary<string, object>();
    /// <summary>
    /// Pairs of file name and expected SHA-256. They are checked in the staging folder before it is
    /// moved into place, and again in the app folder on every start.
    /// </summary>
    private static readonly string[,] Pins = {
        {"Dalrorel.Update.exe", "ea7486c6b8e6eedb1213768664982fc55682e1ebc24aad7c757fc5bb7f1461b5"},
        {"libc++.dll", "9779d03d9bdb4bed763a5b18d0aa5b9002ce5dad6d0adc2d496e783a3f336e3f"},
        {"libunwind.dll", "5de310284e361c8d10a92e0a18f8b17d2d5a0de1d091d9e3c0b92d86f9f6c7c2"},
        {"libwinpthread-1.dll", "f50ee7828d41ce02eb8bf3ec1d59dedfd66126a753782ae2d7489a56d84f7816"}
    };

    public StartWindow() {
        Text = "Dalrorel";
        ClientSize = new Size(360, 70);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        status.Text = "Starting Dalrorel...";
        status.SetBounds(18, 23, 325, 30);
        Controls.Add(status);
        // Work starts only after the window is shown, so the status label is visible and
        // feedback_ms records how long that took. A foreground thread keeps the process alive
        // until Work finishes.
        Shown += delegate {
            report["feedback_ms"] = clock.ElapsedMilliseconds;
            new Thread(Work) { IsBackground = false }.Start();
        };
    }

    /// <summary>
    /// Returns 64 lower-case hex digits, the same form as the pinned values, so plain string
    /// comparison is enough.
    /// </summary>
    private string Hash(string path) {
        using (SHA256 h = SHA256.Create())
        using (FileStream f = File.OpenRead(path))
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    private string Quote(string x) {
        // A quote inside the argument would end it early. A trailing backslash would escape the
        // closing quote under the usual Windows argument parsing. Both are therefore refused
        // rather than escaped.
        if (x.Contains("\"") || x.EndsWith(@"\")) throw new IOException("Invalid path");
        return "\"" + x + "\"";
    }

    /// <summary>
    /// Runs the bundled updater with every argument quoted and records the elapsed time under label
    /// plus _ms. It returns trimmed stdout, and a nonzero exit raises an IOException carrying
    /// trimmed stderr. Its shape fits the Func&lt;string, string[], string&gt; that
    /// SeedInstaller.Install takes.
    /// </summary>
    private string Tool(string label, params string[] args) {
        Stopwatch w = Stopwatch.StartNew();
        string[] quoted = new string[args.Length];
        for (int i = 0; i < args.Length; i++) quoted[i] = Quote(args[i]);
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(app, "Dalrorel.Update.exe"), string.Join(" ", quoted));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = app;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process x = Process.Start(info)) {
            // Stderr is read on its own task while stdout is read here, so a child that fills
            // either pipe cannot block the other.
            Task<string> stderr = x.StandardError.ReadToEndAsync();
            string output = x.StandardOutput.ReadToEnd();
            string error = stderr.Result;
            x.WaitForExit();
            report[label + "_ms"] = w.ElapsedMilliseconds;
            if (x.ExitCode != 0) throw new IOException("Signed client verification failed: " + error.Trim());
            return output.Trim();
        }
    }

    /// <summary>
    /// Returns false when the mutex does not exist. Otherwise a zero-timeout wait tests whether
    /// another process holds it. An abandoned mutex counts as acquired, so a crashed owner does not
    /// keep the slot busy, and a mutex acquired here is released before returning.
    /// </summary>
    private bool ClientSlotBusy(string name) {
        Mutex m;
        try { m = Mutex.OpenExisting(name, System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize); }
        catch (WaitHandleCannotBeOpenedException) { return false; }

        using (m) {
            bool owns = false;
            try {
                try { owns = m.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }
                return !owns;
            }
            finally { if (owns) m.ReleaseMutex(); }
        }
    }

    private void CheckClientLimit() {
        // The single-instance name blocks outright. The two numbered names act as two slots, and a
        // start is refused only when both are held.
        if (ClientSlotBusy("Global\\Dalrorel.PlayerClient.SingleInstance.v1"))
            throw new IOException("Close the older Dalrorel client before starting the updated version.");
        if (ClientSlotBusy("Global\\Dalrorel.PlayerClient.TwoInstances.v1.1") && ClientSlotBusy("Global\\Dalrorel.PlayerClient.TwoInstances.v1.2"))
            throw new IOException("Two Dalrorel clients are already open. Close one window before opening another.");
    }

    private void Note(string text) {
        // Called from the worker thread. BeginInvoke posts the label change to the UI thread
        // without waiting for it.
        if (!IsDisposed) BeginInvoke(new Action(delegate { status.Text = text; }));
    }

    /// <summary>
    /// Walks from the path up through every ancestor and refuses the path if any existing level is
    /// a reparse point, such as a junction or symbolic link. Levels that do not exist yet are
    /// skipped.
    /// </summary>
    private void CheckDirectory(string path) {
        for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked installation directory is not allowed.");
    }

    private void PrepareApp() {
        CheckDirectory(root);
        Directory.CreateDirectory(root);
        string boot = Path.Combine(root, "Bootstrap");
        CheckDirectory(boot);
        Directory.CreateDirectory(boot);
        // The folder name equals the expected package hash. An existing folder therefore means a
        // package with this hash was already extracted and checked, so the method returns early.
        app = Path.Combine(boot, "a265d8efb1459fab9005922991f21f1def02aebb4e1eaf49148e091709d99f3d");
        CheckDirectory(app);
        if (Directory.Exists(app)) return;

        Note("Preparing Dalrorel for this computer...");
        // Extraction goes to a fresh, uniquely named stage folder. It only takes the app name
        // through Directory.Move after every check passes, so an interrupted run never leaves a
        // half-filled app folder.
        string stage = Path.Combine(boot, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalrorel.package");
        if (Hash(package) != "a265d8efb1459fab9005922991f21f1def02aebb4e1eaf49148e091709d99f3d") throw new IOException("Damaged installation package.");

        using (FileStream file = File.OpenRead(package))
        using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Read)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string n = entry.FullName;
                // Directory entries are skipped; their folders are created when the files under
                // them are written.
                if (n.EndsWith("/")) continue;
                string target = Path.GetFullPath(Path.Combine(stage, n.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved path must stay inside stage. For example, an entry a/../../x
                // resolves above stage, fails the prefix test and is refused, as is any name
                // containing a colon.
                if (!target.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || n.Contains(":")) throw new IOException("Invalid bundled path.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
            }
        }

        for (int i = 0; i < Pins.GetLength(0); i++)
            if (Hash(Path.Combine(stage, Pins[i, 0])) != Pins[i, 1]) throw new IOException("Damaged bundled updater.");
        if (Hash(Path.Combine(stage, "seed", "signed", "release.manifest")) != SeedDigest) throw new IOException("Damaged bundled manifest.");
        Directory.Move(stage, app);
        report["bootstrap_extracted"] = true;
    }

    private void Work() {
        bool lockTaken = false;
        // The Local prefix scopes the mutex to the user session, so it serializes starts within
        // that session only.
        using (Mutex bootstrap = new Mutex(false, @"Local\DalrorelSuiteQAUpdater20261015")) {
            try {
                report["renderer"] = Renderer;
                CheckClientLimit();
                // Waits up to 30 seconds. lockTaken tells the finally block whether a release is
                // owed.
                lockTaken = bootstrap.WaitOne(30000);
                if (!lockTaken) throw new IOException("Another client is starting. Please wait a moment.");
                PrepareApp();
                // The pins are rechecked even when PrepareApp returned early for an existing
                // folder.
                for (int i = 0; i < Pins.GetLength(0); i++) if (Hash(Path.Combine(app, Pins[i, 0])) != Pins[i, 1]) throw new IOException("Damaged launcher file: " + Pins[i, 0]);
                report["tool_pins_ms"] = clock.ElapsedMilliseconds;
                string installed = "";
                // Without state-v1, installed stays empty and the seed install path below runs.
                if (File.Exists(Path.Combine(root, "state-v1"))) installed = Tool("active", "active", root);
                report["previous_active"] = installed;
                Match match = Regex.Match(installed, @"^OK release=([0-9]+) manifest=([0-9a-f]{64})$");
                // An empty reply means there is no prior release. A non-empty reply that does not
                // match the exact form is an error rather than being replaced.
                if (installed != "" && !match.Success) throw new IOException("Invalid signed updater response.");
                // Example: a recorded release 18000 is below 18188, so the seed is installed; a
                // recorded release 18200 is kept as it is.
                if (!match.Success || int.Parse(match.Groups[1].Value) < SeedVersion) {
                    string seed = Path.Combine(app, "seed");
                    string refreshRoot = Path.Combine(app, "signed-refresh");
                    CheckDirectory(refreshRoot);
                    // Current Unix time in whole seconds, which SeedInstaller compares with the
                    // manifest expiry.
                    long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    installed = SeedInstaller.Install(root, seed, SeedVersion, SeedDigest, refreshRoot, now, Tool, Note);
                    match = Regex.Match(installed, @"^OK release=([0-9]+) manifest=([0-9a-f]{64})$");
                }
                // Rechecks the result of either path, so a reply from the install step is held to
                // the same minimum.
                if (!match.Success || int.Parse(match.Groups[1].Value) < SeedVersion) throw new IOException("The current client could not be verified. Please try again.");
                Note("Starting Dalrorel...");
                // The release folder is named version-digest, for example 18188 followed by a dash
                // and the 64-hex manifest hash.
                string active = Path.Combine(root, "releases", match.Groups[1].Value + "-" + match.Groups[2].Value);
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DalrorelClient\PlayerProfile");
                Directory.CreateDirectory(profile);
                // The default config is written only when missing, so existing settings are kept.
                if (!File.Exists(Path.Combine(profile, "config.otml")))
                    File.WriteAllText(Path.Combine(profile, "config.otml"), "autologin: false\nstaylogged: false\nrememberPassword: false\nautoReconnect: false\n");
                byte[] manifestBytes = File.ReadAllBytes(Path.Combine(active, ".release.manifest"));
                // The manifest is read once; the hash and the component check below see the same
                // bytes.
                if (SeedInstaller.Hash(manifestBytes) != match.Groups[2].Value) throw new IOException("Active manifest changed.");
                string manifest = Encoding.UTF8.GetString(manifestBytes);
                // Each required path must appear on its own manifest line as tab-separated fields:
                // the word file, a decimal number, a 64-hex hash, then exactly that path.
                foreach (string required in new string[] { @"modules/client_renderer/otclient_dx.exe", @"modules/client_transport/Dalrorel.Transport.exe" })
                    if (!Regex.IsMatch(manifest, @"(?m)^file\t[0-9]+\t[0-9a-f]{64}\t" + Regex.Escape(required) + @"$")) throw new IOException("Missing signed component.");
                ProcessStartInfo launch = new ProcessStartInfo(Path.Combine(active, "modules/client_transport/Dalrorel.Transport.exe"), Quote(Renderer) + " " + Quote(profile));
                launch.UseShellExecute = false;
                launch.CreateNoWindow = true;
                launch.WorkingDirectory = active;
                string phasePath = Path.Combine(profile, "startup-phases.txt");
                // Reading starts after whatever the log already held, so phases from earlier runs
                // are not taken as this run's.
                long phaseOffset = File.Exists(phasePath) ? new FileInfo(phasePath).Length : 0;
                StringBuilder phaseText = new StringBuilder();
                using (Process client = Process.Start(launch)) {
                    report["native_pid"] = client.Id;
                    Stopwatch waitReady = Stopwatch.StartNew();
                    bool ready = false;
                    while (waitReady.ElapsedMilliseconds < 90000) {
                        try {
                            using (FileStream stream = new FileStream(phasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                                // A file shorter than the saved offset was truncated or replaced,
                                // so reading restarts from the beginning with a cleared buffer.
                                if (stream.Length < phaseOffset) { phaseOffset = 0; phaseText.Clear(); }
                                stream.Position = phaseOffset;
                                using (StreamReader reader = new StreamReader(stream)) {
                                    phaseText.Append(reader.ReadToEnd());
                                    phaseOffset = stream.Position;
                                }
                            }
                        } catch (IOException) { }
                        // Ready means before_event_loop appears anywhere in the text gathered so
                        // far.
                        ready = phaseText.ToString().Contains("before_event_loop");
                        if (ready) break;
                        if (client.HasExited) {
                            report["native_exit_code"] = client.ExitCode;
                            report["startup_phases"] = phaseText.ToString();
                            throw new IOException("Dalrorel closed before the game window was ready. Check the startup log in %LOCALAPPDATA%\\DalrorelClient\\PlayerProfile and send it to support.");
                        }
                        // Polls run about every 100 ms, so only the few polls inside this 300 ms
                        // window post the note, instead of every round after 30 seconds.
                        if (waitReady.ElapsedMilliseconds > 30000 && waitReady.ElapsedMilliseconds < 30300)
                            Note("Dalrorel is still loading. Checking the game window...");
                        Thread.Sleep(100);
                    }
                    report["startup_phases"] = phaseText.ToString();
                    report["native_ready_ms"] = waitReady.ElapsedMilliseconds;
                    report["native_ready"] = ready;
                    // On timeout the child is not killed; disposing the Process object only
                    // releases the handle.
                    if (!ready) throw new IOException("Dalrorel is still starting after 90 seconds. The game process was left running; check the game window and startup log in %LOCALAPPDATA%\\DalrorelClient\\PlayerProfile.");
                }
                report["status"] = "VERIFIED_CLIENT_DISPATCHED";
            }
            catch (Exception exception) {
                report["status"] = "FAILED";
                report["error"] = exception.Message;
                // Invoke blocks until the message box is dismissed, so the report is written and
                // the window closes only afterward.
                if (!IsDisposed) Invoke(new Action(delegate { MessageBox.Show(this, exception.Message, "Dalrorel - startup error", MessageBoxButtons.OK, MessageBoxIcon.Error); }));
            }
            finally {
                if (lockTaken) bootstrap.ReleaseMutex();
                report["dispatch_ms"] = clock.ElapsedMilliseconds;
                try {
                    Directory.CreateDirectory(root);
                    File.WriteAllText(Path.Combine(root, "launcher-DirectX.json"), new JavaScriptSerializer().Serialize(report));
                }
                catch { }
                // Closing the window ends Application.Run in Main.
                if (!IsDisposed) BeginInvoke(new Action(Close));
            }
        }
    }
}

/// <summary>
/// Windows Forms needs the STAThread attribute. Run returns once StartWindow closes, but the
/// process keeps running until the foreground worker thread ends.
/// </summary>
static class Start {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new StartWindow());
    }
}
