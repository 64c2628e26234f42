/*
 * Runs the launcher in one of three modes chosen from the command line: apply mode for a helper
 * copy started from _Update with a process id, an unattended check with --update-only, or the
 * interactive window. Every mode builds an UpdateCore over the install root, and its Run result
 * says whether a pending update must be handed to the helper. The helper is a copy of the running
 * executable placed in _Update and given the launcher's process id, so it can wait for the
 * launcher to exit before applying. Starting the helper and opening installed programs both hold
 * the core's lock and stop if an update is pending. Unattended runs write JSON results and errors
 * under _Update, while interactive runs show errors in a message box or the status label.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Supper {
    internal static class Program {
        /// <summary>
        /// StartHelper copies the launcher to this path, and Main enters apply mode only when the
        /// running executable sits in a folder named _Update.
        /// </summary>
        const string Helper = "_Update/Supper.Apply.exe";
        internal const string Auto = "Auto/BatDau_SuDung_AutoTLBB.exe";
        /// <summary>
        /// Returns 0 on failure, or the size it needs when the buffer is too small.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint capacity);
        [STAThread]
        static int Main(string[] arguments) {
            var directory = Path.GetDirectoryName(Application.ExecutablePath);
            // Apply mode needs exactly three arguments and the _Update folder, so the same
            // arguments given to the launcher in the root fall through to the argument check and
            // return 2. For example, "--apply 4120 check" from _Update/Supper.Apply.exe is an
            // unattended apply.
            var apply = arguments.Length == 3 && arguments[0] == "--apply" &&
                Path.GetFileName(directory).Equals("_Update", StringComparison.OrdinalIgnoreCase);
            // In apply mode any third argument other than "check" counts as interactive, and the
            // launcher is restarted afterwards.
            var unattended = apply ? arguments[2] == "check" :
                arguments.Length == 1 && arguments[0] == "--update-only";
            // The helper uses the parent of _Update as its root, so it resolves the same files as
            // the launcher.
            var root = apply ? Directory.GetParent(directory).FullName : directory;
            // Windowless modes have nowhere to show progress, so the callback drops it.
            var core = CreateCore(root, (message, percent) => { });
            try {
                if (apply) {
                    // A pid that is not a number throws here and ends in exit code 1.
                    WaitForLauncher(int.Parse(arguments[1]));
                    var applied = core.Run(true, CancellationToken.None);
                    if (unattended) Record(core, applied, "apply-result.json");
                    else Start(core.Resolve(UpdateCore.Launcher), "", true);
                    return 0;
                }
                if (unattended) {
                    var checked_ = core.Run(false, CancellationToken.None);
                    Record(core, checked_);
                    // The check result is written before the helper starts, and the helper later
                    // writes apply-result.json.
                    if (checked_.LaunchApplyHelper) StartHelper(core, true);
                    return 0;
                }
                if (arguments.Length > 0) return 2;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm(root));
                return 0;
            }
            catch (Exception error) {
                if (unattended) {
                    // Only an IOException while saving the error is ignored, so other write errors
                    // leave Main.
                    try { File.WriteAllText(core.Resolve("_Update/last-error.txt"), error.ToString()); }
                    catch (IOException) { }
                }
                else MessageBox.Show(Describe(error), "Supper", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        /// <summary>
        /// A pid with no running process makes GetProcessById throw ArgumentException, which counts
        /// as the launcher having exited. A launcher still open after 30 seconds raises an
        /// IOException.
        /// </summary>
        static void WaitForLauncher(int pid) {
            Process process;
            try { process = Process.GetProcessById(pid); }
            catch (ArgumentException) { return; }
            // Mono's WaitForExit returns at once for a process it did not start, so HasExited is
            // polled instead.
            using (process)
                for (var waited = Stopwatch.StartNew(); !process.HasExited; Thread.Sleep(100))
                    if (waited.ElapsedMilliseconds >= 30000) throw new IOException("Launcher đang mở. Hãy đóng rồi mở lại Supper.");
        }
        /// <summary>
        /// Writes an object with camelCase property names as JSON. Checks go to check-result.json
        /// unless a report name is given.
        /// </summary>
        static void Record(UpdateCore core, UpdateResult result, string report = "check-result.json") {
            var value = new {
                release = result.Release, changedFiles = result.ReplacedFiles, transferredBytes = result.TransferredBytes,
                helper = result.LaunchApplyHelper, offline = result.Offline
            };
            File.WriteAllText(core.Resolve("_Update/" + report), new JavaScriptSerializer().Serialize(value));
        }
        /// <summary>
        /// Turns an exception into text for the user. A 404 response means the download is not
        /// ready, and any other WebException, with or without a response, is reported as a
        /// connection failure. The response is disposed before returning.
        /// </summary>
        internal static string Describe(Exception error) {
            var web = error as WebException;
            if (web != null) {
                using (web.Response) {
                    var response = web.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                        return "Bản tải Supper chưa sẵn sàng. Bạn có thể bấm Thử lại.";
                }
                return "Không kết nối được máy chủ cập nhật. Bấm Thử lại để tiếp tục tải.";
            }
            if (error is UnauthorizedAccessException)
                return "Thư mục này không cho phép ghi. Hãy giải nén Supper vào thư mục bạn có quyền sử dụng.";
            return error.Message;
        }
        /// <summary>
        /// The core gets a callback that looks for a running Game.exe under this root's Bin64
        /// folder.
        /// </summary>
        internal static UpdateCore CreateCore(string root, Action<string, int> progress) =>
            new UpdateCore(root, progress, () => GameRunning(Path.Combine(root, "Bin64", "Game.exe")));
        /// <summary>
        /// The 32768-character buffer holds extended-length paths. The input is returned unchanged
        /// when the call fails (0) or when the result would not fit (length at or above capacity),
        /// and where kernel32 has no such entry, as under Mono.
        /// </summary>
        static string ShortPath(string file) {
            var value = new StringBuilder(32768);
            uint length;
            try { length = GetShortPathName(file, value, (uint)value.Capacity); }
            catch (TypeLoadException) { return file; }
            return length == 0 || length >= value.Capacity ? file : value.ToString();
        }
        /// <summary>
        /// A process matches if its module path equals the target either as written or in short
        /// form, so one file reached by two spellings still counts. Processes whose module cannot
        /// be read, such as those denied access or already exited, are skipped, and each one is
        /// disposed.
        /// </summary>
        internal static bool GameRunning(string path) {
            var expected = ShortPath(path);
            foreach (var process in Process.GetProcessesByName("Game")) using (process) {
                try {
                    var actual = process.MainModule.FileName;
                    if (String.Equals(actual, path, StringComparison.OrdinalIgnoreCase) ||
                            String.Equals(ShortPath(actual), expected, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
            return false;
        }
        /// <summary>
        /// The file is started by its short path with its own folder as the working directory. The
        /// process handle is released at once, and nothing waits for it.
        /// </summary>
        internal static void Start(string file, string arguments, bool visible) {
            if (!File.Exists(file)) throw new FileNotFoundException("Không tìm thấy tệp " + Path.GetFileName(file));
            file = ShortPath(file);
            var start = new ProcessStartInfo(file, arguments) {
                WorkingDirectory = Path.GetDirectoryName(file),
                UseShellExecute = false, CreateNoWindow = !visible
            };
            using (Process.Start(start)) { }
        }
        /// <summary>
        /// The pending flag is checked again under the lock so that only a real update is handed
        /// off. Visible is passed as false, so the helper runs with no window.
        /// </summary>
        internal static void StartHelper(UpdateCore core, bool unattended) {
            using (core.AcquireLock()) {
                if (!core.HasPendingUpdate) return;
                var helper = core.Resolve(Helper);
                File.Copy(Application.ExecutablePath, helper, true);
                using (var launcher = Process.GetCurrentProcess())
                    Start(helper, String.Format("--apply {0} {1}", launcher.Id, unattended ? "check" : "play"), false);
            }
        }
    }

    /// <summary>
    /// Runs the check on a worker task when shown and again on retry, reports progress on the UI
    /// thread, and cancels the shared token when closing.
    /// </summary>
    internal sealed class LauncherForm : Form {
        readonly string root;
        readonly Button play = new Button { Text = "Vào game", Enabled = false, AutoSize = true };
        readonly Button retry = new Button { Text = "Thử lại", Visible = false, AutoSize = true };
        readonly Button auto = new Button { Text = "Mở Auto", Visible = false, AutoSize = true };
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft };
        readonly ProgressBar meter = new ProgressBar { Dock = DockStyle.Fill };
        /// <summary>
        /// One source serves every Check, and once the form closes it stays cancelled.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        internal LauncherForm(string root) {
            this.root = root;
            Text = "Tân Thiên Long Supper";
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(22, 35, 32);
            ForeColor = Color.FromArgb(240, 232, 210);
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedSingle;
            ClientSize = new Size(570, 236);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 4, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 17));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
            layout.Controls.Add(new Label {
                Text = "Supper", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 29F, FontStyle.Bold),
                ForeColor = Color.FromArgb(233, 196, 119)
            }, 0, 0);
            layout.Controls.Add(status, 0, 1);
            layout.Controls.Add(meter, 0, 2);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
            actions.Controls.Add(play); actions.Controls.Add(retry); actions.Controls.Add(auto);
            actions.Controls.Add(WebButton("Đăng ký", "?mode=register#tai-khoan"));
            actions.Controls.Add(WebButton("Nạp KNB", "#nap-tien"));
            foreach (Control item in actions.Controls) {
                item.ForeColor = Color.FromArgb(26, 36, 31);
                item.Padding = new Padding(5, 0, 5, 0);
            }
            layout.Controls.Add(actions, 0, 3);
            Controls.Add(layout);
            AcceptButton = play;
            play.Click += (sender, args) => OpenInstalled(UpdateCore.Game, "-fl");
            auto.Click += (sender, args) => OpenInstalled(Program.Auto, "");
            retry.Click += async (sender, args) => await Check();
            // Retry is hidden and play is disabled while a check runs, so the buttons cannot start
            // a second check during one.
            Shown += async (sender, args) => await Check();
            FormClosing += (sender, args) => stop.Cancel();
        }
        /// <summary>
        /// The relative part is resolved against Trust.Website, so a query-and-fragment string such
        /// as "?mode=register#tai-khoan" keeps the base path and only adds those parts. Only a
        /// Win32Exception from the shell is shown.
        /// </summary>
        static Button WebButton(string text, string relative) {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, args) => {
                var address = new Uri(new Uri(Trust.Website), relative).AbsoluteUri;
                // Mono finds xdg-open for a web address but never starts it, so there it is started directly.
                var page = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", "\"" + address + "\"")
                    : new ProcessStartInfo(address) { UseShellExecute = true };
                try {
                    using (Process.Start(page)) { }
                }
                catch (Win32Exception error) { MessageBox.Show(error.Message, "Supper"); }
            };
            return button;
        }
        async Task Check() {
            retry.Visible = false;
            play.Enabled = false;
            auto.Visible = false;
            status.Text = "Đang kiểm tra bản cập nhật Supper…";
            meter.Value = 0;
            // The Progress object is created on the UI thread, so reports from the worker's
            // callback update the label and bar on that thread.
            var reporter = new Progress<Tuple<string, int>>(item => { status.Text = item.Item1; meter.Value = item.Item2; });
            var core = Program.CreateCore(root, (message, percent) =>
                ((IProgress<Tuple<string, int>>)reporter).Report(Tuple.Create(message, percent)));
            try {
                var result = await Task.Run(() => core.Run(false, stop.Token));
                // A closing form has cancelled the token, so controls are not touched after the
                // await.
                if (stop.IsCancellationRequested) return;
                // The form closes after starting the helper so that the helper's wait for this
                // process can finish.
                if (result.LaunchApplyHelper) { Program.StartHelper(core, false); Close(); return; }
                meter.Value = 100;
                status.Text = result.Offline ? String.Format("Máy chủ cập nhật chưa phản hồi. Có thể vào game với bản {0}.", result.Release)
                    : String.Format("Bản {0} đã sẵn sàng.", result.Release);
                play.Enabled = true;
                auto.Visible = File.Exists(core.Resolve(Program.Auto));
            }
            catch (Exception error) when (!stop.IsCancellationRequested) { status.Text = Program.Describe(error); retry.Visible = true; }
            catch (Exception) when (stop.IsCancellationRequested) { }
        }
        /// <summary>
        /// Builds a new core and holds its lock while it checks for a pending update and starts the
        /// file. For the game it also refuses if Game.exe is already running and calls
        /// SetGameCodePage first. A missing file shows its message in the status label, because
        /// FileNotFoundException is an IOException.
        /// </summary>
        void OpenInstalled(string file, string arguments) {
            try {
                var core = Program.CreateCore(root, (message, percent) => {});
                using (core.AcquireLock()) {
                    if (core.HasPendingUpdate) throw new IOException("Supper đang cập nhật. Hãy mở lại launcher.");
                    var ready = core.Resolve(file);
                    if (file == UpdateCore.Game) {
                        if (Program.GameRunning(ready)) throw new IOException("Cửa sổ game đang mở.");
                        core.SetGameCodePage();
                    }
                    Program.Start(ready, arguments, true);
                }
            }
            catch (Exception error) when (error is IOException || error is Win32Exception ||
                                         error is UnauthorizedAccessException) {
                status.Text = Program.Describe(error);
            }
        }
    }
}

namespace Supper {
    internal static class Trust {
        internal const string Channel = "https://launcher-site.example/supper-update/";
        /// <summary>
        /// WebButton resolves its page links against this base.
        /// </summary>
        internal const string Website = "https://launcher-site.example/";
        internal const string Modulus = "ke1+9NjRfK1Uxl6nmvTZdzj4Kk+sM8T26L2meMkq/RGton7nXmhE3z9V/8yV2LatbJDihHQChNLJj7ckTgwWnFFyUrRZeuGl0paGsyDeKP1hVcEGoondzlGSHnQQdsrKnBMZCiRMdxpH3Jwi69YRf1jFDvrnkCf78PTOZOYwu5zHpV5snRTbz1XA8Q51RRwphp1icHJvzPw41QGsss6Utn9Y8hP0COWV5H0iDg0mIvmL3kOqOuQMwHrRh57Qu3HGnBuFDgc1MPNQBYtM/r7ppDQFaJltASEfO0vy25m+kbxefNLGTGl+C3DjXUyv5SVpS6OanyrTLUGQ7nzsu2/DzU2dPi/pGKcP8MevCShRFB4YupZm4zmX4DaBqOKD/fg0Zd5vRrh5uMmesp2jPGcItRO4raqIqy46VOuZplKo7l36QPqSAI85d1qnrNptx7bZqMp5rG4HqceRtvPRWlpnZ42VkDTt2zsgfMLva5ejGa1XAtq4EkPnMp+3ZamxCPjT";
        internal const string Exponent = "AQAB";
    }
}
