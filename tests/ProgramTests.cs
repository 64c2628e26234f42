/*
 * Tests the launcher two ways: in process through Program.CreateCore, and as a separate mono
 * process started in a throwaway folder that holds a copy of the built assembly named Supper.exe.
 * UpdateTests reuses GameFolder and RunSupper for its command-line cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Supper.Tests {
    public class ProgramTests {
        /// <summary>A fresh folder holding a copy of the built Supper.exe, as a game folder would.</summary>
        internal static string GameFolder() {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a folder of
            // its own.
            var folder = Path.Combine(Path.GetTempPath(), "supper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Copies the assembly that holds Program, so mono runs the real entry point from
            // inside the game folder.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(folder, "Supper.exe"));
            return folder;
        }

        /// <summary>Starts Supper.exe under mono as a user would and returns its exit code.</summary>
        internal static int RunSupper(string folder, string arguments, string channel = null, string modulus = null) {
            // UseShellExecute must be false for EnvironmentVariables to apply. The working folder
            // is where the launcher's relative paths resolve.
            var start = new ProcessStartInfo("mono", "Supper.exe " + arguments) { WorkingDirectory = folder, UseShellExecute = false };
            // EnvironmentVariables starts as a copy of this process's environment, so a null
            // argument leaves any inherited value in place.
            if (channel != null) start.EnvironmentVariables["SUPPER_CHANNEL"] = channel;
            if (modulus != null) start.EnvironmentVariables["SUPPER_MODULUS"] = modulus;
            using (var process = Process.Start(start)) {
                // A hung launcher fails the test after 120000 ms (two minutes) instead of blocking
                // the run.
                Assert.True(process.WaitForExit(120000), "Supper.exe did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The cases cover inserting the key under an existing [Variable] section, appending the
        /// section when it is absent, and replacing an existing value while keeping the file's line
        /// endings.
        /// </summary>
        [Theory]
        [InlineData("[Variable]\r\nA=1", "[Variable]\r\nSystem_CodePage=1258\r\nA=1")]
        [InlineData("A=1", "A=1\r\n[Variable]\r\nSystem_CodePage=1258\r\n")]
        [InlineData("[Variable]\nSystem_CodePage=936\nB=2\n", "[Variable]\nSystem_CodePage=1258\nB=2\n")]
        public void SetGameCodePageWritesTheVietnameseCodePage(string before, string after) {
            var folder = GameFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Bin"));
            File.WriteAllText(Path.Combine(folder, "Bin", "System.cfg"), before);
            Program.CreateCore(folder, (message, percent) => { }).SetGameCodePage();
            Assert.Equal(after, File.ReadAllText(Path.Combine(folder, "Bin", "System.cfg")));
        }

        [Fact]
        public void UnknownArgumentsExitWithTwo() {
            Assert.Equal(2, RunSupper(GameFolder(), "x"));
        }

        [Fact]
        public void UpdateOnlyRecordsTheErrorWhenTheServerIsDown() {
            var folder = GameFolder();
            // Port 0 lets the system pick a free port. Stopping the listener at once leaves an
            // address where nothing listens, so the connection fails.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Equal(1, RunSupper(folder, "--update-only", "http://127.0.0.1:" + port + "/"));
            Assert.True(File.Exists(Path.Combine(folder, "_Update", "last-error.txt")));
        }
    }
}
