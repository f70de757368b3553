using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TiaBridge;
using Xunit;

// OpennessManager is one unsynchronised instance shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TiaBridge.Tests
{
    /// <summary>
    /// Drives the bridge the way Program does, through Dispatcher.Dispatch, on the stand-in and
    /// the sample projects in stubs/projects.
    /// </summary>
    internal static class Bridge
    {
        internal static readonly string Root = FindRoot();
        /// <summary>The bridge as built, without the stand-in beside it: the start finds it like a user's.</summary>
        internal static readonly string Exe = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "TiaBridge.exe");
        internal static readonly string OpennessDir = Path.Combine(Root, "stubs", "Siemens.Engineering", "bin", "Automation", "Portal V21", "PublicAPI", "V21", "net48");

        static Bridge()
        {
            Environment.SetEnvironmentVariable("TIA_TOOLS_AUTOMATION_ROOT", Path.Combine(Root, "stubs", "Siemens.Engineering", "bin", "Automation"));
            UseProjects(Path.Combine(Root, "stubs", "projects"));
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "TiaBridge.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        internal static void UseProjects(string folder) => Environment.SetEnvironmentVariable("TIA_STUB_PROJECTS", folder);

        internal static JToken Call(string method, object parameters = null) =>
            (JToken)Dispatcher.Dispatch(method, parameters == null ? new JObject() : JObject.FromObject(parameters));

        /// <summary>Lists the instances and attaches to the one whose project file is named so.</summary>
        internal static int Attach(string projectFile = "Line1.xml")
        {
            var id = Call("listInstances").First(p => Path.GetFileName((string)p["ProjectPath"]) == projectFile).Value<int>("Id");
            Call("attach", new { processId = id });
            return id;
        }

        /// <summary>The message of a call that must fail inside the host, which reports the original type first.</summary>
        internal static string Failure(string method, object parameters) =>
            Assert.ThrowsAny<Exception>(() => Call(method, parameters)).Message;

        internal static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tiabridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
