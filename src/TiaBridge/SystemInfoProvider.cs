using System;
using TiaBridge.Openness;

namespace TiaBridge
{
    /// <summary>
    /// What a client needs to see why an install is or is not found: the machine, the runtime and
    /// everything VersionDiscovery looked at.
    /// </summary>
    public static class SystemInfoProvider
    {
        public static object GetInfo()
        {
            return new
            {
                OsVersion = Environment.OSVersion.ToString(),
                RuntimeVersion = Environment.Version.ToString(),
                Is64BitProcess = Environment.Is64BitProcess,
                AutomationRoot = VersionDiscovery.GetAutomationRoot(),
                CandidateRoots = VersionDiscovery.CandidateAutomationRoots(),
                SupportedVersions = VersionDiscovery.SupportedVersions,
                Installations = VersionDiscovery.DiscoverPortalInstallations(),
            };
        }
    }
}
