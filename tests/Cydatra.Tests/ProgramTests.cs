using System;
using System.Diagnostics;
using System.IO;
using Cydatra.App;
using Xunit;

namespace Cydatra.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HasArgumentIgnoresCaseAndSpaces()
        {
            // Arguments are trimmed and compared ignoring case, but a value after '=' makes a
            // different argument; a null list gives false.
            Assert.True(Program.HasArgument(new[] { "x", "  --AutoStart " }, "--autostart"));
            Assert.False(Program.HasArgument(new[] { "--autostart=1" }, "--autostart"));
            Assert.False(Program.HasArgument(null, "--autostart"));
        }

        [Fact]
        public void ReadPreviewModeTakesGalleryOrKind()
        {
            // A bare flag gives an empty string, a value after '=' comes back lower-cased, and no
            // flag gives null.
            Assert.Equal(string.Empty, Program.ReadPreviewMode(new[] { "--ui-preview" }));
            Assert.Equal("chat:trial", Program.ReadPreviewMode(new[] { "--UI-PREVIEW=Chat:Trial" }));
            Assert.Null(Program.ReadPreviewMode(new[] { "--autostart" }));
        }

        [Fact]
        public void ReadPreviewAreaChecksSizeAndDpi()
        {
            int dpi;
            // Format is WxH@dpi; 600x800 and a dpi of 100 are both refused, and a refused area
            // leaves dpi at 96.
            var area = Program.ReadPreviewArea(new[] { "--ui-preview-area=1280x800@144" }, out dpi);
            Assert.Equal(new System.Drawing.Size(1280, 800), area.Value);
            Assert.Equal(144, dpi);
            Assert.Null(Program.ReadPreviewArea(new[] { "--ui-preview-area=600x800" }, out dpi));
            Assert.Null(Program.ReadPreviewArea(new[] { "--ui-preview-area=1280x800@100" }, out dpi));
            Assert.Equal(96, dpi);
        }

        [Fact]
        public void RestoreNetworkWritesEachPhaseAndEndsWithoutWindow()
        {
            // Only the log is checked here, so the exit code is discarded.
            string written = RunStartMode("--restore-network", out _);
            Assert.Contains("rollback_phase phase=instance_lock status=acquired", written);
            Assert.Contains("rollback_phase phase=routes_dns", written);
            Assert.Contains("rollback_phase phase=system_proxy", written);
            Assert.Contains("rollback_phase phase=complete", written);
        }

        [Fact]
        public void PrepareAdapterExitsWithItsOutcome()
        {
            // No tunnel files beside the program here: the outcome is no_files, and Mono's abort of
            // the watchdog thread at exit must not turn it into a failure.
            RunStartMode("--prepare-adapter", out int exitCode);
            // The expected code comes from AdapterWarmup.ExitCodeFor, so the test follows that
            // mapping.
            Assert.Equal(Cydatra.Core.AdapterWarmup.ExitCodeFor(Cydatra.Core.AdapterWarmupOutcome.NoFiles), exitCode);
        }

        [Fact]
        public void CrashReportKeepsHeadlineAndStackApart()
        {
            Exception error;
            try { throw new InvalidOperationException("boom"); }
            catch (InvalidOperationException ex) { error = ex; }
            // Blank lines are dropped, so lines[1] is the first stack frame.
            string[] lines = CrashReportFormatter.Format(error).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("System.InvalidOperationException: boom", lines[0]);
            // The first frame must be this method, right after the headline line.
            Assert.Contains("at Cydatra.Tests.ProgramTests." + nameof(CrashReportKeepsHeadlineAndStackApart), lines[1]);
        }

        // Runs Cydatra.exe in a start mode with a data folder of its own; returns its log.
        private static string RunStartMode(string argument, out int exitCode)
        {
            // Runs the built Cydatra.exe from the test output folder under mono, as a separate
            // process.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "Cydatra.exe");
            string home = Path.Combine(Path.GetTempPath(), "cydatra-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono puts the local application data (where AppPaths keeps the log) under XDG_DATA_HOME.
            start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            using (var process = Process.Start(start))
            {
                // A 30 s bound: a hang fails the assert instead of blocking the run.
                Assert.True(process.WaitForExit(30000));
                exitCode = process.ExitCode;
            }
            // The log sits under XDG_DATA_HOME/Cydatra/logs.
            string written = File.ReadAllText(Path.Combine(home, "Cydatra", "logs", "cydatra.log"));
            Directory.Delete(home, true);
            return written;
        }
    }
}
