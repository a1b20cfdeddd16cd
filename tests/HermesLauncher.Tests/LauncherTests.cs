/*
 * Integration tests for the built HermesLauncher.exe, which is run under mono with a case-specific
 * Start-Hermes.ps1, checking the exit code and the files the script leaves behind. Folder prepares
 * a throwaway folder, and Launch runs the launcher there and returns its exit code. One test
 * instead calls Main inside the test process while it holds the launcher's session mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace HermesOffline.Tests
{
    // Each test runs the built launcher as a user does: from a fresh folder beside a
    // Start-Hermes.ps1 written for the case, pressing Return to dismiss an error box.
    public class LauncherTests
    {
        /// <summary>
        /// The test output directory, where HermesLauncher.exe must already sit. The mutex test
        /// also puts its script here because it runs Main inside this process.
        /// </summary>
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A null script leaves out Start-Hermes.ps1, which is the missing-script case. The GUID
        /// makes each folder unique, and no test deletes these folders.
        /// </summary>
        private static string Folder(string script)
        {
            string dir = Path.Combine(Path.GetTempPath(), "hermes-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Built, "HermesLauncher.exe"), Path.Combine(dir, "HermesLauncher.exe"));
            if (script != null)
                File.WriteAllText(Path.Combine(dir, "Start-Hermes.ps1"), script);
            return dir;
        }

        /// <summary>
        /// A null path keeps the inherited PATH. Otherwise the child's PATH is replaced outright.
        /// </summary>
        private static int Launch(string dir, string path, params string[] args)
        {
            // Each argument is quoted, with backslashes doubled and quotes escaped, so say "hi" is
            // passed as "say \"hi\"" and C:\dir\ as "C:\\dir\\". The first test checks that both
            // arrive unchanged.
            ProcessStartInfo info = new ProcessStartInfo("mono", "HermesLauncher.exe " + string.Join(" ",
                args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            if (path != null)
                info.EnvironmentVariables["PATH"] = path;
            using (Process launcher = Process.Start(info))
            {
                // Each wait lasts 500 ms. At i == 180, after 181 failed waits (about 90 seconds),
                // the launcher is killed. Every other failed wait sends one Return press through
                // xdotool to dismiss a blocking error box.
                for (int i = 0; !launcher.WaitForExit(500); i++)
                {
                    if (i == 180)
                    {
                        launcher.Kill();
                        throw new TimeoutException("The launcher did not exit.");
                    }
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
                return launcher.ExitCode;
            }
        }

        [Fact]
        public void StartPassesArgumentsIntactAndReturnsTheScriptsCode()
        {
            // The script writes its arguments one per line. It then writes two status objects, 900
            // ms apart, to the path the launcher passes in HERMES_LAUNCHER_STATUS.
            string dir = Folder(
                "$args | Set-Content -LiteralPath (Join-Path $PSScriptRoot 'args.txt')\n" +
                "@{ stage = 'one'; message = 'Шаг 1' } | ConvertTo-Json | Set-Content -LiteralPath $env:HERMES_LAUNCHER_STATUS\n" +
                "Start-Sleep -Milliseconds 900\n" +
                "@{ stage = 'two'; message = 'Шаг 2' } | ConvertTo-Json | Set-Content -LiteralPath $env:HERMES_LAUNCHER_STATUS\n");

            Assert.Equal(0, Launch(dir, null, "two words", @"C:\dir\", "say \"hi\""));
            Assert.Equal(new[] { "two words", @"C:\dir\", "say \"hi\"" }, File.ReadAllLines(Path.Combine(dir, "args.txt")));
        }

        [Fact]
        public void MissingStartScriptExitsWithTwo()
        {
            Assert.Equal(2, Launch(Folder(null), null));
        }

        [Fact]
        public void SecondLauncherInTheSessionStaysQuiet()
        {
            string script = Path.Combine(Built, "Start-Hermes.ps1");
            string mark = Path.Combine(Built, "mark.txt");
            File.WriteAllText(script, "Set-Content -LiteralPath (Join-Path $PSScriptRoot 'mark.txt') 'ran'");
            try
            {
                // Holding a mutex of the same name makes this Main call the second launcher. It
                // must return 0 without running the script, so mark.txt must not appear.
                using (new Mutex(true, @"Local\HermesDesktopOfflineLauncher"))
                {
                    MethodInfo main = Type.GetType("HermesOffline.LauncherProgram, HermesLauncher", true)
                        .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                    Assert.Equal(0, main.Invoke(null, new object[] { new string[0] }));
                }
                Assert.False(File.Exists(mark));
            }
            finally
            {
                File.Delete(script);
                File.Delete(mark);
            }
        }

        [Fact]
        public void FailedFileRunWithoutStatusIsRetriedFromTheScriptText()
        {
            // The script exits with 5 whenever $PSCommandPath is set, so only a run from the
            // script text reaches the record line. That line stores CoreRoot, whether -Verbose was
            // bound, and $Second.
            string dir = Folder(
                "[CmdletBinding()] param($CoreRoot, $Second)\n" +
                "if ($PSCommandPath) { exit 5 }\n" +
                "\"$CoreRoot|$($PSBoundParameters.ContainsKey('Verbose'))|$Second\" | Set-Content -LiteralPath record.txt\n");

            Assert.Equal(0, Launch(dir, null, "-Verbose", "-x1"));
            string[] record = File.ReadAllText(Path.Combine(dir, "record.txt")).Trim().Split('|');
            // CoreRoot must be the launcher's folder; a trailing separator is ignored.
            Assert.Equal(dir, record[0].TrimEnd(Path.DirectorySeparatorChar));
            Assert.Equal(new[] { "True", "-x1" }, record.Skip(1));
        }

        [Fact]
        public void FailureIsReportedWithTheScriptsCodeAfterAtMostOneRetry()
        {
            string reported = Folder(
                "@{ stage = 'error'; message = 'Сбой'; log = 'x.log' } | ConvertTo-Json | Set-Content -LiteralPath $env:HERMES_LAUNCHER_STATUS\n" +
                "exit 3\n");
            // The script reports an error status and then exits with 3. That 3 must be the
            // launcher's exit code.
            Assert.Equal(3, Launch(reported, null));

            // Each run appends one line and exits with 10 plus the run count. One run gives 11 and
            // two give 12, so 12 with two lines means exactly one retry.
            string silent = Folder("Add-Content -LiteralPath runs.txt 'run'\nexit (10 + @(Get-Content -LiteralPath runs.txt).Count)\n");
            Assert.Equal(12, Launch(silent, null));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(silent, "runs.txt")).Length);
        }

        [Fact]
        public void MissingPowerShellExitsWithOne()
        {
            // Narrowing PATH to /usr/bin:/bin is the missing-PowerShell case, which must give exit
            // code 1.
            Assert.Equal(1, Launch(Folder("exit 0"), "/usr/bin:/bin"));
        }
    }
}
