/*
 * Runs full update cycles against a Python update server started from stubs/update-server.py,
 * which serves one folder as one release. Each test builds a release folder with Release and Base,
 * then starts a Server, which sets SUPPER_CHANNEL and SUPPER_MODULUS for the whole test process.
 * It then runs the core in process through Run against a fresh root from Root. A later Server
 * overwrites those variables, and a disposed one leaves them pointing at a dead address, so
 * results depend on the order of steps within a test. Outcomes are read from UpdateResult fields
 * and from files the launcher leaves under _Update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The update address and key are process-wide settings, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Supper.Tests {
    /// <summary>The stand-in update server from stubs/, serving one folder as one release.</summary>
    sealed class Server : IDisposable {
        /// <summary>
        /// Every Server hands the script this same key file path with --key.
        /// </summary>
        static readonly string Key = Path.Combine(Path.GetTempPath(), "supper-tests-key.pem");
        readonly Process process;
        internal readonly string Channel, Modulus;

        internal Server(string folder, long release) {
            // Climbs four folders from the test output folder to reach stubs/, so changing the
            // build output depth breaks this path.
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/update-server.py");
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{folder}\" {release} --key \"{Key}\"") {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // The script's first two stdout lines are read in order, channel then modulus. Each
            // ReadLine blocks until that line is printed. The split limit of 2 keeps any '='
            // inside the value intact.
            Channel = process.StandardOutput.ReadLine().Split(new[] { '=' }, 2)[1];
            Modulus = process.StandardOutput.ReadLine().Split(new[] { '=' }, 2)[1];
            Environment.SetEnvironmentVariable("SUPPER_CHANNEL", Channel);
            Environment.SetEnvironmentVariable("SUPPER_MODULUS", Modulus);
        }

        /// <summary>
        /// The environment variables stay set after disposal.
        /// AnInstalledReleaseIsOfferedOfflineWhenTheServerIsDown relies on this, because its second
        /// Run reaches an address with no server.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
    }

    public class UpdateTests {
        /// <summary>
        /// Arguments alternate between path and text, so ("Data/a.txt", "one") writes one file. An
        /// odd count throws IndexOutOfRangeException at i + 1.
        /// </summary>
        static string Release(params string[] pathsAndTexts) {
            var folder = Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid().ToString("N"));
            for (int i = 0; i < pathsAndTexts.Length; i += 2) {
                var file = Path.Combine(folder, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndTexts[i + 1]);
            }
            return folder;
        }

        /// <summary>
        /// The Supper.exe text "launcher" matches what Root writes, so the launcher is unchanged
        /// and no helper is needed. The other two files are present in every release built here.
        /// </summary>
        static string[] Base(params string[] more) =>
            new[] { "Supper.exe", "launcher", "Bin64/Game.exe", "game", "Patch/LoginServer.txt", "login" }.Concat(more).ToArray();

        /// <summary>
        /// The false first argument is what TheHelperRefusesWhenNothingIsPending sets to true.
        /// </summary>
        static UpdateResult Run(string root) =>
            Program.CreateCore(root, (message, percent) => { }).Run(false, CancellationToken.None);

        static string Root() {
            var root = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The launcher is already in place; a release that changes it goes through the helper.
            File.WriteAllText(Path.Combine(root, "Supper.exe"), "launcher");
            return root;
        }

        [Fact]
        public void ALaterReleaseMovesOnlyTheChangeAndDropsTheStaleFile() {
            var root = Root();
            using (new Server(Release(Base("Data/a.txt", "one", "Data/b.txt", "two")), 1)) {
                var first = Run(root);
                // Four files are replaced: Game.exe, LoginServer.txt, a.txt and b.txt. Supper.exe
                // already matches, so it is not counted.
                Assert.Equal(4, first.ReplacedFiles);
                Assert.Equal("two", File.ReadAllText(Path.Combine(root, "Data/b.txt")));
            }
            using (new Server(Release(Base("Data/a.txt", "three")), 2)) {
                var second = Run(root);
                Assert.Equal(2, second.Release);
                Assert.Equal(1, second.ReplacedFiles);
                // Only a.txt changed, and its new text "three" is 5 bytes. b.txt is absent from
                // release 2 and is removed.
                Assert.Equal(5, second.TransferredBytes);
            }
            Assert.Equal("three", File.ReadAllText(Path.Combine(root, "Data/a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "Data/b.txt")));
            Assert.False(File.Exists(Path.Combine(root, "_Update/applying.json")));
        }

        [Fact]
        public void ADownloadResumesFromAnEarlierPart() {
            var root = Root();
            var big = new string('x', 1000);
            string sha;
            using (var hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(big))).Replace("-", "").ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(root, "_Update/Download"));
            File.WriteAllText(Path.Combine(root, "_Update/Download", sha + ".part"), big.Substring(0, 400));
            using (new Server(Release(Base("Data/big.txt", big)), 1)) {
                var result = Run(root);
                // Game and login are fetched whole, 4 + 5 bytes. big.txt needs only its last 600
                // bytes after the 400 already in the part file, giving 609.
                Assert.Equal("game".Length + "login".Length + 600, result.TransferredBytes);
            }
            Assert.Equal(big, File.ReadAllText(Path.Combine(root, "Data/big.txt")));
        }

        [Fact]
        public void ATamperedListAndAnOlderReleaseAreRefused() {
            var root = Root();
            // Installs release 5 first, so the server offering release 4 is an older release and
            // is expected to be refused.
            using (new Server(Release(Base()), 5)) Run(root);
            using (new Server(Release(Base()), 4))
                Assert.Throws<InvalidDataException>(() => Run(root));
            // A pending list whose manifest was changed after signing.
            var json = new JavaScriptSerializer();
            var envelope = json.Deserialize<SignedEnvelope>(File.ReadAllText(Path.Combine(root, "_Update/last-release.json")));
            // The manifest is edited to claim release 6 while the signature is left as it was, and
            // the result is written as the pending applying.json.
            var manifest = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.manifest)).Replace("\"release\": 5", "\"release\": 6");
            envelope.manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest));
            File.WriteAllText(Path.Combine(root, "_Update/applying.json"), json.Serialize(envelope));
            using (new Server(Release(Base()), 6))
                Assert.Throws<InvalidDataException>(() => Run(root));
        }

        [Fact]
        public void AnInstalledReleaseIsOfferedOfflineWhenTheServerIsDown() {
            var root = Root();
            using (new Server(Release(Base()), 3)) Run(root);
            // The server is gone but the variables still name its address, so the run falls back
            // to the installed release 3.
            var result = Run(root);
            Assert.True(result.Offline);
            Assert.Equal(3, result.Release);
        }

        [Fact]
        public void UpdateOnlyWritesTheCheckResult() {
            var folder = ProgramTests.GameFolder();
            var release = Release("Bin64/Game.exe", "game", "Patch/LoginServer.txt", "login");
            // The release's Supper.exe is a byte copy of the one in the game folder, so only
            // Game.exe and LoginServer.txt differ. That gives changedFiles 2 and helper false.
            File.Copy(Path.Combine(folder, "Supper.exe"), Path.Combine(release, "Supper.exe"));
            using (var server = new Server(release, 7))
                Assert.Equal(0, ProgramTests.RunSupper(folder, "--update-only", server.Channel, server.Modulus));
            var result = File.ReadAllText(Path.Combine(folder, "_Update/check-result.json"));
            // The checks match compact JSON with no space after the colon.
            Assert.Contains("\"release\":7", result);
            Assert.Contains("\"changedFiles\":2", result);
            Assert.Contains("\"helper\":false", result);
        }

        [Fact]
        public void AnInstalledProgramIsRefusedWhileAnUpdateIsPending() {
            var root = Root();
            var core = Program.CreateCore(root, (message, percent) => { });
            Directory.CreateDirectory(Path.Combine(root, "_Update"));
            // Any applying.json under _Update, even "{}", is expected to make HasPendingUpdate
            // true while the lock is held.
            File.WriteAllText(Path.Combine(root, "_Update/applying.json"), "{}");
            using (core.AcquireLock()) Assert.True(core.HasPendingUpdate);
        }

        [Fact]
        public void AChangedLauncherIsAppliedByTheHelperAfterUpdateOnly() {
            var folder = ProgramTests.GameFolder();
            var release = Release("Bin64/Game.exe", "game", "Patch/LoginServer.txt", "login");
            var launcher = File.ReadAllBytes(Path.Combine(folder, "Supper.exe"));
            // The release's launcher is one zero byte longer, so Supper.exe counts as changed.
            File.WriteAllBytes(Path.Combine(release, "Supper.exe"), launcher.Concat(new byte[] { 0 }).ToArray());
            var result = Path.Combine(folder, "_Update/apply-result.json");
            using (var server = new Server(release, 8)) {
                Assert.Equal(0, ProgramTests.RunSupper(folder, "--update-only", server.Channel, server.Modulus));
                // Polls every 100 ms for up to 600 tries (60 seconds) while the server is still
                // running, waiting for apply-result.json to appear.
                for (var waited = 0; !File.Exists(result) && waited < 600; waited++) Thread.Sleep(100);
            }
            Assert.Contains("\"release\":8", File.ReadAllText(result));
            Assert.Equal(launcher.Length + 1, new FileInfo(Path.Combine(folder, "Supper.exe")).Length);
        }

        [Fact]
        public void TheHelperRefusesWhenNothingIsPending() {
            // A fresh root has no applying.json, and Run(true) is expected to throw IOException.
            Assert.Throws<IOException>(() => Program.CreateCore(Root(), (message, percent) => { }).Run(true, CancellationToken.None));
        }
    }
}
