using System;
using System.Globalization;

namespace TiaBridge
{
    /// <summary>
    /// Log lines go to standard error, because standard output carries only the replies a client
    /// reads. Every AppDomain of the bridge logs through its own copy of this class.
    /// </summary>
    public static class Logger
    {
        static bool _initialized;

        /// <summary>
        /// Writes the first line of this domain's log; later calls do nothing.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;
            Info("log started in " + AppDomain.CurrentDomain.FriendlyName);
        }

        public static void Info(string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " INFO " + message);
        }
    }
}
