/*
 * Times a fixed set of OpennessManager read calls against one attached TIA Portal process and
 * prints a table of average times. Run parses options, lists instances, picks a target and
 * attaches; it then passes each task from BuildTasks to TimeTask. TimeTask calls RunOnce for the
 * warm-up and timed passes. RunOnce starts every sub-call of a task at once on the thread pool and
 * times them as a group. PrintTable sorts the collected reports, slowest first, and writes them to
 * stdout, while notices about instance selection go to stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TiaBridge.Openness;

namespace TiaBridge.Bench
{
    /// <summary>
    /// Timing harness for the refresh path. Runs inside the bridge process and calls
    /// OpennessManager directly.
    ///
    /// Invoke from a command prompt (CMD), with a TIA Portal instance running:
    ///     TiaBridge.exe --bench [--iterations N] [--warmup N] [--io-depth N] [--process-id N]
    ///                   [--project <text>]
    ///
    /// Results are printed as a table to the console (stdout); nothing is written to disk.
    /// </summary>
    public static class RefreshBench
    {
        /// <summary>
        /// Exit codes: 0 when every timed pass succeeded, 1 when any timed pass failed, 2 when no
        /// instance exists or none matches the selector, and 3 when listing or attaching throws.
        /// </summary>
        public static int Run(string[] args)
        {
            var opts = Options.Parse(args);
            Logger.Init();
            Console.WriteLine("TiaBridge refresh benchmark");
            Console.WriteLine($"  iterations = {opts.Iterations}, warmup = {opts.Warmup}, io depth = {opts.IoDepth}");

            var manager = OpennessManager.Instance;
            Console.WriteLine("Discovering TIA Portal instances...");
            List<ProcessInfo> instances;
            try
            {
                instances = manager.ListInstances();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to list TIA Portal instances: " + ex.Message);
                return 3;
            }
            if (instances.Count == 0)
            {
                Console.Error.WriteLine("No running TIA Portal instance found. Start TIA Portal with a project open, then re-run.");
                return 2;
            }

            // The selectors take precedence in order: a positive --process-id first, then a
            // non-blank --project, then the first listed instance. A process id of 0 or less
            // counts as unset.
            ProcessInfo target = null;
            if (opts.ProcessId > 0)
            {
                target = instances.FirstOrDefault(p => p.Id == opts.ProcessId);
                if (target == null)
                {
                    Console.Error.WriteLine($"No TIA Portal instance with id {opts.ProcessId}. Running: " +
                        string.Join(", ", instances.Select(p => p.Id)));
                    return 2;
                }
            }
            else if (!string.IsNullOrWhiteSpace(opts.Project))
            {
                // Case-insensitive substring match. A null ProjectPath becomes "", so it never
                // matches non-blank text; "line2" would match a path containing "Line2".
                var matches = instances.Where(p => (p.ProjectPath ?? "").IndexOf(opts.Project, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (matches.Count == 0)
                {
                    Console.Error.WriteLine($"No TIA Portal project path contains \"{opts.Project}\". Running: " +
                        string.Join("; ", instances.Select(p => p.ProjectPath)));
                    return 2;
                }
                // Ties go to the earliest instance in ListInstances order.
                target = matches[0];
                if (matches.Count > 1)
                    Console.Error.WriteLine($"  (matched {matches.Count} instances; using the first: {target.Id})");
            }
            else
            {
                target = instances[0];
                if (instances.Count > 1)
                    Console.Error.WriteLine($"  (no --process-id/--project given; using the first of {instances.Count}: {target.Id})");
            }

            Console.WriteLine($"Attaching to TIA Portal pid={target.Id} version={target.Version} project=\"{target.ProjectPath}\"...");
            try
            {
                // Every later call passes the same target.Id as the process id.
                manager.Attach(target.Id);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Attach failed: " + ex.Message);
                return 3;
            }

            // Tasks run one after another; only the sub-calls inside a single task overlap.
            var tasks = BuildTasks(opts.IoDepth);
            var reports = new List<TaskReport>();
            int idx = 0;
            foreach (var task in tasks)
            {
                idx++;
                Console.WriteLine($"  [{idx}/{tasks.Count}] timing '{task.Key}' ({task.Calls})...");
                var report = TimeTask(target.Id, task, opts.Warmup, opts.Iterations);
                reports.Add(report);
            }

            PrintTable(reports);
            // Failures during warm-up passes do not affect the exit code, because TimeTask ignores
            // their results.
            return reports.Any(r => r.Errors > 0) ? 1 : 0;
        }

        /// <summary>
        /// Builds 13 tasks. The Items column counts only the first sub-call's result, so the order
        /// of S arguments decides what is counted; for example, asi reports the count from
        /// GetAsiNodes. ioDepth is captured by its lambda and shown in that sub-call's name.
        /// </summary>
        private static List<TaskDef> BuildTasks(int ioDepth)
        {
            var om = OpennessManager.Instance;
            var tasks = new List<TaskDef>();
            tasks.Add(Def("project", "Project info", S("GetProject", pid => om.GetProject(pid))));
            tasks.Add(Def("statistics", "Project statistics", S("GetProjectStatistics", pid => om.GetProjectStatistics(pid))));
            tasks.Add(Def("devices", "Device controllers", S("GetDeviceControllers", pid => om.GetDeviceControllers(pid))));
            tasks.Add(Def("drives", "Drives", S("GetDrives", pid => om.GetDrives(pid))));
            tasks.Add(Def("safety", "Safety channels", S("GetSafetyChannels(all)", pid => om.GetSafetyChannels(pid, null))));
            tasks.Add(Def("ioaddr", "IO addresses", S($"GetIoAddresses(depth={ioDepth})", pid => om.GetIoAddresses(pid, null, ioDepth))));
            tasks.Add(Def("software-explorer", "PLC software explorer", S("GetSoftwareExplorer", pid => om.GetSoftwareExplorer(pid))));
            tasks.Add(Def("software-tag-tables", "PLC tag tables", S("GetSoftwareTagTables", pid => om.GetSoftwareTagTables(pid))));
            tasks.Add(Def("software-types", "PLC types (UDTs)", S("GetSoftwareTypes", pid => om.GetSoftwareTypes(pid))));
            tasks.Add(Def("software-watch-tables", "PLC watch/force tables", S("GetSoftwareWatchTables", pid => om.GetSoftwareWatchTables(pid))));
            // Multi-call tasks are timed as a whole, so the reported time is the wall-clock time
            // until the slowest of their sub-calls finishes.
            tasks.Add(Def("asi", "AS-i network",
                S("GetAsiNodes", pid => om.GetAsiNodes(pid)),
                S("GetSegments(Asi)", pid => om.GetSegments(pid, "Asi"))));
            tasks.Add(Def("profibus", "PROFIBUS network",
                S("GetProfibusNodes", pid => om.GetProfibusNodes(pid)),
                S("GetSegments(Profibus)", pid => om.GetSegments(pid, "Profibus")),
                S("GetIoControllers", pid => om.GetIoControllers(pid))));
            tasks.Add(Def("profinet", "PROFINET network",
                S("GetProfinetInterfaces", pid => om.GetProfinetInterfaces(pid)),
                S("GetProfinetTopology", pid => om.GetProfinetTopology(pid))));
            return tasks;
        }

        /// <summary>
        /// Runs the untimed warm-up passes, then the timed passes, and averages the wall-clock
        /// time of the successful ones.
        /// </summary>
        private static TaskReport TimeTask(int pid, TaskDef task, int warmup, int iterations)
        {
            // RunOnce catches its own exceptions, so a failing warm-up pass is silently discarded
            // and never stops the loop.
            var report = new TaskReport { Key = task.Key };

            for (int i = 0; i < warmup; i++)
                RunOnce(pid, task);

            for (int i = 0; i < iterations; i++)
            {
                // A failed pass adds no sample, and only the first error message is kept. For
                // example, passes of 120 ms, a failure and 80 ms give Ok 2, Errors 1 and AvgMs
                // 100.
                var (ms, rows, error) = RunOnce(pid, task);
                if (error != null)
                {
                    report.Errors++;
                    if (report.Error == null) report.Error = error;
                    continue;
                }
                report.Ok++;
                report.Samples.Add(ms);
                // Overwritten by each successful pass, so the table shows the count from the last
                // successful one.
                report.Rows = rows;
            }

            // If every pass fails, AvgMs and Rows stay 0, so the task sorts last and shows 0
            // items.
            if (report.Samples.Count > 0)
            {
                report.AvgMs = report.Samples.Average();
            }
            return report;
        }

        /// <summary>
        /// Runs the sub-calls concurrently. Returns the elapsed time, the row count of the first
        /// sub-call's result, and the first error.
        /// </summary>
        private static (double Ms, int Rows, string Error) RunOnce(int pid, TaskDef task)
        {
            // Started before the tasks are queued, so the time includes thread-pool scheduling as
            // well as the calls themselves.
            var fetchSw = Stopwatch.StartNew();
            var tasks = new List<System.Threading.Tasks.Task<object>>(task.SubCalls.Length);
            foreach (var sub in task.SubCalls)
            {
                // The foreach variable is fresh on each iteration, so each lambda calls its own
                // sub-call.
                tasks.Add(System.Threading.Tasks.Task.Run(() => sub.Run(pid)));
            }
            try
            {
                // WaitAll waits for all tasks even if some fault, and then throws an
                // AggregateException, so no call is still running when the time is taken.
                System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException ae)
            {
                fetchSw.Stop();
                // Flatten unwraps nested aggregates; the message of one inner exception stands for
                // the whole pass.
                var inner = ae.Flatten().InnerExceptions.FirstOrDefault();
                return (fetchSw.Elapsed.TotalMilliseconds, 0, inner?.Message ?? ae.Message);
            }
            catch (Exception ex)
            {
                fetchSw.Stop();
                return (fetchSw.Elapsed.TotalMilliseconds, 0, ex.Message);
            }
            fetchSw.Stop();

            // All tasks finished without fault at this point, so Result returns at once without
            // throwing.
            int rows = tasks.Count > 0 ? CountOf(tasks[0].Result) : 0;
            return (fetchSw.Elapsed.TotalMilliseconds, rows, null);
        }

        /// <summary>
        /// Maps a result to the Items number: null gives 0, an ICollection gives its Count, and a
        /// string gives its length. Anything else, including a lazy LINQ sequence, gives -1, which
        /// ItemsText shows as "-".
        /// </summary>
        private static int CountOf(object value)
        {
            if (value == null) return 0;
            if (value is System.Collections.ICollection col) return col.Count;
            if (value is string s) return s.Length;
            return -1; // not a collection; row count unknown
        }

        private static void PrintTable(List<TaskReport> reports)
        {
            // Slowest first.
            var ordered = reports.OrderByDescending(r => r.AvgMs).ToList();
            // Each column is as wide as its header or its widest cell. Max would throw on an empty
            // list, but BuildTasks always supplies 13 reports.
            int nameW = Math.Max("Test".Length, ordered.Max(r => r.Key.Length));
            int ioW = Math.Max("Items".Length, ordered.Max(r => ItemsText(r).Length));
            // totW only sizes the dash rule; the last column is left unpadded.
            int totW = Math.Max("Time (s)".Length, ordered.Max(r => TotalText(r).Length));

            Console.WriteLine();
            Console.WriteLine("Test".PadRight(nameW) + "  " + "Items".PadRight(ioW) + "  Time (s)");
            Console.WriteLine(new string('-', nameW) + "  " + new string('-', ioW) + "  " + new string('-', totW));
            foreach (var r in ordered)
                Console.WriteLine(r.Key.PadRight(nameW) + "  " + ItemsText(r).PadRight(ioW) + "  " + TotalText(r));
        }

        private static string ItemsText(TaskReport r) => r.Rows < 0 ? "-" : r.Rows.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Converts milliseconds to seconds with two decimals; 1234.5 ms prints as "1.23".
        /// </summary>
        private static string TotalText(TaskReport r) => (r.AvgMs / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Calls joins the sub-call names, for example "GetAsiNodes + GetSegments(Asi)", for the
        /// progress line in Run.
        /// </summary>
        private static TaskDef Def(string key, string title, params SubCall[] subs)
        {
            return new TaskDef
            {
                Key = key,
                Title = title,
                Calls = string.Join(" + ", subs.Select(s => s.Name)),
                SubCalls = subs
            };
        }

        private static SubCall S(string name, Func<int, object> run) => new SubCall { Name = name, Run = run };

        /// <summary>
        /// The defaults give one warm-up pass, one timed pass and IO depth 1. ProcessId 0 and an
        /// empty Project both mean "not given".
        /// </summary>
        private sealed class Options
        {
            public int Iterations { get; set; } = 1;
            public int Warmup { get; set; } = 1;
            public int IoDepth { get; set; } = 1;
            public int ProcessId { get; set; }
            public string Project { get; set; } = string.Empty;

            public static Options Parse(string[] args)
            {
                var o = new Options();
                // Matching is exact and case-sensitive. A flag that appears more than once keeps
                // its last value. "--bench" is skipped because it is the mode switch that leads
                // here.
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--bench": break;
                        case "--iterations": o.Iterations = NeedInt(args, ref i, "--iterations"); break;
                        case "--warmup": o.Warmup = NeedInt(args, ref i, "--warmup"); break;
                        case "--io-depth": o.IoDepth = NeedInt(args, ref i, "--io-depth"); break;
                        case "--process-id": o.ProcessId = NeedInt(args, ref i, "--process-id"); break;
                        case "--project": o.Project = NeedStr(args, ref i, "--project"); break;
                        case "-h":
                        case "--help":
                            PrintHelp();
                            // Exits the process at once, so arguments after the help flag are
                            // never parsed or checked.
                            Environment.Exit(0);
                            break;
                        default: throw new ArgumentException("Unknown argument: " + args[i]);
                    }
                }
                // Validation runs only after the whole loop, so flags may appear in any order.
                if (o.Iterations < 1) throw new ArgumentException("--iterations must be >= 1");
                if (o.Warmup < 0) throw new ArgumentException("--warmup must be >= 0");
                if (o.IoDepth < 1 || o.IoDepth > 4) throw new ArgumentException("--io-depth must be between 1 and 4");
                return o;
            }

            private static int NeedInt(string[] a, ref int i, string name)
            {
                // Throws when the flag is last or the next token does not parse as an int; on
                // success it consumes that token by advancing i.
                if (i + 1 >= a.Length || !int.TryParse(a[i + 1], out int v))
                    throw new ArgumentException(name + " requires an integer value");
                i++;
                return v;
            }

            private static string NeedStr(string[] a, ref int i, string name)
            {
                // Any next token is taken as the value, so "--project --warmup" sets Project to
                // "--warmup".
                if (i + 1 >= a.Length) throw new ArgumentException(name + " requires a value");
                i++;
                return a[i];
            }

            private static void PrintHelp()
            {
                Console.WriteLine(
                    "TiaBridge --bench [options]\n" +
                    "  --iterations <n>   timed runs per task (default 1)\n" +
                    "  --warmup <n>       untimed warm-up runs per task (default 1)\n" +
                    "  --io-depth <n>     IO-address tree depth for the ioaddr task (1-4, default 1)\n" +
                    "  --process-id <n>   TIA Portal pid to attach to (default: first instance)\n" +
                    "  --project <text>   attach to the instance whose project path contains <text>\n" +
                    "  (prints a table to the console; no report file is written)\n");
            }
        }

        /// <summary>
        /// One table row; all its SubCalls run together in each pass.
        /// </summary>
        private sealed class TaskDef
        {
            public string Key { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string Calls { get; set; } = string.Empty;
            public SubCall[] SubCalls { get; set; } = Array.Empty<SubCall>();
        }

        private sealed class SubCall
        {
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// Receives the process id; the result is only inspected by CountOf.
            /// </summary>
            public Func<int, object> Run { get; set; }
        }

        private sealed class TaskReport
        {
            public string Key { get; set; } = string.Empty;
            /// <summary>
            /// -1 when the result could not be counted.
            /// </summary>
            public int Rows { get; set; }
            public int Ok { get; set; }
            public int Errors { get; set; }
            public string Error { get; set; }
            public double AvgMs { get; set; }
            /// <summary>
            /// Elapsed milliseconds of successful timed passes only.
            /// </summary>
            public List<double> Samples { get; set; } = new List<double>();
        }
    }
}
