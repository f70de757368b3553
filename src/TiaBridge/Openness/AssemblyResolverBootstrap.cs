using System;
using System.IO;
using System.Reflection;

namespace TiaBridge.Openness
{
    /// <summary>
    /// Created inside a version's AppDomain before its host, so the Openness assemblies the host
    /// asks for load from that version's install folder instead of the bridge's own.
    /// </summary>
    public sealed class AssemblyResolverBootstrap : MarshalByRefObject
    {
        string _opennessDir;

        public void Register(string opennessDir)
        {
            _opennessDir = opennessDir;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        /// <summary>
        /// Returning null lets the runtime report the assembly as missing when the folder does not
        /// hold it.
        /// </summary>
        Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var path = Path.Combine(_opennessDir, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
