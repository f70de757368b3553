/*
 * Runs RefreshBench.Run in this process with Console output captured, then checks the exit code,
 * the printed timing table and how bad arguments are reported. The help case instead starts the
 * built executable under mono as a child process. Each in-process run that needs a chosen instance
 * first attaches Line1.xml through Bridge.Attach.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TiaBridge.Bench;
using Xunit;

namespace TiaBridge.Tests
{
    /// <summary>The --bench timing mode (issue 5).</summary>
    public class BenchTests
    {
        /// <summary>
        /// Swaps Console.Out and Console.Error for StringWriters so the bench's printing can be
        /// asserted on. The finally puts the previous writers back even when Run throws, which
        /// matters because the rejection test lets exceptions escape, and Console is shared by
        /// every later test in the process.
        /// </summary>
        static (int Code, string Out, string Error) Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            // The tuple evaluates RefreshBench.Run first, so both ToString calls see everything
            // written during the run.
            try { return (RefreshBench.Run(args), output.ToString(), error.ToString()); }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        [Fact]
        public void Bench_TimesAllTasksOnTheChosenInstance()
        {
            Bridge.Attach();
            var (code, output, _) = Run("--bench", "--warmup", "0", "--io-depth", "4", "--project", "LINE1");
            Assert.Equal(0, code);
            Assert.Contains("Line1.xml", output);
            // Parses the timing table. It skips to the header line starting with "Test ", skips
            // that line and the one after it, and drops blank lines. It then maps each row's first
            // word to its second non-empty column, so a row "devices   10 ..." gives devices ->
            // "10".
            var table = output.Split('\n').SkipWhile(l => !l.StartsWith("Test ")).Skip(2).Where(l => l.Trim().Length > 0)
                .ToDictionary(l => l.Split(' ')[0], l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            // Thirteen task rows are expected. The project task shows "-" in the counted column
            // instead of a number.
            Assert.Equal(13, table.Count);
            Assert.Equal("10", table["devices"]);
            Assert.Equal("12", table["ioaddr"]);
            Assert.Equal("-", table["project"]);
        }

        [Fact]
        public void Bench_RejectsBadOptionsAndUnknownInstances()
        {
            // Option errors escape RefreshBench.Run as ArgumentException rather than an exit code.
            // "--warmup" following "--iterations" counts as a missing integer value.
            Assert.Equal("--io-depth must be between 1 and 4", Assert.Throws<ArgumentException>(() => Run("--bench", "--io-depth", "5")).Message);
            Assert.Equal("--iterations requires an integer value", Assert.Throws<ArgumentException>(() => Run("--bench", "--iterations", "--warmup")).Message);

            Bridge.Attach();
            // An unknown process id ends with exit code 2, and stderr lists the running instances,
            // checked here against the first id that listInstances reports.
            var (code, _, error) = Run("--bench", "--process-id", "7");
            Assert.Equal(2, code);
            Assert.Contains("No TIA Portal instance with id 7. Running: ", error);
            Assert.Contains(Bridge.Call("listInstances")[0]["Id"].ToString(), error);
        }

        [Fact]
        public void Bench_HelpPrintsTheOptionsAndExitsZero()
        {
            // Starts the built executable with --bench --help. Stdout is read to the end before
            // WaitForExit, and the 60-second limit keeps a hung child from stalling the suite.
            var start = new ProcessStartInfo("mono", "\"" + Bridge.Exe + "\" --bench --help")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("--io-depth <n>", output);
            }
        }
    }
}
