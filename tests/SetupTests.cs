/*
 * Runs the built Setup.exe end to end under Mono. For each test, xUnit builds a new instance, and
 * that instance copies Setup.exe, its config and libmsi.so into a fresh temp folder. The folder
 * also holds a state directory whose products and patches folders record installed versions and
 * applied patches. Every child process gets MSI_STUB_DIR pointing at that state directory and the
 * display of the Xvfb started by the constructor. Tests write a version file and a patch file,
 * then run Setup and check its exit code and whether it wrote a patch record.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs Setup.exe under Mono on a display of its own (Xvfb), with the Windows Installer stand-in's
    /// state in a temp folder, and dismisses its message box with xdotool as a user would.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string ProductX64 = "{C5DBA106-3BBD-48D6-AC15-063EE9D7C869}";
        private const string PatchX64 = "{A374AB00-336E-438F-9664-3B7281019DEE}";
        /// <summary>
        /// Only this exact version counts as installed. OtherVersionInstalled uses a version one
        /// below it in the last part.
        /// </summary>
        private const string TargetVersion = "2.0.6142.0100";

        /// <summary>
        /// Each test instance gets a unique folder, so tests share no state, and Dispose deletes
        /// the folder recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        private readonly Process xvfb;
        private readonly string display;

        private string State => Path.Combine(dir, "state");
        private string PatchFile => Path.Combine(dir, "patch-r9.2-x64.msp");
        /// <summary>
        /// When Setup applies the patch, it writes the target product code into a file named after
        /// the patch code.
        /// </summary>
        private string PatchRecord => Path.Combine(State, "patches", PatchX64);

        public SetupTests()
        {
            // tests/bin/<Configuration>/net48 -> 002_Setup/bin/<Configuration>/net48 (CodeBase: the runner may shadow-copy)
            string testDir = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);
            // The configuration name is the folder above net48, for example Debug in
            // tests/bin/Debug/net48, and it selects Setup's matching output folder.
            string config = Directory.GetParent(testDir).Name;
            string setupDir = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "002_Setup", "bin", config, "net48"));
            // Fails with a clear message if Setup has not been built, rather than failing later in
            // File.Copy.
            if (!File.Exists(Path.Combine(setupDir, "Setup.exe")))
                throw new FileNotFoundException("Setup.exe is not built", Path.Combine(setupDir, "Setup.exe"));
            // Only the products folder is created. The patches folder stays absent, which
            // ProductNotInstalled relies on to show that nothing was applied.
            Directory.CreateDirectory(Path.Combine(State, "products"));
            foreach (var file in new[] { "Setup.exe", "Setup.exe.config", "libmsi.so" })
                File.Copy(Path.Combine(setupDir, file), Path.Combine(dir, file));

            // -displayfd 1 makes Xvfb pick a free display and write its number to standard output.
            // readOutput is false so that line can be read synchronously on the next line.
            xvfb = Start("Xvfb", "-displayfd 1 -nolisten tcp", null, readOutput: false);
            display = ":" + xvfb.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Xvfb is stopped and waited for before its temp folder is deleted.
            xvfb.Kill();
            xvfb.WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ProductNotInstalled_ShowsInfoAndExitsZero()
        {
            Assert.Equal(0, RunSetup());
            Assert.False(Directory.Exists(Path.Combine(State, "patches")));
        }

        [Fact]
        public void TargetVersionUnpatched_AppliesPatch()
        {
            Install(TargetVersion);
            File.WriteAllText(PatchFile, "PatchCode=" + PatchX64 + "\nTargetProductCode=" + ProductX64 + "\n");
            Assert.Equal(0, RunSetup());
            // Trim ignores the line ending after the recorded product code.
            Assert.Equal(ProductX64, File.ReadAllText(PatchRecord).Trim());
        }

        [Fact]
        public void PatchAskingForAReboot_CountsAsApplied()
        {
            Install(TargetVersion);
            File.WriteAllText(PatchFile, "PatchCode=" + PatchX64 + "\nTargetProductCode=" + ProductX64 + "\nScheduleReboot=1\n");
            Assert.Equal(0, RunSetup());
            Assert.Equal(ProductX64, File.ReadAllText(PatchRecord).Trim());
        }

        [Fact]
        public void PatchAlreadyApplied_ExitsZeroWithoutApplying()
        {
            Install(TargetVersion);
            // A record that already exists makes the patch count as applied.
            Directory.CreateDirectory(Path.GetDirectoryName(PatchRecord));
            File.WriteAllText(PatchRecord, ProductX64 + "\n");
            // No patch file: had Setup tried to apply it, it would fail with 1635.
            Assert.Equal(0, RunSetup());
        }

        [Fact]
        public void OtherVersionInstalled_TreatedAsNotInstalled()
        {
            Install("2.0.6142.0099");
            File.WriteAllText(PatchFile, "PatchCode=" + PatchX64 + "\nTargetProductCode=" + ProductX64 + "\n");
            Assert.Equal(0, RunSetup());
            Assert.False(File.Exists(PatchRecord));
        }

        [Fact]
        public void PatchFileMissing_ExitsWithInstallerError()
        {
            Install(TargetVersion);
            // ERROR_PATCH_PACKAGE_OPEN_FAILED = 1635; a Linux exit status keeps only its low 8 bits.
            Assert.Equal(1635 & 0xFF, RunSetup());
            Assert.False(File.Exists(PatchRecord));
        }

        /// <summary>
        /// Marks the product as installed by writing its version, ending in a newline, to a file
        /// named after the product code.
        /// </summary>
        private void Install(string version) =>
            File.WriteAllText(Path.Combine(State, "products", ProductX64), version + "\n");

        /// <summary>Runs Setup.exe, presses Return on its message box until it exits, and returns its exit code.</summary>
        private int RunSetup()
        {
            // The path is quoted so that spaces in the temp path survive.
            using (var setup = Start("mono", "\"" + Path.Combine(dir, "Setup.exe") + "\"", display))
            {
                // Waits for up to 60 one-second rounds. In each round that Setup is still running,
                // xdotool finds the visible window by its title, focuses it and presses Return,
                // and it is killed if it takes more than 10 s.
                for (int i = 0; i < 60 && !setup.WaitForExit(1000); i++)
                    using (var xdotool = Start("xdotool", "search --onlyvisible --name ValdeTra windowfocus --sync key Return", display))
                        if (!xdotool.WaitForExit(10000))
                            xdotool.Kill();
                // Setup is still running after all 60 rounds.
                if (!setup.HasExited)
                {
                    setup.Kill();
                    throw new TimeoutException("Setup.exe did not exit after its message box was dismissed.");
                }
                // WaitForExit without a timeout also waits for the asynchronous output readers to
                // finish before ExitCode is read.
                setup.WaitForExit();
                return setup.ExitCode;
            }
        }

        private Process Start(string file, string args, string displayName, bool readOutput = true)
        {
            // All three streams are redirected. Output and error are drained asynchronously so
            // that a full pipe cannot block the child.
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            if (displayName != null)
                psi.EnvironmentVariables["DISPLAY"] = displayName;
            // Every child process gets this variable, including Xvfb and xdotool.
            psi.EnvironmentVariables["MSI_STUB_DIR"] = State;
            var process = Process.Start(psi);
            // When readOutput is false, the caller reads standard output itself.
            if (readOutput)
                process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
    }
}
