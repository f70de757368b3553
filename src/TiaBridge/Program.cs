using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TiaBridge.Bench;

namespace TiaBridge
{
    /// <summary>
    /// The bridge a client starts as a child process: one JSON request per line on standard input,
    /// one JSON reply per line on standard output, until standard input closes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Contains("--bench"))
                return RefreshBench.Run(args);

            Logger.Init();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.Out.WriteLine(Handle(line).ToString(Formatting.None));
                Console.Out.Flush();
            }
            return 0;
        }

        /// <summary>
        /// Every failure becomes an error reply carrying the exception's type name, so a client
        /// can tell an unknown method from bad parameters; a line that is not JSON has no id.
        /// </summary>
        static JObject Handle(string line)
        {
            JToken id = JValue.CreateNull();
            try
            {
                var request = JObject.Parse(line);
                id = request["id"] ?? JValue.CreateNull();
                var method = request.Value<string>("method");
                var parameters = request["params"] as JObject ?? new JObject();
                var result = Dispatcher.Dispatch(method, parameters);
                return new JObject { ["id"] = id, ["result"] = result as JToken ?? JToken.FromObject(result) };
            }
            catch (Exception ex)
            {
                Logger.Info("request failed: " + ex.GetType().Name + ": " + ex.Message);
                return new JObject
                {
                    ["id"] = id,
                    ["error"] = new JObject { ["type"] = ex.GetType().Name, ["message"] = ex.Message },
                };
            }
        }
    }
}
