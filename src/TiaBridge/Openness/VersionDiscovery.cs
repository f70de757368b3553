/*
 * Finds installed TIA Portal versions by scanning automation root folders for "Portal V*"
 * directories and probing each one for its executable, file version metadata and Openness assembly
 * folder. DiscoverPortalInstallations does the scan over the roots chosen by
 * ResolveAutomationRoots, and Discover narrows that list to supported versions whose Openness DLLs
 * were found. Root selection has a fixed precedence: an explicit argument, then the
 * TIA_TOOLS_AUTOMATION_ROOT environment variable, then the Program Files defaults. An explicit or
 * override root that does not exist yields no roots rather than falling back to the defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TiaBridge.Openness
{
    public static class VersionDiscovery
    {
        // Versions we target. Only V21 is supported.
        public static readonly string[] SupportedVersions = new[] { "V21" };

        /// <summary>
        /// Version label and assembly folder for one usable installation, produced only by
        /// Discover.
        /// </summary>
        public sealed class OpennessVersion
        {
            public string Version { get; }
            public string OpennessDir { get; }

            public OpennessVersion(string version, string opennessDir)
            {
                Version = version;
                OpennessDir = opennessDir;
            }
        }

        /// <summary>
        /// Full probe result for one Portal directory; FileVersion and ProductVersion stay null
        /// when the executable is missing, unreadable or reports blank values, and OpennessDir is
        /// filled in even when OpennessInstalled is false.
        /// </summary>
        public sealed class PortalInstallation
        {
            public string Version { get; }
            public string InstallPath { get; }
            public string ExecutablePath { get; }
            public bool ExecutableExists { get; }
            public string FileVersion { get; }
            public string ProductVersion { get; }
            public string OpennessDir { get; }
            public bool OpennessInstalled { get; }

            public PortalInstallation(
                string version,
                string installPath,
                string executablePath,
                bool executableExists,
                string fileVersion,
                string productVersion,
                string opennessDir,
                bool opennessInstalled)
            {
                Version = version;
                InstallPath = installPath;
                ExecutablePath = executablePath;
                ExecutableExists = executableExists;
                FileVersion = fileVersion;
                ProductVersion = productVersion;
                OpennessDir = opennessDir;
                OpennessInstalled = opennessInstalled;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against SupportedVersions, so "v21" or "V21.0" is not
        /// supported.
        /// </summary>
        public static bool IsSupported(string version) =>
            SupportedVersions.Contains(version);

        /// <summary>
        /// Keeps the ordering of DiscoverPortalInstallations, so results come out lowest version
        /// first.
        /// </summary>
        public static List<OpennessVersion> Discover(string automationRoot = null) =>
            DiscoverPortalInstallations(automationRoot)
                .Where(p => p.OpennessInstalled && IsSupported(p.Version))
                .Select(p => new OpennessVersion(p.Version, p.OpennessDir))
                .ToList();

        public static List<PortalInstallation> DiscoverPortalInstallations(string automationRoot = null)
        {
            var installations = new List<PortalInstallation>();
            var seenInstallPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var root in ResolveAutomationRoots(automationRoot))
            {
                string[] portalDirs;
                // A root that cannot be listed, for example because access is denied, is skipped
                // and the remaining roots are still scanned.
                try { portalDirs = Directory.GetDirectories(root, "Portal V*"); }
                catch { continue; }

                foreach (var portalDir in portalDirs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    // The set ignores case, so the same directory reached through two roots is
                    // reported once.
                    if (!seenInstallPaths.Add(portalDir))
                        continue;

                    // The wildcard also matches names such as "Portal V" or "Portal Vx"; those
                    // fail this regex and are skipped. The match is not anchored at the end, so
                    // "Portal V21 Beta" yields "V21".
                    var match = Regex.Match(Path.GetFileName(portalDir), @"Portal (V\d+)");
                    if (!match.Success)
                        continue;

                    var version = match.Groups[1].Value;
                    var exePath = Path.Combine(portalDir, "Bin", "Siemens.Automation.Portal.exe");
                    var executableExists = File.Exists(exePath);
                    string fileVersion = null;
                    string productVersion = null;

                    if (executableExists)
                    {
                        try
                        {
                            var info = FileVersionInfo.GetVersionInfo(exePath);
                            // Blank version strings are stored as null so callers only need a null
                            // check.
                            fileVersion = string.IsNullOrWhiteSpace(info.FileVersion) ? null : info.FileVersion;
                            productVersion = string.IsNullOrWhiteSpace(info.ProductVersion) ? null : info.ProductVersion;
                        }
                        catch
                        {
                            // Version probing is diagnostic metadata only.
                        }
                    }

                    var (opennessDir, opennessInstalled) = ResolveOpennessDir(portalDir, version);
                    installations.Add(new PortalInstallation(
                        version,
                        portalDir,
                        exePath,
                        executableExists,
                        fileVersion,
                        productVersion,
                        opennessDir,
                        opennessInstalled));
                }
            }

            // Sorts numerically, so V9 comes before V21 where an ordinal string sort would put V21
            // first; the ordinal ThenBy gives a stable order among equal numbers.
            return installations
                .OrderBy(p => ParseVersion(p.Version))
                .ThenBy(p => p.Version, StringComparer.Ordinal)
                .ToList();
        }

        public static IEnumerable<string> CandidateAutomationRoots() =>
            ResolveAutomationRoots(null);

        /// <summary>
        /// Iterator, so the environment variable and directory checks run when the sequence is
        /// enumerated, not when it is called.
        /// </summary>
        private static IEnumerable<string> ResolveAutomationRoots(string automationRoot)
        {
            if (!string.IsNullOrWhiteSpace(automationRoot))
            {
                if (Directory.Exists(automationRoot))
                    yield return automationRoot;
                yield break;
            }

            var overrideRoot = GetOverrideRoot();
            if (overrideRoot != null)
            {
                if (Directory.Exists(overrideRoot))
                    yield return overrideRoot;
                yield break;
            }

            foreach (var root in DefaultAutomationRoots().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(root))
                    yield return root;
            }
        }

        /// <summary>
        /// Unlike ResolveAutomationRoots, returns the override even if it does not exist; otherwise
        /// it prefers the first existing default, then the first default path, then an empty
        /// string.
        /// </summary>
        public static string GetAutomationRoot()
        {
            var overrideRoot = GetOverrideRoot();
            if (overrideRoot != null)
                return overrideRoot;

            var roots = DefaultAutomationRoots().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return roots.FirstOrDefault(Directory.Exists)
                ?? roots.FirstOrDefault()
                ?? string.Empty;
        }

        /// <summary>
        /// Trims whitespace and then surrounding quotes, so a value such as "C:\Siemens\Automation"
        /// pasted with quotes becomes a usable path; a value made only of quotes gives null.
        /// </summary>
        private static string GetOverrideRoot()
        {
            var overrideRoot = Environment.GetEnvironmentVariable("TIA_TOOLS_AUTOMATION_ROOT");
            if (string.IsNullOrWhiteSpace(overrideRoot))
                return null;

            var trimmed = overrideRoot.Trim().Trim('"');
            return trimmed.Length == 0 ? null : trimmed;
        }

        // Probe the standard Siemens locations.
        private static IEnumerable<string> DefaultAutomationRoots()
        {
            // In a 32-bit process both special folders can resolve to the same path, which is why
            // callers apply Distinct.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Siemens", "Automation");
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrWhiteSpace(programFilesX86))
                yield return Path.Combine(programFilesX86, "Siemens", "Automation");
        }

        /// <summary>
        /// Prefers a net48 subfolder with either engineering DLL, then the flat version folder with
        /// Siemens.Engineering.dll. When neither has DLLs, it still returns an existing folder with
        /// found = false, and finally the net48 path. For example, a Portal V21 directory with only
        /// PublicAPI\V21 present, holding no DLLs, returns that flat folder with found = false.
        /// </summary>
        private static (string dir, bool found) ResolveOpennessDir(string portalDir, string version)
        {
            var net48Dir = Path.Combine(portalDir, "PublicAPI", version, "net48");
            var flatDir = Path.Combine(portalDir, "PublicAPI", version);

            var net48HasDlls =
                File.Exists(Path.Combine(net48Dir, "Siemens.Engineering.Base.dll")) ||
                File.Exists(Path.Combine(net48Dir, "Siemens.Engineering.dll"));

            var flatHasDlls =
                File.Exists(Path.Combine(flatDir, "Siemens.Engineering.dll"));

            if (net48HasDlls) return (net48Dir, true);
            if (flatHasDlls)  return (flatDir, true);
            if (Directory.Exists(net48Dir)) return (net48Dir, false);
            if (Directory.Exists(flatDir))  return (flatDir, false);
            return (net48Dir, false);
        }

        /// <summary>
        /// Returns int.MaxValue when the digits do not parse, for example on overflow, so such
        /// entries sort after all numbered versions.
        /// </summary>
        private static int ParseVersion(string version)
        {
            if (int.TryParse(version.TrimStart('V', 'v'), out int n))
                return n;
            return int.MaxValue;
        }
    }
}
