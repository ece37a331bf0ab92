/*
 * Runs the built program as a separate process under mono for each command-line option and
 * compares the exit code and the trimmed stdout and stderr. The assembly attribute turns off
 * parallel test runs for every class in this assembly, so other tests that change process-wide
 * environment variables cannot affect the child processes started here.
 */
using System;
using System.Diagnostics;
using System.IO;
using ElteBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteBex.Tests
{
    public class CommandLineTests
    {
        // Runs the built ElteBex.exe under Mono as a user does and returns exit code, stdout and stderr.
        private static Tuple<int, string, string> Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so that temp paths containing spaces stay
            // a single argument.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to its end, so a child that
                // fills one pipe cannot block while the other is being drained.
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output.Trim(), error.Trim());
            }
        }

        [Fact]
        public void VerifyOnlyPrintsThePackage()
        {
            // Verification must print one JSON line with a file count of 1 and the hash the
            // program expects, and nothing on stderr.
            Assert.Equal(Tuple.Create(0, "{\"name\":\"Gartevia\",\"version\":\"0.5.0\",\"files\":1,\"sha256\":\"" + Program.ExpectedSha256 + "\"}", ""), Run("--verify-only"));
        }

        [Fact]
        public void ExtractTestUnpacksIntoTemp()
        {
            // The "N" format adds 32 hex digits to the allowed prefix, giving a fresh folder
            // directly inside TEMP that matches the accepted pattern.
            string target = Path.Combine(Path.GetTempPath(), "gartevia-installer-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(Tuple.Create(0, "{\"ok\":true,\"version\":\"0.5.0\"}", ""), Run("--extract-test", target));
                Assert.Contains("\"version\": \"0.5.0\"", File.ReadAllText(Path.Combine(target, "manifest.json")));
            }
            finally { if (Directory.Exists(target)) Directory.Delete(target, true); }
        }

        /// <summary>
        /// The refused targets are a folder without the prefix, one with too short a suffix, and
        /// one nested a level below an allowed name.
        /// </summary>
        [Theory]
        [InlineData("other")]
        [InlineData("gartevia-installer-test-ab")]
        [InlineData("gartevia-installer-test-abc/inner")]
        public void ExtractTestRefusesOtherTargets(string name)
        {
            string target = Path.Combine(Path.GetTempPath(), name);
            Assert.Equal(Tuple.Create(2, "", "Test extraction is restricted to a separate gartevia-installer-test-* folder directly inside the system TEMP directory."), Run("--extract-test", target));
            // A refusal must exit with code 2 before anything is created on disk.
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void SelfTestPasses()
        {
            // The self-test reports how many internal checks it ran, and 12 are expected.
            Assert.Equal(Tuple.Create(0, "{\"ok\":true,\"tests\":12}", ""), Run("--self-test"));
        }

        [Fact]
        public void UnknownOptionFails()
        {
            // Unknown options exit with code 2 and an error on stderr only.
            Assert.Equal(Tuple.Create(2, "", "Unknown command-line option."), Run("--install"));
        }
    }
}
