/*
 * Calls the bridge's top-level methods through Bridge.Call and checks the replies: ping versions,
 * install discovery, instance ids, attach and detach, the project summary and how the dispatcher
 * reports errors. The last test starts the built executable and speaks its JSON-lines protocol
 * over stdin and stdout. Instance ids are never hard-coded: tests look them up from listInstances
 * by project file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaBridge.Tests
{
    /// <summary>Start, discovery, instances and the project (issue 2).</summary>
    public class BridgeTests
    {
        [Fact]
        public void Ping_AnswersPongWithVersions()
        {
            var reply = Bridge.Call("ping");
            Assert.True((bool)reply["pong"]);
            Assert.Equal("1.0.0", (string)reply["version"]);
            Assert.Equal("V21", (string)reply["portalVersion"]);
        }

        [Fact]
        public void GetSystemInfo_FindsTheStandInInstall()
        {
            var info = Bridge.Call("getSystemInfo");
            var install = Assert.Single((JArray)info["Installations"]);
            Assert.Equal("V21", (string)install["Version"]);
            Assert.True((bool)install["OpennessInstalled"]);
            Assert.Equal(Bridge.OpennessDir, (string)install["OpennessDir"]);
            // The root search yields a single candidate, and it is the same path reported as
            // AutomationRoot.
            Assert.Equal(new[] { (string)info["AutomationRoot"] }, info["CandidateRoots"].Values<string>());
            Assert.Equal(new[] { "V21" }, info["SupportedVersions"].Values<string>());
        }

        [Fact]
        public void ListInstances_GivesOneStableInstancePerProjectFile()
        {
            var first = (JArray)Bridge.Call("listInstances");
            // Exactly one instance per project file in the folder set by Bridge.UseProjects, in
            // this fixed order.
            Assert.Equal(new[] { "Line1.xml", "Packaging.xml" }, first.Select(p => Path.GetFileName((string)p["ProjectPath"])));
            Assert.All(first, p => Assert.Equal("V21", (string)p["Version"]));
            // A second listInstances call must return the same ids in the same order. Tests rely
            // on this when they resolve an id once and use it in later calls.
            Assert.Equal(first.Select(p => (int)p["Id"]), Bridge.Call("listInstances").Select(p => (int)p["Id"]));
        }

        [Fact]
        public void AttachAndDetach_AfterDetachTheIdIsUnknown()
        {
            var line1 = Bridge.Attach();
            var id = Bridge.Call("listInstances").First(p => ((string)p["ProjectPath"]).EndsWith("Packaging.xml")).Value<int>("Id");
            // attach replies with the project, so its Name identifies which instance was attached.
            Assert.Equal("Packaging", (string)Bridge.Call("attach", new { processId = id })["Name"]);
            // Two processes of one version stay attached side by side.
            Assert.Equal("Line1", (string)Bridge.Call("getProject", new { processId = line1 })["Name"]);

            Assert.True((bool)Bridge.Call("detach", new { processId = id })["ok"]);

            // Once detached, the id is unknown to getProject, which throws
            // InvalidOperationException telling the caller to list instances again.
            var error = Assert.Throws<InvalidOperationException>(() => Bridge.Call("getProject", new { processId = id }));
            Assert.Equal("Unknown process id " + id + ". Call listInstances first.", error.Message);
        }

        [Fact]
        public void GetProject_ReadsTheProjectFile()
        {
            var project = Bridge.Call("getProject", new { processId = Bridge.Attach() });
            Assert.Equal("Line1", (string)project["Name"]);
            Assert.Equal(Path.Combine(Bridge.Root, "stubs", "projects", "Line1.xml"), (string)project["Path"]);
            // FileSizeBytes must equal the real length of the file on disk, so editing the sample
            // project does not break this check.
            Assert.Equal(new FileInfo((string)project["Path"]).Length, (long)project["FileSizeBytes"]);
            Assert.Equal("J. Weber", (string)project["Author"]);
            Assert.Equal("Bottling line 1", (string)project["Comment"]);
            Assert.Equal(new[] { "en-US", "de-DE" }, project["Languages"].Values<string>());
            Assert.Equal("STEP 7 Safety", (string)project["UsedProducts"][1]["Name"]);
            // History entries are expected in this order, with the most recent text first.
            Assert.Equal(new[] { "Project upgraded to V21", "Safety program added", "Project created" },
                project["History"].Select(h => (string)h["Text"]));
            // These totals agree with PlcCount and DeviceCount reported by getProjectStatistics in
            // the hardware tests.
            Assert.Equal(9, (int)project["DeviceCount"]);
            Assert.Equal(4, (int)project["PlcCount"]);
            var plc = project["Plcs"].Single(p => (string)p["Name"] == "PLC_1");
            Assert.True((bool)plc["HasSafety"]);
            Assert.True((bool)plc["HasPassword"]);
            Assert.Equal("V2.3", (string)plc["SafetySystemVersion"]);
            Assert.False((bool)project["Plcs"].Single(p => (string)p["Name"] == "PLC_2")["HasSafety"]);
        }

        [Fact]
        public void Dispatch_TellsABadMethodFromBadParameters()
        {
            // An unknown method name throws InvalidOperationException, while a known method
            // missing a parameter throws ArgumentException naming the field. A client can tell the
            // two cases apart by exception type.
            Assert.Throws<InvalidOperationException>(() => Bridge.Call("noSuchMethod"));
            Assert.Equal("params.processId is required", Assert.Throws<ArgumentException>(() => Bridge.Call("getProject")).Message);
            Assert.Equal("params.folderPath is required", Assert.Throws<ArgumentException>(() =>
                Bridge.Call("getSoftwareTypesFolder", new { processId = 1, plcName = "PLC_1", folderPath = "Common" })).Message);
        }

        [Fact]
        public void Program_AnswersJsonLinesOverStdio()
        {
            // Runs the built executable under mono with stdin, stdout and stderr all redirected.
            var start = new ProcessStartInfo("mono", "\"" + Bridge.Exe + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // MONO_PATH adds OpennessDir to mono's assembly search path, because Exe has no copy
            // of that assembly beside it.
            start.EnvironmentVariables["MONO_PATH"] = Bridge.OpennessDir;
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously and thrown away, so the child cannot block on a
                // full stderr pipe while the test reads stdout to the end.
                process.ErrorDataReceived += (s, e) => { };
                process.BeginErrorReadLine();
                // Sends three requests: a line that is not JSON, a ping with id 7, and getProject
                // with id 8 but no params. Closing stdin ends the input, which lets the child exit
                // and ReadToEnd return.
                process.StandardInput.WriteLine("not json");
                process.StandardInput.WriteLine("{\"id\":7,\"method\":\"ping\"}");
                process.StandardInput.WriteLine("{\"id\":8,\"method\":\"getProject\"}");
                process.StandardInput.Close();
                // Each non-blank stdout line parses as one JSON reply, in request order.
                var replies = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);

                Assert.Equal(3, replies.Count);
                // A line that cannot be parsed still gets a reply. Its id is null because none
                // could be read, and the error type is the exception's short class name.
                Assert.Equal(JTokenType.Null, replies[0]["id"].Type);
                Assert.Equal("JsonReaderException", (string)replies[0]["error"]["type"]);
                Assert.Equal(7, (int)replies[1]["id"]);
                Assert.True((bool)replies[1]["result"]["pong"]);
                // A failing request comes back as an error object carrying type and message, and
                // the process still exits with 0.
                Assert.Equal("ArgumentException", (string)replies[2]["error"]["type"]);
                Assert.Equal("params.processId is required", (string)replies[2]["error"]["message"]);
            }
        }
    }
}
