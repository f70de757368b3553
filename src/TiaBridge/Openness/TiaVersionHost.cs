/*
 * Exposes one attached engineering project to a remote caller. Each public method passes a private
 * Do* method to _worker and returns its result; apart from listing processes, attaching and
 * detaching, every Do* method throws while Attach has not set _project. Reads start from
 * AllProjectDevices, descend through nested DeviceItems and copy what they find into model objects
 * such as DeviceInfo, PlcSoftwareInfo and the network, drive, safety and address records. Writes
 * find one object by device, card, interface, node, block or folder name, slot or number, then set
 * attributes, move connections, compile, or import and export files. GetProjectStatistics reruns
 * the read methods and folds their results into totals, while the project reference and the
 * safety-card cache are state shared by all calls and reset on attach and detach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using TiaBridge.Openness.Models;

namespace TiaBridge.Openness
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a caller in another application domain holds a proxy and
    /// every call runs on this instance rather than on a copy. Each public member here is only a
    /// thin wrapper that forwards its arguments unchanged to the matching Do* method through
    /// _worker.
    /// </summary>
    public sealed class TiaVersionHost : MarshalByRefObject
    {
        /// <summary>
        /// Running totals for one BuildSoftware call. A single instance is passed into the
        /// recursive walk and the static counting helpers add to its public fields; the totals only
        /// feed the log line and never the returned data.
        /// </summary>
        private sealed class SoftwareCounters
        {
            public int Devices;
            public int Items;
            public int Plcs;
            public int TagTables;
            public int Tags;
            public int Blocks;
            public int Types;
            public int WatchTables;
        }

        /// <summary>
        /// Chooses which subtrees FindPlcSoftware copies for each PLC. All copies tag tables,
        /// blocks, types and watch tables; every other value copies exactly one of them, with
        /// Explorer standing for the block tree.
        /// </summary>
        private enum SoftwareSection
        {
            All = 0,
            Explorer = 1,
            TagTables = 2,
            Types = 3,
            WatchTables = 4,
        }

        /// <summary>
        /// Portal connection returned by the attach call in DoAttach; DoDetach drops it together
        /// with _project.
        /// </summary>
        private Siemens.Engineering.TiaPortal? _attachedPortal;
        /// <summary>
        /// First project of the attached portal. It stays null until DoAttach succeeds and becomes
        /// null again after DoDetach, and that null is the condition the project-bound Do* methods
        /// test first.
        /// </summary>
        private Siemens.Engineering.Project? _project;
        /// <summary>
        /// Single worker instance through which every public entry point runs its Do* method and
        /// receives the result or the exception.
        /// </summary>
        private readonly StaWorker _worker = new StaWorker();
        /// <summary>
        /// Keyed by a card's TypeIdentifier, or by its name when the identifier is empty. A false
        /// entry means the first card seen with that key held no safety channels, so
        /// ScanDeviceSafetyChannels skips later cards with the same key. Entries describe one
        /// project, so DoAttach and DoDetach empty the cache.
        /// </summary>
        private readonly Dictionary<string, bool> _cardTypeHasFailsafeCache =
            new Dictionary<string, bool>();

        public TiaVersionHost()
        {
            Logger.Init();
        }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy held by the caller stays
        /// usable for as long as this host instance lives, however long the caller stays idle
        /// between calls.
        /// </summary>
        public override object? InitializeLifetimeService() => null;

        /// <summary>
        /// Needs no attached project; it only enumerates running portal processes and reports their
        /// id, path, project path and mode.
        /// </summary>
        public List<ProcessInfo> ListProcesses()
        {
            return _worker.Invoke(() => DoListProcesses());
        }

        /// <summary>
        /// Attach must run before the project-bound calls; those throw InvalidOperationException
        /// while no project is attached. Attaching again replaces the current project and empties
        /// the safety-card cache.
        /// </summary>
        public ProjectInfo Attach(int processId)
        {
            return _worker.Invoke(() => DoAttach(processId));
        }

        public ProjectInfo GetProject()
        {
            return _worker.Invoke(() => DoGetProject());
        }

        /// <summary>
        /// Once a project is attached, a failing section does not make this call throw; the failure
        /// is added as text to the result's Errors list and the other sections are still filled.
        /// </summary>
        public ProjectStatisticsInfo GetProjectStatistics()
        {
            return _worker.Invoke(() => DoGetProjectStatistics());
        }

        /// <summary>
        /// Returns a fresh ProjectInfo, so the caller sees the new logon state in its Plcs list
        /// without a separate GetProject call.
        /// </summary>
        public ProjectInfo LoginSafety(string station, string plcName, string password)
        {
            return _worker.Invoke(() => DoLoginSafety(station, plcName, password));
        }

        public ProjectInfo LogoffSafety(string station, string plcName)
        {
            return _worker.Invoke(() => DoLogoffSafety(station, plcName));
        }

        /// <summary>
        /// Compiles every PLC software item in the project and sums the errors and warnings; a PLC
        /// whose compile throws is recorded with an Error text instead of stopping the whole run.
        /// </summary>
        public CompileResultInfo Compile()
        {
            return _worker.Invoke(() => DoCompile());
        }

        public PlcCompileInfo CompilePlcSoftware(string plcName)
        {
            return _worker.Invoke(() => DoCompilePlcSoftware(plcName));
        }

        /// <summary>
        /// The block must match both its number and its exact name; a number alone is not enough to
        /// find it.
        /// </summary>
        public PlcCompileInfo CompilePlcBlock(string plcName, int blockNumber, string blockName)
        {
            return _worker.Invoke(() => DoCompilePlcBlock(plcName, blockNumber, blockName));
        }

        /// <summary>
        /// folderPath lists nested type folders below the PLC's type root; null or an empty array
        /// addresses the root itself. The type name is compared ignoring case.
        /// </summary>
        public PlcCompileInfo CompilePlcType(string plcName, string[] folderPath, string typeName)
        {
            return _worker.Invoke(() => DoCompilePlcType(plcName, folderPath, typeName));
        }

        public List<DeviceInfo> GetHardware()
        {
            return _worker.Invoke(() => DoGetHardware());
        }

        public List<PlcSoftwareInfo> GetSoftware()
        {
            return _worker.Invoke(() => DoGetSoftware());
        }

        /// <summary>
        /// Same device walk as GetSoftware, but each PlcSoftwareInfo carries only its block tree,
        /// which keeps the walk and the result smaller.
        /// </summary>
        public List<PlcSoftwareInfo> GetSoftwareExplorer()
        {
            return _worker.Invoke(() => DoGetSoftwareExplorer());
        }

        public PlcSoftwareInfo GetSoftwareExplorerPlc(string plcName)
        {
            return _worker.Invoke(() => DoGetSoftwareExplorerPlc(plcName));
        }

        public PlcBlockInfo GetSoftwareExplorerBlock(string plcName, int blockNumber, string blockName)
        {
            return _worker.Invoke(() => DoGetSoftwareExplorerBlock(plcName, blockNumber, blockName));
        }

        public PlcBlockGroupInfo GetSoftwareExplorerFolder(string plcName, string[] folderPath)
        {
            return _worker.Invoke(() => DoGetSoftwareExplorerFolder(plcName, folderPath));
        }

        public List<PlcSoftwareInfo> GetSoftwareTagTables()
        {
            return _worker.Invoke(() => DoGetSoftwareTagTables());
        }

        public PlcSoftwareInfo GetSoftwareTagTablesPlc(string plcName)
        {
            return _worker.Invoke(() => DoGetSoftwareTagTablesPlc(plcName));
        }

        public List<PlcSoftwareInfo> GetSoftwareTypes()
        {
            return _worker.Invoke(() => DoGetSoftwareTypes());
        }

        public PlcTypeGroupInfo GetSoftwareTypesFolder(string plcName, string[] folderPath)
        {
            return _worker.Invoke(() => DoGetSoftwareTypesFolder(plcName, folderPath));
        }

        public List<PlcSoftwareInfo> GetSoftwareWatchTables()
        {
            return _worker.Invoke(() => DoGetSoftwareWatchTables());
        }

        public PlcWatchTableGroupInfo GetSoftwareWatchTablesFolder(string plcName, string[] folderPath)
        {
            return _worker.Invoke(() => DoGetSoftwareWatchTablesFolder(plcName, folderPath));
        }

        /// <summary>
        /// Finds the block by its current name and number. A null name, newNumber or optimized
        /// leaves that property unchanged; an empty name or a negative number is rejected before
        /// any lookup.
        /// </summary>
        public bool UpdatePlcBlock(
            string plcName,
            string blockName,
            int blockNumber,
            string? name,
            int? newNumber,
            bool? optimized)
        {
            return _worker.Invoke(() => DoUpdatePlcBlock(plcName, blockName, blockNumber, name, newNumber, optimized));
        }

        /// <summary>
        /// Imports an XML block source into the block folder addressed by folderPath; null or an
        /// empty path addresses the PLC's root block group.
        /// </summary>
        public ImportPlcBlockSdResult ImportPlcBlockSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            return _worker.Invoke(() => DoImportPlcBlockSource(plcName, folderPath, filePath));
        }

        public bool ExportPlcBlockSource(string plcName, string blockName, int blockNumber, string filePath)
        {
            return _worker.Invoke(() => DoExportPlcBlockSource(plcName, blockName, blockNumber, filePath));
        }

        /// <summary>
        /// Writes the document files of one block into targetDirectory and lists which of the two
        /// expected files exist afterwards.
        /// </summary>
        public ExportPlcBlockSdResult ExportPlcBlockSd(string plcName, string blockName, int blockNumber, string targetDirectory)
        {
            return _worker.Invoke(() => DoExportPlcBlockSd(plcName, blockName, blockNumber, targetDirectory));
        }

        public ImportPlcBlockSdResult ImportPlcBlockSd(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            return _worker.Invoke(() => DoImportPlcBlockSd(plcName, folderPath, filePath));
        }

        public ImportPlcTagTableSourceResult ImportPlcTagTableSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            return _worker.Invoke(() => DoImportPlcTagTableSource(plcName, folderPath, filePath));
        }

        public bool ExportPlcTagTable(
            string plcName,
            string[] folderPath,
            string tableName,
            string filePath)
        {
            return _worker.Invoke(() => DoExportPlcTagTable(plcName, folderPath, tableName, filePath));
        }

        public ImportPlcTypeSourceResult ImportPlcTypeSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            return _worker.Invoke(() => DoImportPlcTypeSource(plcName, folderPath, filePath));
        }

        public bool ExportPlcType(
            string plcName,
            string[] folderPath,
            string typeName,
            string filePath)
        {
            return _worker.Invoke(() => DoExportPlcType(plcName, folderPath, typeName, filePath));
        }

        /// <summary>
        /// version is only used when the source is a .csv or .tag file, which is converted to XML
        /// before the import; XML sources ignore it.
        /// </summary>
        public ImportPlcWatchTableSourceResult ImportPlcWatchTableSource(
            string plcName,
            string[] folderPath,
            string filePath,
            string version)
        {
            return _worker.Invoke(() => DoImportPlcWatchTableSource(plcName, folderPath, filePath, version));
        }

        public bool ExportPlcWatchTable(
            string plcName,
            string[] folderPath,
            string tableName,
            string filePath)
        {
            return _worker.Invoke(() => DoExportPlcWatchTable(plcName, folderPath, tableName, filePath));
        }

        public List<ProfinetInterfaceInfo> GetProfinetInterfaces()
        {
            return _worker.Invoke(() => DoGetProfinetInterfaces());
        }

        public List<DriveInfo> GetDrives()
        {
            return _worker.Invoke(() => DoGetDrives());
        }

        /// <summary>
        /// Each null argument leaves that address untouched. All requested changes are attempted,
        /// and failures are reported together in one exception after the rest have been applied.
        /// </summary>
        public bool SetDriveAddresses(
            string station,
            int? messageInStartAddress,
            int? messageOutStartAddress,
            int? messageInSafeStartAddress,
            int? messageOutSafeStartAddress,
            int? safeDestinationAddress)
        {
            return _worker.Invoke(() => DoSetDriveAddresses(
                station,
                messageInStartAddress,
                messageOutStartAddress,
                messageInSafeStartAddress,
                messageOutSafeStartAddress,
                safeDestinationAddress));
        }

        /// <summary>
        /// A null deviceName scans every device; a name that matches no device returns an empty
        /// list rather than throwing.
        /// </summary>
        public List<SafetyChannelInfo> GetSafetyChannels(string? deviceName = null)
        {
            return _worker.Invoke(() => DoGetSafetyChannels(deviceName));
        }

        public bool SetSafetyChannel(
            string deviceName,
            string cardName,
            int slot,
            int number,
            string ioType,
            bool? active,
            int? sensorEvaluation,
            int? sensorSupply)
        {
            return _worker.Invoke(() => DoSetSafetyChannel(deviceName, cardName, slot, number, ioType, active, sensorEvaluation, sensorSupply));
        }

        /// <summary>
        /// depth limits how far below each top-level item addresses are collected and is clamped to
        /// the range 1 to 4 before use.
        /// </summary>
        public List<IoAddressInfo> GetIoAddresses(string? deviceName = null, int depth = 4)
        {
            return _worker.Invoke(() => DoGetIoAddresses(deviceName, depth));
        }

        /// <summary>
        /// The address to change is identified by card name, slot, IO type, current start address
        /// and bit offset; each non-null optional argument names one attribute to write.
        /// </summary>
        public bool SetIoAddress(
            string deviceName,
            string cardName,
            int slot,
            string ioType,
            int startAddress,
            int bitOffset,
            int? potentialGroup,
            int? newStartAddress,
            int? newBitOffset,
            int? fDestAddress)
        {
            return _worker.Invoke(() => DoSetIoAddress(deviceName, cardName, slot, ioType, startAddress, bitOffset, potentialGroup, newStartAddress, newBitOffset, fDestAddress));
        }

        public List<ProfibusNodeInfo> GetProfibusNodes()
        {
            return _worker.Invoke(() => DoGetProfibusNodes());
        }

        public List<AsiNodeInfo> GetAsiNodes()
        {
            return _worker.Invoke(() => DoGetAsiNodes());
        }

        /// <summary>
        /// onSubnet picks the node's connected segment instead of the node itself as the target;
        /// value is text and is converted to one of the attribute's supported types before writing.
        /// </summary>
        public bool SetProfibusAttribute(string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            return _worker.Invoke(() => DoSetProfibusAttribute(deviceName, interfaceName, nodeName, onSubnet, attribute, value));
        }

        public bool SetAsiAttribute(string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            return _worker.Invoke(() => DoSetAsiAttribute(deviceName, interfaceName, nodeName, onSubnet, attribute, value));
        }

        /// <summary>
        /// Renames a station found by its exact name; the new name must not be blank.
        /// </summary>
        public bool SetDeviceName(string deviceName, string newDeviceName)
        {
            return _worker.Invoke(() => DoSetDeviceName(deviceName, newDeviceName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetDeviceName(string deviceName, string newDeviceName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            // Only the first device with this exact, case-sensitive name is considered;
            // AllProjectDevices already leaves out later devices with a repeated name.
            var device = AllProjectDevices(_project).FirstOrDefault(d => d.Name == deviceName)
                ?? throw new InvalidOperationException("Device not found: '" + deviceName + "'");

            // Checked after the lookup, so an unknown device is reported before an empty new name.
            if (string.IsNullOrWhiteSpace(newDeviceName))
                throw new ArgumentException("New device name must not be empty.");

            device.SetAttribute("Name", newDeviceName);
            return true;
        }

        /// <summary>
        /// Writes IP address, subnet mask and router use on one node; the router address is written
        /// only when useRouter is true and routerAddress is not empty.
        /// </summary>
        public bool SetProfinetAddress(string deviceName, string interfaceName, string nodeName,
            string ipAddress, string subnetMask, string routerAddress, bool useRouter)
        {
            return _worker.Invoke(() => DoSetProfinetAddress(deviceName, interfaceName, nodeName,
                ipAddress, subnetMask, routerAddress, useRouter));
        }

        /// <summary>
        /// Either value may be null or blank to leave it unchanged, so the PN device number and the
        /// device name can be set independently of each other.
        /// </summary>
        public bool SetProfinetIdentity(string deviceName, string interfaceName, string nodeName,
            string? pnDeviceNumber, string? pnDeviceName)
        {
            return _worker.Invoke(() => DoSetProfinetIdentity(deviceName, interfaceName, nodeName,
                pnDeviceNumber, pnDeviceName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetProfinetIdentity(string deviceName, string interfaceName, string nodeName,
            string? pnDeviceNumber, string? pnDeviceName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            // FindProfinetNode matches the node by name on an item named interfaceName and does
            // not check the node's network type.
            var node = FindProfinetNode(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("Network interface not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            if (!string.IsNullOrWhiteSpace(pnDeviceNumber))
            {
                // The PN device number must parse as an integer: "12" writes 12, while "12a"
                // throws before anything in the project changes.
                if (!int.TryParse(pnDeviceNumber, out var pn))
                    throw new ArgumentException("Invalid PN ID '" + pnDeviceNumber + "': must be an integer.");
                // The number is stored on the interface's first IoConnector, not on the node, so
                // an interface without any connector cannot take a PN device number.
                var conn = FindIoConnector(deviceName, interfaceName, nodeName)
                    ?? throw new InvalidOperationException("No IoConnector found for device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'; cannot set PN ID.");
                conn.SetAttribute("PnDeviceNumber", pn);
            }

            if (!string.IsNullOrWhiteSpace(pnDeviceName))
            {
                // Automatic name generation is turned off first, and only then is the explicit
                // name written to the same node.
                node.SetAttribute("PnDeviceNameAutoGeneration", false);
                node.SetAttribute("PnDeviceName", pnDeviceName);
            }

            return true;
        }

        public ProfinetTopologyInfo GetProfinetTopology()
        {
            return _worker.Invoke(() => DoGetProfinetTopology());
        }

        /// <summary>
        /// A blank subnetName disconnects the node; any other name moves the node to that subnet.
        /// </summary>
        public bool SetProfinetSubnet(string deviceName, string interfaceName, string nodeName, string subnetName)
        {
            return _worker.Invoke(() => DoSetProfinetSubnet(deviceName, interfaceName, nodeName, subnetName));
        }

        /// <summary>
        /// ioControllerName is a station name, as reported in IoControllerOption.Value; blank
        /// disconnects the interface from its IO system.
        /// </summary>
        public bool SetProfinetIoController(string deviceName, string interfaceName, string nodeName, string ioControllerName)
        {
            return _worker.Invoke(() => DoSetProfinetIoController(deviceName, interfaceName, nodeName, ioControllerName));
        }

        // Segment-Namen aller Subnets des Typs netType, sortiert.
        public string[] GetSegments(string netType)
        {
            return _worker.Invoke(() => DoGetSegments(netType));
        }

        // Verbindet einen PROFIBUS- oder AS-i-Knoten mit einem Segment desselben NetType
        // oder trennt ihn (segmentName leer).
        public bool SetNodeSegment(string deviceName, string interfaceName, string nodeName,
                                   string netType, string segmentName)
        {
            // netType selects both the node lookup and the segment type; a blank segmentName
            // disconnects the node instead of connecting it.
            return _worker.Invoke(() => DoSetNodeSegment(deviceName, interfaceName, nodeName, netType, segmentName));
        }

        public IoControllerOption[] GetIoControllers()
        {
            return _worker.Invoke(() => DoGetIoControllers());
        }

        /// <summary>
        /// Runs the same DoSetProfinetIoController as SetProfinetIoController; FindIoConnector does
        /// not check the interface's network type, so any interface that has an IoConnector can be
        /// assigned this way.
        /// </summary>
        public bool SetNodeIoController(string deviceName, string interfaceName, string nodeName, string ioControllerName)
        {
            return _worker.Invoke(() => DoSetProfinetIoController(deviceName, interfaceName, nodeName, ioControllerName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProfinetTopologyInfo DoGetProfinetTopology()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var subnetNames = new List<string>();
            // Only Ethernet subnets with a non-empty name are listed; the sort below ignores case.
            foreach (Siemens.Engineering.HW.Subnet subnet in _project.Subnets)
            {
                if (subnet.NetType == Siemens.Engineering.HW.NetType.Ethernet && !string.IsNullOrEmpty(subnet.Name))
                    subnetNames.Add(subnet.Name);
            }

            return new ProfinetTopologyInfo
            {
                Subnets = subnetNames.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                IoControllers = BuildIoControllerOptions(_project).ToArray(),
            };
        }

        /// <summary>
        /// Depth-first over every DeviceItem below items, adding the station name of each
        /// IoController found on a network interface. The HashSet removes repeats, and controllers
        /// whose owning station cannot be resolved add nothing.
        /// </summary>
        private static void CollectIoControllerNames(
            Siemens.Engineering.HW.DeviceItemComposition items,
            HashSet<string> result)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null)
                {
                    foreach (Siemens.Engineering.HW.IoController ioCtrl in ni.IoControllers)
                    {
                        var ctrlName = IoControllerDeviceName(ioCtrl);
                        if (ctrlName != null) result.Add(ctrlName);
                    }
                }
                // Recurses whether or not this item had an interface, so controllers on modules
                // nested deep inside the station are still found.
                CollectIoControllerNames(item.DeviceItems, result);
            }
        }

        /// <summary>
        /// One option per station that hosts at least one resolvable IoController anywhere in its
        /// item tree. Value holds the station name, which FindIoSystemByName later matches; Label
        /// prefers the first controller name from GetControllerNames and falls back to the station
        /// name. Options are sorted by label ignoring case.
        /// </summary>
        private static List<IoControllerOption> BuildIoControllerOptions(Siemens.Engineering.Project project)
        {
            var options = new List<IoControllerOption>();
            var seenDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in AllProjectDevices(project))
            {
                var allNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                CollectIoControllerNames(device.DeviceItems, allNames);
                // Only whether any controller was found matters here, not which names were
                // collected. seenDevices ignores case, so a station named "plc1" after one named
                // "PLC1" is skipped.
                if (allNames.Count == 0 || !seenDevices.Add(device.Name)) continue;
                options.Add(new IoControllerOption
                {
                    Value = device.Name,
                    Label = GetControllerNames(device).FirstOrDefault() ?? device.Name,
                });
            }
            // Sorting by Label rather than Value keeps the list in the order of the names a reader
            // sees, ignoring case.
            options.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label));
            return options;
        }

        /// <summary>Name of the device an IoController belongs to (its NetworkInterface's
        /// OwnedBy device for directly-hosted controllers).</summary>
        private static string? IoControllerDeviceName(Siemens.Engineering.HW.IoController ioController)
        {
            try
            {
                // A controller whose Parent is not a NetworkInterface passes null on to
                // WalkUpToDeviceName, which then returns null; any exception from the API also
                // ends in null.
                var networkInterface = ioController.Parent as Siemens.Engineering.HW.Features.NetworkInterface;
                return WalkUpToDeviceName(networkInterface?.OwnedBy);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Walks Parent until the first Device instance, skipping DeviceItem hops
        /// — mirrors <see cref="ResolveIoControllerDevice"/>. Returns the Device's NAME, unlike that
        /// helper which returns the Device object.</summary>
        private static string? WalkUpToDeviceName(Siemens.Engineering.IEngineeringObject? start)
        {
            var cursor = start;
            // At most 20 steps are taken, so a cyclic or very deep Parent chain returns null
            // instead of looping forever.
            for (int i = 0; cursor != null && i < 20; i++)
            {
                if (cursor is Siemens.Engineering.HW.Device device) return device.Name;
                // DeviceItem exposes a typed Parent; for any other object the Parent property is
                // read through reflection, and a missing property or a value that is not an
                // engineering object ends the walk with null.
                cursor = cursor is Siemens.Engineering.HW.DeviceItem item
                    ? item.Parent
                    : cursor.GetType().GetProperty("Parent")?.GetValue(cursor) as Siemens.Engineering.IEngineeringObject;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetProfinetSubnet(string deviceName, string interfaceName, string nodeName, string subnetName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var node = FindProfinetNode(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("Network interface not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            // A blank name means disconnect; a node that is not connected is left as it is and the
            // call still returns true.
            if (string.IsNullOrWhiteSpace(subnetName))
            {
                if (node.ConnectedSubnet != null)
                    node.DisconnectFromSubnet();
                return true;
            }

            // The subnet is found by exact name across all network types, unlike DoSetNodeSegment,
            // which also requires the matching type.
            var target = _project.Subnets.FirstOrDefault(s => s.Name == subnetName)
                ?? throw new InvalidOperationException("Subnet not found: '" + subnetName + "'");

            // A node already on the target subnet is left alone; otherwise an existing connection
            // is dropped before the node joins the target.
            if (node.ConnectedSubnet?.Name == subnetName) return true;
            if (node.ConnectedSubnet != null)
                node.DisconnectFromSubnet();
            node.ConnectToSubnet(target);
            return true;
        }

        /// <summary>
        /// Maps the three accepted texts to NetType with a case-sensitive comparison, so "ethernet"
        /// in lower case throws ArgumentException.
        /// </summary>
        private static Siemens.Engineering.HW.NetType ParseNetType(string netType)
        {
            return netType switch
            {
                "Ethernet" => Siemens.Engineering.HW.NetType.Ethernet,
                "Profibus" => Siemens.Engineering.HW.NetType.Profibus,
                "Asi" => Siemens.Engineering.HW.NetType.Asi,
                _ => throw new ArgumentException("Unsupported network type '" + netType + "'."),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string[] DoGetSegments(string netType)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            // The type text is validated before any subnet is read, so an unknown type throws even
            // in a project without subnets.
            var wanted = ParseNetType(netType);
            var names = new List<string>();
            foreach (Siemens.Engineering.HW.Subnet subnet in _project.Subnets)
            {
                if (subnet.NetType == wanted && !string.IsNullOrEmpty(subnet.Name))
                    names.Add(subnet.Name);
            }
            return names.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IoControllerOption[] DoGetIoControllers()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            return BuildIoControllerOptions(_project).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetNodeSegment(string deviceName, string interfaceName, string nodeName,
                                      string netType, string segmentName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            // "Asi" looks up an AS-i node; any other text, including "Ethernet", looks up a
            // PROFIBUS node. ParseNetType runs only on the connect path, so a disconnect with a
            // blank segment name never validates netType.
            var node = netType == "Asi"
                ? FindAsiNode(deviceName, interfaceName, nodeName)
                : FindProfibusNode(deviceName, interfaceName, nodeName);
            if (node == null) throw new InvalidOperationException(netType + " node not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            if (string.IsNullOrWhiteSpace(segmentName))
            {
                if (node.ConnectedSubnet != null) node.DisconnectFromSubnet();
                return true;
            }

            var wanted = ParseNetType(netType);
            // Name and network type must both match, so a PROFIBUS node cannot be connected to an
            // AS-i or Ethernet segment that happens to share the name.
            var target = _project.Subnets.FirstOrDefault(s => s.Name == segmentName && s.NetType == wanted)
                ?? throw new InvalidOperationException("Segment not found: '" + segmentName + "'");

            // Already connected to a segment of this name: nothing changes. Otherwise the old
            // connection is dropped before connecting to the target.
            if (node.ConnectedSubnet?.Name == segmentName) return true;
            if (node.ConnectedSubnet != null) node.DisconnectFromSubnet();
            node.ConnectToSubnet(target);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetProfinetIoController(string deviceName, string interfaceName, string nodeName, string ioControllerName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            // FindIoConnector returns the first IoConnector of the interface that holds the named
            // node; an interface without connectors cannot be assigned at all.
            var connector = FindIoConnector(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("No IoConnector found for device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'; this interface cannot be (re)assigned to an IO controller.");

            // A blank controller name disconnects the connector from its IO system; an unconnected
            // connector stays as it is and the call returns true.
            if (string.IsNullOrWhiteSpace(ioControllerName))
            {
                if (connector.ConnectedToIoSystem != null)
                    connector.DisconnectFromIoSystem();
                return true;
            }

            // Returns the IO system of the first controller whose owning station has exactly this
            // name, searching stations in AllProjectDevices order.
            var ioSystem = FindIoSystemByName(ioControllerName)
                ?? throw new InvalidOperationException("IO controller not found: '" + ioControllerName + "'");

            // Compares IO system names, so a connector already on an IO system of the same name is
            // left unchanged and no reconnect happens.
            if (connector.ConnectedToIoSystem?.Name == ioSystem.Name) return true;
            if (connector.ConnectedToIoSystem != null)
                connector.DisconnectFromIoSystem();
            connector.ConnectToIoSystem(ioSystem);
            return true;
        }

        /// <summary>
        /// Returns the first match in AllProjectDevices order; a station whose controllers have no
        /// IO system contributes nothing to the search.
        /// </summary>
        private Siemens.Engineering.HW.IoSystem? FindIoSystemByName(string controllerName)
        {
            if (_project == null) return null;
            foreach (var device in AllProjectDevices(_project))
            {
                var ioSystem = FindIoSystemByNameInItems(device.DeviceItems, controllerName);
                if (ioSystem != null) return ioSystem;
            }
            return null;
        }

        private static Siemens.Engineering.HW.IoSystem? FindIoSystemByNameInItems(
            Siemens.Engineering.HW.DeviceItemComposition items, string controllerName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null)
                {
                    foreach (Siemens.Engineering.HW.IoController ioCtrl in ni.IoControllers)
                    {
                        // A controller without an IoSystem is passed over even when its station
                        // name matches, and the search goes on through the remaining items.
                        if (IoControllerDeviceName(ioCtrl) == controllerName && ioCtrl.IoSystem != null)
                            return ioCtrl.IoSystem;
                    }
                }
                var found = FindIoSystemByNameInItems(item.DeviceItems, controllerName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Only devices with exactly this name are searched; because AllProjectDevices keeps one
        /// device per name, at most one device is actually examined.
        /// </summary>
        private Siemens.Engineering.HW.IoConnector? FindIoConnector(string deviceName, string interfaceName, string nodeName)
        {
            if (_project == null) return null;
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != deviceName) continue;
                {
                    var connector = FindIoConnectorInItems(device.DeviceItems, interfaceName, nodeName);
                    if (connector != null) return connector;
                }
            }
            return null;
        }

        private static Siemens.Engineering.HW.IoConnector? FindIoConnectorInItems(
            Siemens.Engineering.HW.DeviceItemComposition items, string interfaceName, string nodeName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                // An item is examined only when its own name equals interfaceName; its children
                // are searched afterwards either way.
                if (item.Name == interfaceName)
                {
                    var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                    if (ni != null)
                    {
                        foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                        {
                            // The node name only decides that this is the right interface. The
                            // connector returned is the interface's first one, and it is returned
                            // at once even when FirstOrDefault yields null for an interface
                            // without connectors.
                            if (node.Name == nodeName)
                                return ni.IoConnectors.FirstOrDefault();
                        }
                    }
                }
                var found = FindIoConnectorInItems(item.DeviceItems, interfaceName, nodeName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Only drops the project and portal references and empties the cache; nothing here closes
        /// or disposes the portal connection.
        /// </summary>
        public void Detach()
        {
            _worker.Invoke(() => DoDetach());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ProcessInfo> DoListProcesses()
        {
            var result = new List<ProcessInfo>();
            foreach (var proc in Siemens.Engineering.TiaPortal.GetProcesses())
            {
                result.Add(new ProcessInfo
                {
                    Id = proc.Id,
                    Path = proc.Path?.ToString() ?? string.Empty,
                    ProjectPath = proc.ProjectPath?.ToString() ?? string.Empty,
                    Mode = proc.Mode.ToString(),
                });
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectInfo DoAttach(int processId)
        {
            // First throws InvalidOperationException when no running process has this id, before
            // any field is changed.
            var proc = Siemens.Engineering.TiaPortal.GetProcesses()
                .First(p => p.Id == processId);
            _attachedPortal = proc.Attach();
            // Only the first open project is used. If the portal has none open, First throws after
            // _attachedPortal was already replaced, and _project keeps its earlier value.
            _project = _attachedPortal.Projects.First();
            // The safety-card cache describes one project, so it is emptied whenever a new project
            // is attached.
            _cardTypeHasFailsafeCache.Clear();

            return ToProjectInfo(_project);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoDetach()
        {
            _project = null;
            _attachedPortal = null;
            _cardTypeHasFailsafeCache.Clear();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectInfo DoGetProject()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            return ToProjectInfo(_project);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectStatisticsInfo DoGetProjectStatistics()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            // DateTime.Now records the local time at which collection started, not when it
            // finished.
            var stats = new ProjectStatisticsInfo { GeneratedAt = DateTime.Now };

            // Each section runs in its own try, so one failing area adds a labelled message to
            // Errors and the remaining sections are still filled in.
            try { stats.Project = DoGetProject(); }
            catch (Exception exception) { stats.Errors.Add("Project: " + exception.Message); }

            // Uses stats.Project.Plcs from the project section above; an exception from this line,
            // whether from any of the five reads or from that access, is reported under
            // "Hardware". IO addresses are read at the full depth of 4.
            try { stats.Hardware = BuildHardwareStatistics(DoGetHardware(), DoGetDeviceControllers(), DoGetDrives(), DoGetSafetyChannels(null), DoGetIoAddresses(null, 4), stats.Project.Plcs); }
            catch (Exception exception) { stats.Errors.Add("Hardware: " + exception.Message); }

            try
            {
                // Segment counts have their own inner try blocks, so a failing count stays 0 and
                // is reported separately while the network statistics are still built.
                var profibusSegmentCount = 0;
                var asiSegmentCount = 0;
                try { profibusSegmentCount = DoGetSegments("Profibus").Length; }
                catch (Exception exception) { stats.Errors.Add("PROFIBUS segments: " + exception.Message); }
                try { asiSegmentCount = DoGetSegments("Asi").Length; }
                catch (Exception exception) { stats.Errors.Add("AS-i segments: " + exception.Message); }

                stats.Network = BuildNetworkStatistics(
                    DoGetProfinetInterfaces(),
                    DoGetProfinetTopology(),
                    DoGetProfibusNodes(),
                    DoGetAsiNodes(),
                    profibusSegmentCount,
                    asiSegmentCount);
            }
            catch (Exception exception) { stats.Errors.Add("Network: " + exception.Message); }

            try { stats.Plc = BuildPlcStatistics(DoGetSoftware(), stats.Project.Plcs); }
            catch (Exception exception) { stats.Errors.Add("PLC software: " + exception.Message); }

            return stats;
        }

        /// <summary>
        /// Derives hardware totals only from lists the read methods already produced; nothing in
        /// here reads the project again.
        /// </summary>
        private static HardwareStatistics BuildHardwareStatistics(
            List<DeviceInfo> devices,
            List<DeviceControllerInfo> controllers,
            List<DriveInfo> drives,
            List<SafetyChannelInfo> safetyChannels,
            List<IoAddressInfo> ioAddresses,
            List<PlcSoftwareStatusInfo> projectPlcs)
        {
            // Station and card names that own at least one safety channel; blank names are left
            // out of both sets.
            var safetyDeviceNames = new HashSet<string>(safetyChannels
                .Where(channel => !string.IsNullOrWhiteSpace(channel.DeviceName))
                .Select(channel => channel.DeviceName));
            var safetyCardNames = new HashSet<string>(safetyChannels
                .Where(channel => !string.IsNullOrWhiteSpace(channel.CardName))
                .Select(channel => channel.CardName));

            var safetyModuleCount = 0;
            var moduleCount = 0;
            foreach (var device in devices)
            {
                // Per device, only card names from that device's own safety channels count, so a
                // card that shares its name with another station's safety card is not counted as a
                // safety module here.
                var deviceSafetyCardNames = new HashSet<string>(safetyChannels
                    .Where(channel => channel.DeviceName == device.Name && !string.IsNullOrWhiteSpace(channel.CardName))
                    .Select(channel => channel.CardName));
                // Safety modules are tree nodes whose name is in this device's safety card set.
                // Modules are nodes with PositionNumber above 0, plus any node named like a safety
                // card anywhere in the project. Example: flat items at positions 0, 1, 2 and 3
                // where position 2 holds safety channels give ModuleCount 3 and SafetyModuleCount
                // 1.
                safetyModuleCount += CountHardwareNodes(device.Items, deviceSafetyCardNames, false);
                moduleCount += CountHardwareNodes(device.Items, safetyCardNames, true);
            }

            // A drive counts as safety when any failsafe start address, length or destination
            // value is present. Input and Output counts compare type text ignoring case, and the
            // By* dictionaries group blank keys under "not set".
            return new HardwareStatistics
            {
                DeviceCount = devices.Count,
                SafetyDeviceCount = devices.Count(device => safetyDeviceNames.Contains(device.Name)),
                ModuleCount = moduleCount,
                SafetyModuleCount = safetyModuleCount,
                PlcControllerCount = controllers.Count(controller => !string.IsNullOrWhiteSpace(controller.ControllerName)),
                SafetyPlcControllerCount = projectPlcs.Count(plc => plc.HasSafety),
                DriveCount = drives.Count,
                SafetyDriveCount = drives.Count(drive =>
                    drive.MessageInSafeStartAddress.HasValue ||
                    drive.MessageOutSafeStartAddress.HasValue ||
                    drive.MessageInSafeLength.HasValue ||
                    drive.MessageOutSafeLength.HasValue ||
                    drive.SafeDestinationAddress.HasValue),
                SafetyChannelCount = safetyChannels.Count,
                SafetyInputCount = safetyChannels.Count(channel => string.Equals(channel.IoType, "Input", StringComparison.OrdinalIgnoreCase)),
                SafetyOutputCount = safetyChannels.Count(channel => string.Equals(channel.IoType, "Output", StringComparison.OrdinalIgnoreCase)),
                SafetyActiveCount = safetyChannels.Count(channel => channel.Active),
                IoAddressCount = ioAddresses.Count,
                IoInputCount = ioAddresses.Count(address => string.Equals(address.Type, "Input", StringComparison.OrdinalIgnoreCase)),
                IoOutputCount = ioAddresses.Count(address => string.Equals(address.Type, "Output", StringComparison.OrdinalIgnoreCase)),
                DevicesByType = CountBy(devices, device => device.TypeIdentifier),
                IoAddressesByDevice = CountBy(ioAddresses, address => address.DeviceName),
                IoAddressesByType = CountBy(ioAddresses, address => address.Type),
            };
        }

        /// <summary>
        /// A node counts as addressed when its address text is not blank; nodes without a subnet
        /// are grouped under "not set" by CountBy.
        /// </summary>
        private static NetworkStatistics BuildNetworkStatistics(
            List<ProfinetInterfaceInfo> profinetInterfaces,
            ProfinetTopologyInfo profinetTopology,
            List<ProfibusNodeInfo> profibusNodes,
            List<AsiNodeInfo> asiNodes,
            int profibusSegmentCount,
            int asiSegmentCount)
        {
            return new NetworkStatistics
            {
                ProfinetNodeCount = profinetInterfaces.Count,
                ProfinetSubnetCount = profinetTopology.Subnets.Length,
                ProfinetIoControllerCount = profinetTopology.IoControllers.Length,
                ProfinetNodeWithAddressCount = profinetInterfaces.Count(node => !string.IsNullOrWhiteSpace(node.IpAddress)),
                ProfibusNodeCount = profibusNodes.Count,
                ProfibusSegmentCount = profibusSegmentCount,
                ProfibusNodeWithAddressCount = profibusNodes.Count(node => !string.IsNullOrWhiteSpace(node.Address)),
                AsiNodeCount = asiNodes.Count,
                AsiSegmentCount = asiSegmentCount,
                AsiNodeWithAddressCount = asiNodes.Count(node => !string.IsNullOrWhiteSpace(node.Address)),
                ProfinetNodesBySubnet = CountBy(profinetInterfaces, node => node.SubnetName),
                ProfibusNodesBySubnet = CountBy(profibusNodes, node => node.SubnetName),
                AsiNodesBySubnet = CountBy(asiNodes, node => node.SubnetName),
            };
        }

        /// <summary>
        /// Builds one PlcSoftwareStatistics per PLC from the full software tree and adds it into
        /// the totals. Per-PLC dictionaries are merged into the totals, so each total equals the
        /// sum of the per-PLC values.
        /// </summary>
        private static PlcStatistics BuildPlcStatistics(
            List<PlcSoftwareInfo> software,
            List<PlcSoftwareStatusInfo> projectPlcs)
        {
            var result = new PlcStatistics
            {
                PlcCount = software.Count,
                SafetyPlcCount = projectPlcs.Count(plc => plc.HasSafety),
                SafetyPlcLoggedOnCount = projectPlcs.Count(plc => plc.HasSafety && plc.IsLoggedOn),
                SafetyPlcWithPasswordCount = projectPlcs.Count(plc => plc.HasSafety && plc.HasPassword),
            };

            foreach (var plc in software)
            {
                var plcStatistics = new PlcSoftwareStatistics { Name = plc.DeviceItemName };
                plcStatistics.TagTableCount = CountTagTables(plc.TagTables);
                // CountTags fills plcStatistics.TagsByDataType directly while counting and reports
                // addressed tags through the out value.
                plcStatistics.TagCount = CountTags(plc.TagTables, out var tagsWithAddress, plcStatistics.TagsByDataType);
                plcStatistics.TagWithAddressCount = tagsWithAddress;
                plcStatistics.BlockCount = CountBlocks(
                    plc.Blocks,
                    out var inconsistentBlocks,
                    plcStatistics.BlocksByLanguage,
                    plcStatistics.BlocksByKind);
                plcStatistics.InconsistentBlockCount = inconsistentBlocks;
                plcStatistics.OptimizedBlockCount = CountOptimizedBlocks(plc.Blocks);
                // Non-optimized blocks are the remainder: 10 blocks with 7 optimized give 3.
                plcStatistics.NonOptimizedBlockCount = plcStatistics.BlockCount - plcStatistics.OptimizedBlockCount;
                plcStatistics.UdtCount = CountTypes(plc.Types, out var inconsistentTypes);
                plcStatistics.InconsistentTypeCount = inconsistentTypes;
                plcStatistics.WatchTableCount = CountWatchTables(plc.WatchTables);

                // Status is matched by device item name only; when two stations contain PLCs of
                // the same name, both take the first matching status entry.
                var projectPlc = projectPlcs.FirstOrDefault(item => item.Name == plc.DeviceItemName);
                if (projectPlc != null)
                {
                    plcStatistics.HasSafety = projectPlc.HasSafety;
                    plcStatistics.IsLoggedOn = projectPlc.IsLoggedOn;
                    plcStatistics.HasPassword = projectPlc.HasPassword;
                }

                result.TagTableCount += plcStatistics.TagTableCount;
                result.TagCount += plcStatistics.TagCount;
                result.TagWithAddressCount += plcStatistics.TagWithAddressCount;
                result.BlockCount += plcStatistics.BlockCount;
                result.UdtCount += plcStatistics.UdtCount;
                result.WatchTableCount += plcStatistics.WatchTableCount;
                result.InconsistentBlockCount += plcStatistics.InconsistentBlockCount;
                result.InconsistentTypeCount += plcStatistics.InconsistentTypeCount;
                result.OptimizedBlockCount += plcStatistics.OptimizedBlockCount;
                result.NonOptimizedBlockCount += plcStatistics.NonOptimizedBlockCount;
                MergeCounts(result.TagsByDataType, plcStatistics.TagsByDataType);
                MergeCounts(result.BlocksByLanguage, plcStatistics.BlocksByLanguage);
                MergeCounts(result.BlocksByKind, plcStatistics.BlocksByKind);
                result.Plcs.Add(plcStatistics);
            }

            return result;
        }

        /// <summary>
        /// Recursive count over the node tree. A node counts once when its name is in matchingNames
        /// or, with countPositionedModules set, when its PositionNumber is above 0. Children are
        /// always visited, including those below a node that matched.
        /// </summary>
        private static int CountHardwareNodes(
            List<HardwareNodeInfo> nodes,
            HashSet<string> matchingNames,
            bool countPositionedModules)
        {
            var count = 0;
            foreach (var node in nodes)
            {
                // && binds before ||, so this reads (set given and contains the name) or
                // (positioned counting on and position above 0).
                var match = matchingNames != null && matchingNames.Contains(node.Name) ||
                    countPositionedModules && node.PositionNumber > 0;
                count += (match ? 1 : 0) + CountHardwareNodes(node.Children, matchingNames, countPositionedModules);
            }
            return count;
        }

        /// <summary>
        /// Counts items per key; null or blank keys are counted together under "not set" by
        /// AddCount.
        /// </summary>
        private static Dictionary<string, int> CountBy<T>(IEnumerable<T> items, Func<T, string> keySelector)
        {
            var counts = new Dictionary<string, int>();
            foreach (var item in items) AddCount(counts, keySelector(item));
            return counts;
        }

        private static void AddCount(Dictionary<string, int> counts, string key)
        {
            var normalized = string.IsNullOrWhiteSpace(key) ? "not set" : key;
            // TryGetValue leaves current at 0 for a new key, so the first occurrence stores 1 and
            // later ones add to it.
            counts.TryGetValue(normalized, out var current);
            counts[normalized] = current + 1;
        }

        /// <summary>
        /// Adds source counts into target key by key, starting new keys from 0. Example: target
        /// {Int: 2} merged with {Int: 3, Bool: 1} becomes {Int: 5, Bool: 1}.
        /// </summary>
        private static void MergeCounts(Dictionary<string, int> target, Dictionary<string, int> source)
        {
            foreach (var item in source)
            {
                target.TryGetValue(item.Key, out var current);
                target[item.Key] = current + item.Value;
            }
        }

        /// <summary>
        /// Counts tables in this group and in all nested groups; the overload taking
        /// SoftwareCounters is the one BuildSoftware uses for its log line.
        /// </summary>
        private static int CountTagTables(PlcTagTableGroupInfo group)
        {
            var count = group.TagTables.Count;
            foreach (var subgroup in group.Groups) count += CountTagTables(subgroup);
            return count;
        }

        /// <summary>
        /// Returns the total tag count and reports through withAddress how many tags have a
        /// non-blank logical address. byDataType may be null to skip per-type counting. Each
        /// recursive call returns its own withAddress, which is added here so nested totals roll
        /// up.
        /// </summary>
        private static int CountTags(
            PlcTagTableGroupInfo group,
            out int withAddress,
            Dictionary<string, int> byDataType)
        {
            var count = 0;
            withAddress = 0;
            foreach (var table in group.TagTables)
            {
                foreach (var tag in table.Tags)
                {
                    count += 1;
                    if (!string.IsNullOrWhiteSpace(tag.LogicalAddress)) withAddress += 1;
                    if (byDataType != null) AddCount(byDataType, tag.DataTypeName);
                }
            }
            foreach (var subgroup in group.Groups)
            {
                count += CountTags(subgroup, out var nestedWithAddress, byDataType);
                withAddress += nestedWithAddress;
            }
            return count;
        }

        /// <summary>
        /// inconsistent follows the same recursion as count, each level adding its subgroups'
        /// totals. byKind is optional; when both dictionaries are null the per-block loop is
        /// skipped entirely.
        /// </summary>
        private static int CountBlocks(
            PlcBlockGroupInfo group,
            out int inconsistent,
            Dictionary<string, int> byLanguage,
            Dictionary<string, int> byKind = null)
        {
            var count = group.Blocks.Count;
            inconsistent = group.Blocks.Count(block => !block.IsConsistent);
            if (byLanguage != null || byKind != null)
            {
                foreach (var block in group.Blocks)
                {
                    if (byLanguage != null) AddCount(byLanguage, block.ProgrammingLanguage);
                    if (byKind != null) AddCount(byKind, block.Kind);
                }
            }
            foreach (var subgroup in group.Groups)
            {
                count += CountBlocks(subgroup, out var nestedInconsistent, byLanguage, byKind);
                inconsistent += nestedInconsistent;
            }
            return count;
        }

        // Zählt alle Bausteine (rekursiv) mit optimiertem Speicherlayout.
        private static int CountOptimizedBlocks(PlcBlockGroupInfo group)
        {
            // IsOptimized was set by ToBlockInfo from MemoryLayout.Optimized, so any other memory
            // layout counts as not optimized.
            var count = group.Blocks.Count(block => block.IsOptimized);
            foreach (var subgroup in group.Groups) count += CountOptimizedBlocks(subgroup);
            return count;
        }

        private static int CountWatchTables(PlcWatchTableGroupInfo group)
        {
            var count = group.WatchTables.Count;
            foreach (var subgroup in group.Groups) count += CountWatchTables(subgroup);
            return count;
        }

        /// <summary>
        /// Returns the number of types in the whole tree and reports through inconsistent how many
        /// of them are not consistent, summed over all levels.
        /// </summary>
        private static int CountTypes(PlcTypeGroupInfo group, out int inconsistent)
        {
            var count = group.Types.Count;
            inconsistent = group.Types.Count(type => !type.IsConsistent);
            foreach (var subgroup in group.Groups)
            {
                count += CountTypes(subgroup, out var nestedInconsistent);
                inconsistent += nestedInconsistent;
            }
            return count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectInfo DoLoginSafety(string station, string plcName, string password)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            Siemens.Engineering.HW.DeviceItem? plcItem = null;
            // Only the device named station is searched, and the loop ends at it whether the PLC
            // was found or not.
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != station) continue;
                plcItem = FindPlcSoftwareItem(device.DeviceItems, plcName);
                break;
            }

            if (plcItem == null)
                throw new InvalidOperationException("PLC '" + plcName + "' not found in station '" + station + "'.");

            // GetService yields null for a PLC without safety administration, which is reported as
            // an error instead of a null dereference.
            var safety = plcItem.GetService<Siemens.Engineering.Safety.SafetyAdministration>()
                ?? throw new InvalidOperationException("PLC '" + plcName + "' has no safety administrator.");

            // Login is skipped when the PLC is already logged on, so a repeated call returns
            // normally without using the password again.
            if (!safety.IsLoggedOnToSafetyOfflineProgram)
            {
                // The login call takes a SecureString, so the plain password is copied into one
                // character by character.
                var secure = new System.Security.SecureString();
                foreach (var ch in password) secure.AppendChar(ch);
                safety.LoginToSafetyOfflineProgram(secure);
            }

            return ToProjectInfo(_project);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ProjectInfo DoLogoffSafety(string station, string plcName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            Siemens.Engineering.HW.DeviceItem? plcItem = null;
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != station) continue;
                plcItem = FindPlcSoftwareItem(device.DeviceItems, plcName);
                break;
            }

            if (plcItem == null)
                throw new InvalidOperationException("PLC '" + plcName + "' not found in station '" + station + "'.");

            var safety = plcItem.GetService<Siemens.Engineering.Safety.SafetyAdministration>()
                ?? throw new InvalidOperationException("PLC '" + plcName + "' has no safety administrator.");

            // Logoff happens only while logged on, so calling it twice in a row returns normally.
            if (safety.IsLoggedOnToSafetyOfflineProgram)
                safety.LogoffFromSafetyOfflineProgram();

            return ToProjectInfo(_project);
        }

        /// <summary>
        /// Depth-first; an item qualifies only when its name matches and its SoftwareContainer
        /// holds PlcSoftware, so a same-named item without PLC software is passed over and its
        /// children are searched.
        /// </summary>
        private static Siemens.Engineering.HW.DeviceItem? FindPlcSoftwareItem(
            Siemens.Engineering.HW.DeviceItemComposition items, string plcName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                if (item.Name == plcName)
                {
                    var software = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software;
                    if (software is Siemens.Engineering.SW.PlcSoftware)
                        return item;
                }
                var found = FindPlcSoftwareItem(item.DeviceItems, plcName);
                if (found != null) return found;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private CompileResultInfo DoCompile()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new CompileResultInfo();
            foreach (var device in AllProjectDevices(_project))
            {
                // Starts one recursive compile walk at each top-level item; CollectPlcCompile
                // descends through all levels below it.
                foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                    CollectPlcCompile(item, result);
            }
            return result;
        }

        /// <summary>
        /// Compiles each PLC software found in the item tree and appends one PlcCompileInfo per
        /// PLC, adding its error and warning counts to the overall totals.
        /// </summary>
        private static void CollectPlcCompile(Siemens.Engineering.HW.DeviceItem item, CompileResultInfo result)
        {
            var plc = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software
                as Siemens.Engineering.SW.PlcSoftware;
            if (plc != null)
            {
                var info = new PlcCompileInfo { Name = item.Name };
                try
                {
                    var compiled = plc.GetService<Siemens.Engineering.Compiler.ICompilable>()?.Compile();
                    if (compiled != null)
                    {
                        info.State = compiled.State.ToString();
                        info.ErrorCount = compiled.ErrorCount;
                        info.WarningCount = compiled.WarningCount;
                        CollectCompilerMessages(compiled.Messages, info.Messages);
                    }
                    else
                        info.Error = "Compile() returned no result.";
                }
                catch (Exception exception)
                {
                    // A compile exception is stored in this PLC's Error and its counts are left
                    // unset, so the walk goes on with the remaining PLCs.
                    info.Error = exception.Message;
                }
                result.Plcs.Add(info);
                result.ErrorCount += info.ErrorCount;
                result.WarningCount += info.WarningCount;
            }
            // Children are visited even below a PLC item, so nested PLC software is compiled too.
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
                CollectPlcCompile(child, result);
        }

        /// <summary>
        /// Flattens the message tree depth-first into at most 100 lines. Children are collected
        /// before their parent is looked at, and only leaves with a description are added, prefixed
        /// with their path when one is set. A grouping message with two leaf children therefore
        /// adds the two leaves and not itself.
        /// </summary>
        private static void CollectCompilerMessages(
            Siemens.Engineering.Compiler.CompilerResultMessageComposition messages, List<string> sink)
        {
            foreach (Siemens.Engineering.Compiler.CompilerResultMessage message in messages)
            {
                // Stops the remaining siblings once 100 lines are stored; the second limit check
                // below covers a leaf reached right after a child call filled the list.
                if (sink.Count >= 100) return;
                CollectCompilerMessages(message.Messages, sink);
                // Leaf message = the actual diagnostic; inner nodes are grouping paths/references.
                if (sink.Count < 100 && message.Messages.Count == 0 && !string.IsNullOrWhiteSpace(message.Description))
                    sink.Add(string.IsNullOrWhiteSpace(message.Path)
                        ? message.Description
                        : message.Path + ": " + message.Description);
            }
        }

        // Targeted compile variants: PlcSoftware root, one block, or one
        // PLC data type — each compiled via its own ICompilable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcCompileInfo DoCompilePlcSoftware(string plcName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            // FindPlcSoftware returns the software of the first item, in device order, whose name
            // equals plcName and which holds PLC software.
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            return RunPlcSoftwareCompile(plc, plcName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcCompileInfo DoCompilePlcBlock(string plcName, int blockNumber, string blockName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var block = FindPlcBlock(plc.BlockGroup, blockNumber, blockName)
                ?? throw new InvalidOperationException("Block '" + blockName + "' (#" + blockNumber + ") not found in '" + plcName + "'.");
            // The result is labelled with PLC and block name joined by " / ", using the block's
            // own stored name.
            return RunBlockCompile(block, plcName + " / " + block.Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcCompileInfo DoCompilePlcType(string plcName, string[] folderPath, string typeName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var path = folderPath ?? Array.Empty<string>();
            var folder = FindTypeGroup(plc.TypeGroup, path)
                ?? throw new InvalidOperationException("UDT folder not found in '" + plcName + "': " + string.Join(" / ", path));
            // The type name is compared ignoring case, unlike the block lookup, which needs an
            // exact name together with the number.
            var type = folder.Types.FirstOrDefault(t =>
                    string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("UDT '" + typeName + "' not found in '" + plcName + "': " + string.Join(" / ", path) + ".");
            return RunTypeCompile(type, plcName + " / " + type.Name);
        }

        /// <summary>
        /// Shared by the three targeted compile helpers. A null result, whether the object offers
        /// no ICompilable service or Compile returns nothing, becomes an Error text instead of
        /// counts.
        /// </summary>
        private static PlcCompileInfo MapCompileResult(Siemens.Engineering.Compiler.CompilerResult? compiled, string name)
        {
            var info = new PlcCompileInfo { Name = name };
            if (compiled != null)
            {
                info.State = compiled.State.ToString();
                info.ErrorCount = compiled.ErrorCount;
                info.WarningCount = compiled.WarningCount;
                CollectCompilerMessages(compiled.Messages, info.Messages);
            }
            else
                info.Error = "Compile service not available for this object.";
            return info;
        }

        private static PlcCompileInfo RunPlcSoftwareCompile(Siemens.Engineering.SW.PlcSoftware plcSoftware, string name)
        {
            // Any exception from compiling becomes an entry holding only Name and Error, so
            // callers always receive a PlcCompileInfo; RunBlockCompile and RunTypeCompile below
            // handle failures the same way.
            try
            {
                var compiled = plcSoftware.GetService<Siemens.Engineering.Compiler.ICompilable>()?.Compile();
                return MapCompileResult(compiled, name);
            }
            catch (Exception exception)
            {
                return new PlcCompileInfo { Name = name, Error = exception.Message };
            }
        }

        private static PlcCompileInfo RunBlockCompile(Siemens.Engineering.SW.Blocks.PlcBlock block, string name)
        {
            try
            {
                var compiled = block.GetService<Siemens.Engineering.Compiler.ICompilable>()?.Compile();
                return MapCompileResult(compiled, name);
            }
            catch (Exception exception)
            {
                return new PlcCompileInfo { Name = name, Error = exception.Message };
            }
        }

        private static PlcCompileInfo RunTypeCompile(Siemens.Engineering.SW.Types.PlcType type, string name)
        {
            try
            {
                var compiled = type.GetService<Siemens.Engineering.Compiler.ICompilable>()?.Compile();
                return MapCompileResult(compiled, name);
            }
            catch (Exception exception)
            {
                return new PlcCompileInfo { Name = name, Error = exception.Message };
            }
        }

        // Every Device in the project, including devices inside device groups.
        // UngroupedDevicesGroup and DeviceGroups are only read when the Project type
        // exposes them.
        private static readonly Lazy<bool> HasDeviceGroups = new Lazy<bool>(() =>
        {
            // Both properties must exist on the Project type; if either is missing,
            // AllProjectDevices and FindProjectDevice read only project.Devices. The check runs
            // once, on first use, and is shared by all instances.
            var projectType = typeof(Siemens.Engineering.Project);
            return projectType.GetProperty("UngroupedDevicesGroup") != null
                && projectType.GetProperty("DeviceGroups") != null;
        });

        /// <summary>
        /// Merges root devices, ungrouped devices and devices in nested groups, keeping the first
        /// device for each name. Names are compared case-sensitively, so "PLC" and "plc" are both
        /// kept, while a device reachable in several places is listed once. The name-based lookups
        /// in this class search this list.
        /// </summary>
        private static List<Siemens.Engineering.HW.Device> AllProjectDevices(Siemens.Engineering.Project project)
        {
            var result = new List<Siemens.Engineering.HW.Device>();
            var seenNames = new HashSet<string>();
            foreach (var device in project.Devices)
            {
                if (seenNames.Add(device.Name)) result.Add(device);
            }
            if (HasDeviceGroups.Value)
            {
                foreach (var device in project.UngroupedDevicesGroup.Devices)
                {
                    if (seenNames.Add(device.Name)) result.Add(device);
                }
                foreach (var group in project.DeviceGroups)
                    AddGroupDevices(group, result, seenNames);
            }
            return result;
        }

        /// <summary>
        /// Recurses only into DeviceUserGroup children; a group of any other kind contributes just
        /// its own devices.
        /// </summary>
        private static void AddGroupDevices(Siemens.Engineering.HW.DeviceGroup group,
            List<Siemens.Engineering.HW.Device> devices, HashSet<string> seenNames)
        {
            foreach (var device in group.Devices)
            {
                if (seenNames.Add(device.Name)) devices.Add(device);
            }
            if (group is Siemens.Engineering.HW.DeviceUserGroup userGroup)
            {
                foreach (var subGroup in userGroup.Groups)
                    AddGroupDevices(subGroup, devices, seenNames);
            }
        }

        /// <summary>
        /// Copies every device into a DeviceInfo holding a full recursive tree of HardwareNodeInfo;
        /// null names and type identifiers become empty strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<DeviceInfo> DoGetHardware()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<DeviceInfo>();
            foreach (var device in AllProjectDevices(_project))
            {
                var dtoDevice = new DeviceInfo
                {
                    Name = device.Name ?? string.Empty,
                    TypeIdentifier = device.TypeIdentifier ?? string.Empty,
                };
                foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                    dtoDevice.Items.Add(ToHardwareNodeInfo(item));
                result.Add(dtoDevice);
            }
            return result;
        }

        private static HardwareNodeInfo ToHardwareNodeInfo(Siemens.Engineering.HW.DeviceItem item)
        {
            var node = new HardwareNodeInfo
            {
                Name = item.Name ?? string.Empty,
                TypeIdentifier = item.TypeIdentifier ?? string.Empty,
                PositionNumber = item.PositionNumber,
                IsPlugged = item.IsPlugged,
                OrderNumber = TryGetAttribute(item, "OrderNumber"),
            };
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
                node.Children.Add(ToHardwareNodeInfo(child));
            return node;
        }

        public List<DeviceControllerInfo> GetDeviceControllers()
        {
            return _worker.Invoke(() => DoGetDeviceControllers());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<DeviceControllerInfo> DoGetDeviceControllers()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<DeviceControllerInfo>();
            foreach (var device in AllProjectDevices(_project))
            {
                var deviceType = StripDeviceTypePrefix(device.TypeIdentifier);
                var hwId = TryGetDeviceHwId(device);
                var controllerNames = GetControllerNames(device);
                // A device without controllers still gets one row with an empty ControllerName, so
                // every device appears at least once; a device with two PLC items gets two rows.
                if (controllerNames.Count == 0)
                {
                    result.Add(new DeviceControllerInfo { Station = device.Name, ControllerName = string.Empty, Type = deviceType, HwId = hwId });
                }
                else
                {
                    foreach (var ctrlName in controllerNames)
                        result.Add(new DeviceControllerInfo { Station = device.Name, ControllerName = ctrlName, Type = deviceType, HwId = hwId });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first hardware identifier of the device cast to int, or null when there is
        /// none or reading the collection fails.
        /// </summary>
        private static int? TryGetDeviceHwId(Siemens.Engineering.HW.Device device)
        {
            try
            {
                foreach (Siemens.Engineering.HW.HwIdentifier id in device.HwIdentifiers)
                    return (int)id.Identifier;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the names of all items holding PLC software in depth-first order. Only when
        /// there are none does it fall back to the first top-level item that has children, so a
        /// device without PLC software yields at most one name and one without nested items yields
        /// none.
        /// </summary>
        private static List<string> GetControllerNames(Siemens.Engineering.HW.Device device)
        {
            var result = new List<string>();
            CollectPlcSoftwareNames(device.DeviceItems, result);
            if (result.Count == 0)
            {
                // No PlcSoftware: take the first top-level DeviceItem with nested items
                foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                {
                    if (item.DeviceItems.Count > 0)
                    {
                        result.Add(item.Name);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The search continues below a PLC item as well, so nested PLC software adds further
        /// names.
        /// </summary>
        private static void CollectPlcSoftwareNames(
            IEnumerable<Siemens.Engineering.HW.DeviceItem> items, List<string> result)
        {
            foreach (var item in items)
            {
                if (GetPlcSoftware(item) != null)
                    result.Add(item.Name);
                CollectPlcSoftwareNames(item.DeviceItems, result);
            }
        }

        public bool SetControllerName(string deviceName, string controllerName, string newControllerName)
        {
            return _worker.Invoke(() => DoSetControllerName(deviceName, controllerName, newControllerName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetControllerName(string deviceName, string controllerName, string newControllerName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var device = AllProjectDevices(_project)
                .FirstOrDefault(d => d.Name == deviceName)
                ?? throw new InvalidOperationException("Device not found: '" + deviceName + "'");

            if (string.IsNullOrWhiteSpace(newControllerName))
                throw new ArgumentException("New controller name must not be empty.");

            // FindControllerItem accepts every name GetControllerNames can report, so a
            // ControllerName from GetDeviceControllers can be passed back here unchanged.
            var item = FindControllerItem(device, controllerName)
                ?? throw new InvalidOperationException("Controller not found in '" + deviceName + "': '" + controllerName + "'");

            item.SetAttribute("Name", newControllerName);
            return true;
        }

        public NameConsolidationResult ConsolidateNames(string mode)
        {
            return _worker.Invoke(() => DoConsolidateNames(mode));
        }

        /// <summary>
        /// Aligns each station name with its single controller name. "station" keeps the device
        /// name and renames the controller; "controller" keeps the controller name and renames the
        /// device. Devices with zero or several controller names are counted as skipped; devices
        /// whose names already agree are neither renamed nor skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private NameConsolidationResult DoConsolidateNames(string mode)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            bool stationIsGroundTruth;
            switch (mode)
            {
                case "station": stationIsGroundTruth = true; break;
                case "controller": stationIsGroundTruth = false; break;
                default: throw new ArgumentException("mode must be 'station' or 'controller'.");
            }

            var errors = new List<string>();
            int renamed = 0;
            int skipped = 0;

            foreach (var device in AllProjectDevices(_project))
            {
                var controllerNames = GetControllerNames(device);
                if (controllerNames.Count == 0 || controllerNames.Count > 1)
                {
                    // Adds the number of controller names but at least 1: a device without
                    // controllers adds 1, one with three PLC items adds 3.
                    skipped += Math.Max(controllerNames.Count, 1);
                    continue;
                }

                var stationName = device.Name;
                var controllerName = controllerNames[0];
                if (stationName == controllerName) continue;

                // A failed rename is recorded with the station name and the loop continues, so one
                // error does not stop the later devices.
                try
                {
                    if (stationIsGroundTruth)
                    {
                        var item = FindControllerItem(device, controllerName)
                            ?? throw new InvalidOperationException("Controller not found in '" + stationName + "': '" + controllerName + "'");
                        item.SetAttribute("Name", stationName);
                    }
                    else
                    {
                        // The device list was built before the loop started, so renaming a device
                        // here does not change which devices are visited.
                        device.SetAttribute("Name", controllerName);
                    }
                    renamed += 1;
                }
                catch (Exception exception)
                {
                    errors.Add(stationName + ": " + exception.Message);
                }
            }

            return new NameConsolidationResult { Renamed = renamed, Skipped = skipped, Errors = errors.ToArray() };
        }

        private static Siemens.Engineering.HW.DeviceItem? FindControllerItem(Siemens.Engineering.HW.Device device, string name)
        {
            // First: items hosting PlcSoftware …
            var found = FindPlcItemByName(device.DeviceItems, name);
            if (found != null) return found;
            // … then fall back to a top-level item whose name matches and that has nested items.
            foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
            {
                // Any top-level item with this name and nested items qualifies here, not only the
                // first item with children that GetControllerNames would report.
                if (item.Name == name && item.DeviceItems.Count > 0) return item;
            }
            return null;
        }

        /// <summary>
        /// Depth-first; the first item whose name matches and which holds PLC software is returned.
        /// </summary>
        private static Siemens.Engineering.HW.DeviceItem? FindPlcItemByName(
            IEnumerable<Siemens.Engineering.HW.DeviceItem> items, string name)
        {
            foreach (var item in items)
            {
                if (item.Name == name && GetPlcSoftware(item) != null)
                    return item;
                var found = FindPlcItemByName(item.DeviceItems, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Null when the item has no SoftwareContainer or when the container holds software of
        /// another kind.
        /// </summary>
        private static Siemens.Engineering.SW.PlcSoftware? GetPlcSoftware(
            Siemens.Engineering.HW.DeviceItem item)
        {
            return item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software
                as Siemens.Engineering.SW.PlcSoftware;
        }

        /// <summary>
        /// Both a null attribute value and any exception from GetAttribute come back as null.
        /// </summary>
        private static string? TryGetAttribute(Siemens.Engineering.HW.DeviceItem item, string name)
        {
            try { return item.GetAttribute(name)?.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Full tree for every PLC: tag tables, blocks, types and watch tables in one walk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<PlcSoftwareInfo> DoGetSoftware() => BuildSoftware(SoftwareSection.All);

        // Explorer tree: block groups only (no tag tables / types / watch tables).
        private List<PlcSoftwareInfo> DoGetSoftwareExplorer() => BuildSoftware(SoftwareSection.Explorer);

        // Block groups of exactly one PLC software, identified by device item name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcSoftwareInfo DoGetSoftwareExplorerPlc(string plcName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            // DeviceItemName echoes the requested name; only Blocks is filled, and the other trees
            // stay at their PlcSoftwareInfo defaults.
            return new PlcSoftwareInfo
            {
                DeviceItemName = plcName,
                Blocks = ToBlockGroupInfo(plc.BlockGroup),
            };
        }

        // One block only, identified by number and name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcBlockInfo DoGetSoftwareExplorerBlock(string plcName, int blockNumber, string blockName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var block = FindPlcBlock(plc.BlockGroup, blockNumber, blockName)
                ?? throw new InvalidOperationException("Block '" + blockName + "' (#" + blockNumber + ") not found in '" + plcName + "'.");
            return ToBlockInfo(block);
        }

        // Block group tree of one folder, addressed by its path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcBlockGroupInfo DoGetSoftwareExplorerFolder(string plcName, string[] folderPath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var path = folderPath ?? Array.Empty<string>();
            // An empty path returns the PLC's root block group; each path element descends one
            // level by folder name, ignoring case.
            var folder = FindBlockFolder(plc.BlockGroup, path)
                ?? throw new InvalidOperationException("Block folder '" + string.Join(" / ", path) + "' not found in '" + plcName + "'.");
            return ToBlockGroupInfo(folder);
        }

        private List<PlcSoftwareInfo> DoGetSoftwareTagTables() => BuildSoftware(SoftwareSection.TagTables);

        // Tag table tree of exactly one PLC software, identified by its device item name —
        // the same identifier GetSoftware reports as DeviceItemName.
        private PlcSoftwareInfo DoGetSoftwareTagTablesPlc(string plcName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            return new PlcSoftwareInfo
            {
                DeviceItemName = plcName,
                TagTables = ToTagTableGroupInfo(plc.TagTableGroup),
            };
        }

        private List<PlcSoftwareInfo> DoGetSoftwareTypes() => BuildSoftware(SoftwareSection.Types);

        // UDT type tree of one folder below PlcSoftware.TypeGroup, addressed by its path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcTypeGroupInfo DoGetSoftwareTypesFolder(string plcName, string[] folderPath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var path = folderPath ?? Array.Empty<string>();
            var folder = FindTypeGroup(plc.TypeGroup, path)
                ?? throw new InvalidOperationException("UDT folder '" + string.Join(" / ", path) + "' not found in '" + plcName + "'.");
            return ToTypeGroupInfo(folder);
        }

        private List<PlcSoftwareInfo> DoGetSoftwareWatchTables() => BuildSoftware(SoftwareSection.WatchTables);

        // Watch table tree of one folder below PlcSoftware.WatchAndForceTableGroup,
        // addressed by its path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlcWatchTableGroupInfo DoGetSoftwareWatchTablesFolder(string plcName, string[] folderPath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var path = folderPath ?? Array.Empty<string>();
            var folder = FindWatchTableGroup(plc.WatchAndForceTableGroup, path)
                ?? throw new InvalidOperationException("Watch table folder '" + string.Join(" / ", path) + "' not found in '" + plcName + "'.");
            return ToWatchTableGroupInfo(folder);
        }

        // SoftwareSection.All reads every subtree; a specific section (TagTables, Types,
        // WatchTables or Explorer) reads only that subtree.
        private List<PlcSoftwareInfo> BuildSoftware(SoftwareSection section)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            // The stopwatch and counters only feed the log line below; they have no effect on the
            // returned list.
            var stopwatch = Stopwatch.StartNew();
            var result = new List<PlcSoftwareInfo>();
            var counters = new SoftwareCounters();
            foreach (var device in AllProjectDevices(_project))
            {
                counters.Devices += 1;
                // Each top-level item starts a recursive search, so PLC software nested below any
                // module is found.
                foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                    FindPlcSoftware(item, result, section, counters);
            }
            stopwatch.Stop();
            Logger.Info("software section=" + section + " ms=" + stopwatch.ElapsedMilliseconds + " "
                + "devices=" + counters.Devices + " items=" + counters.Items + " plcs=" + counters.Plcs + " "
                + "tagTables=" + counters.TagTables + " tags=" + counters.Tags + " blocks=" + counters.Blocks + " "
                + "types=" + counters.Types + " watchTables=" + counters.WatchTables);
            return result;
        }

        /// <summary>
        /// Counts every visited item and, for each item holding PLC software, adds one
        /// PlcSoftwareInfo with the subtrees the section asks for; subtrees not requested stay at
        /// their defaults. The walk continues into children after a PLC item. The instance overload
        /// taking only a name is the lookup used by the single-PLC methods.
        /// </summary>
        private static void FindPlcSoftware(
            Siemens.Engineering.HW.DeviceItem item,
            List<PlcSoftwareInfo> result,
            SoftwareSection section,
            SoftwareCounters counters)
        {
            counters.Items += 1;
            var software = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software;
            if (software is Siemens.Engineering.SW.PlcSoftware plc)
            {
                counters.Plcs += 1;
                var info = new PlcSoftwareInfo { DeviceItemName = item.Name };
                if (section == SoftwareSection.All || section == SoftwareSection.TagTables)
                {
                    info.TagTables = ToTagTableGroupInfo(plc.TagTableGroup);
                    // Counting runs over the model tree just built, so no second pass over the
                    // engineering objects is needed.
                    CountTagTables(info.TagTables, counters);
                }
                if (section == SoftwareSection.All || section == SoftwareSection.Explorer)
                {
                    info.Blocks = ToBlockGroupInfo(plc.BlockGroup);
                    CountBlocks(info.Blocks, counters);
                }
                if (section == SoftwareSection.All || section == SoftwareSection.Types)
                {
                    info.Types = ToTypeGroupInfo(plc.TypeGroup);
                    CountTypes(info.Types, counters);
                }
                if (section == SoftwareSection.All || section == SoftwareSection.WatchTables)
                {
                    info.WatchTables = ToWatchTableGroupInfo(plc.WatchAndForceTableGroup);
                    CountWatchTables(info.WatchTables, counters);
                }
                result.Add(info);
            }
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
                FindPlcSoftware(child, result, section, counters);
        }

        /// <summary>
        /// Adds one per table and each table's tag count at every level of the group tree.
        /// </summary>
        private static void CountTagTables(PlcTagTableGroupInfo group, SoftwareCounters counters)
        {
            foreach (var table in group.TagTables)
            {
                counters.TagTables += 1;
                counters.Tags += table.Tags.Count;
            }
            foreach (var child in group.Groups) CountTagTables(child, counters);
        }

        private static void CountBlocks(PlcBlockGroupInfo group, SoftwareCounters counters)
        {
            counters.Blocks += group.Blocks.Count;
            foreach (var child in group.Groups) CountBlocks(child, counters);
        }

        private static void CountTypes(PlcTypeGroupInfo group, SoftwareCounters counters)
        {
            counters.Types += group.Types.Count;
            foreach (var child in group.Groups) CountTypes(child, counters);
        }

        private static void CountWatchTables(PlcWatchTableGroupInfo group, SoftwareCounters counters)
        {
            counters.WatchTables += group.WatchTables.Count;
            foreach (var child in group.Groups) CountWatchTables(child, counters);
        }

        /// <summary>
        /// Copies the group recursively; each tag keeps its name, data type name and logical
        /// address, and the tag list is built into a List when the table is copied.
        /// </summary>
        private static PlcTagTableGroupInfo ToTagTableGroupInfo(Siemens.Engineering.SW.Tags.PlcTagTableGroup group)
        {
            var result = new PlcTagTableGroupInfo { Name = group.Name };
            foreach (var tagTable in group.TagTables)
            {
                result.TagTables.Add(new PlcTagTableInfo
                {
                    Name = tagTable.Name,
                    IsDefault = tagTable.IsDefault,
                    Tags = tagTable.Tags.Select(t => new PlcTagInfo
                    {
                        Name = t.Name,
                        DataTypeName = t.DataTypeName,
                        LogicalAddress = t.LogicalAddress,
                    }).ToList(),
                });
            }
            foreach (var subGroup in group.Groups)
                result.Groups.Add(ToTagTableGroupInfo(subGroup));
            return result;
        }

        /// <summary>
        /// Only watch table names are copied; the tables' contents are not read.
        /// </summary>
        private static PlcWatchTableGroupInfo ToWatchTableGroupInfo(
            Siemens.Engineering.SW.WatchAndForceTables.PlcWatchAndForceTableGroup group)
        {
            var result = new PlcWatchTableGroupInfo { Name = group.Name };
            foreach (var watchTable in group.WatchTables)
                result.WatchTables.Add(new PlcWatchTableInfo { Name = watchTable.Name });
            foreach (var subGroup in group.Groups)
                result.Groups.Add(ToWatchTableGroupInfo(subGroup));
            return result;
        }

        private static PlcBlockGroupInfo ToBlockGroupInfo(Siemens.Engineering.SW.Blocks.PlcBlockGroup group)
        {
            var result = new PlcBlockGroupInfo { Name = group.Name };
            foreach (var block in group.Blocks)
                result.Blocks.Add(ToBlockInfo(block));
            foreach (var subGroup in group.Groups)
                result.Groups.Add(ToBlockGroupInfo(subGroup));
            return result;
        }

        /// <summary>
        /// IsOptimized is true only for MemoryLayout.Optimized; any other layout reads as not
        /// optimized.
        /// </summary>
        private static PlcBlockInfo ToBlockInfo(Siemens.Engineering.SW.Blocks.PlcBlock block)
        {
            return new PlcBlockInfo
            {
                Name = block.Name,
                Number = block.Number,
                ProgrammingLanguage = block.ProgrammingLanguage.ToString(),
                IsConsistent = block.IsConsistent,
                Kind = ToBlockKind(block),
                IsOptimized = block.MemoryLayout == Siemens.Engineering.SW.Blocks.MemoryLayout.Optimized,
            };
        }

        /// <summary>
        /// Known block classes map to short codes; any other block type reports its runtime class
        /// name, so grouping by kind still gets a key.
        /// </summary>
        private static string ToBlockKind(Siemens.Engineering.SW.Blocks.PlcBlock block)
        {
            if (block is Siemens.Engineering.SW.Blocks.DataBlock) return "DB";
            if (block is Siemens.Engineering.SW.Blocks.FB) return "FB";
            if (block is Siemens.Engineering.SW.Blocks.FC) return "FC";
            if (block is Siemens.Engineering.SW.Blocks.OB) return "OB";
            return block.GetType().Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoUpdatePlcBlock(
            string plcName,
            string blockName,
            int blockNumber,
            string? name,
            int? newNumber,
            bool? optimized)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            // null leaves the name as it is, but an empty or blank string is rejected; a given
            // name is trimmed before it is stored, so " Main " becomes "Main".
            if (name != null && string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Block name must not be empty.");
            // Zero is accepted, while -1 throws before any lookup or change.
            if (newNumber.HasValue && newNumber.Value < 0) throw new ArgumentException("Block number must be zero or positive.");

            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var block = FindPlcBlock(plc.BlockGroup, blockNumber, blockName)
                ?? throw new InvalidOperationException("Block '" + blockName + "' (#" + blockNumber + ") not found in '" + plcName + "'.");

            // Changes apply in the order name, memory layout, number; if a later assignment
            // throws, the earlier ones stay applied.
            if (name != null) block.Name = name.Trim();
            if (optimized.HasValue)
                block.MemoryLayout = optimized.Value
                    ? Siemens.Engineering.SW.Blocks.MemoryLayout.Optimized
                    : Siemens.Engineering.SW.Blocks.MemoryLayout.Standard;
            if (newNumber.HasValue)
            {
                // AutoNumber must be off before a manual Number assignment takes effect.
                if (block.AutoNumber) block.AutoNumber = false;
                block.Number = newNumber.Value;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImportPlcBlockSdResult DoImportPlcBlockSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");
            // File existence is checked before the project is searched, so a missing file is
            // reported even for an unknown PLC.
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("XML source file not found: " + filePath);

            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindBlockFolder(plc.BlockGroup, path)
                ?? throw new InvalidOperationException("Block folder not found in '" + plcName + "': " + string.Join(" / ", path));

            // The file is imported into the addressed folder with the Override option; exceptions
            // from the import are not caught here.
            var imported = folder.Blocks.Import(new System.IO.FileInfo(filePath), Siemens.Engineering.ImportOptions.Override);
            var blocks = new List<PlcBlockInfo>();
            // A null import result counts as no blocks, giving Ok true with ImportedBlockCount 0.
            if (imported != null)
            {
                foreach (var block in imported)
                    blocks.Add(ToBlockInfo(block));
            }

            return new ImportPlcBlockSdResult
            {
                Ok = true,
                ImportedBlockCount = blocks.Count,
                ImportedBlocks = blocks,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoExportPlcBlockSource(
            string plcName,
            string blockName,
            int blockNumber,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");

            // The directory is created before the PLC and block are looked up, so a failed lookup
            // can still leave a new empty directory behind.
            var directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var block = FindPlcBlock(plc.BlockGroup, blockNumber, blockName)
                ?? throw new InvalidOperationException("Block '" + blockName + "' (#" + blockNumber + ") not found in '" + plcName + "'.");

            block.Export(new System.IO.FileInfo(filePath), Siemens.Engineering.ExportOptions.WithDefaults);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ExportPlcBlockSdResult DoExportPlcBlockSd(
            string plcName,
            string blockName,
            int blockNumber,
            string targetDirectory)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(targetDirectory)) throw new ArgumentException("targetDirectory must not be empty.");

            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var block = FindPlcBlock(plc.BlockGroup, blockNumber, blockName)
                ?? throw new InvalidOperationException("Block '" + blockName + "' (#" + blockNumber + ") not found in '" + plcName + "'.");

            System.IO.Directory.CreateDirectory(targetDirectory);
            // The block's name is used as the base file name; any state other than Success throws,
            // with up to five messages from the result appended.
            var result = block.ExportAsDocuments(new System.IO.DirectoryInfo(targetDirectory), block.Name);
            if (result == null || result.State != Siemens.Engineering.SW.DocumentResultState.Success)
            {
                throw new InvalidOperationException(
                    "SIMATIC SD export of '" + block.Name + "' failed." +
                    FormatDocumentMessages(result?.Messages));
            }

            var files = new List<string>();
            // Only files with the two expected names are reported, and only if they exist after
            // the export.
            var dclPath = System.IO.Path.Combine(targetDirectory, block.Name + ".s7dcl");
            if (System.IO.File.Exists(dclPath)) files.Add(dclPath);
            var resPath = System.IO.Path.Combine(targetDirectory, block.Name + ".s7res");
            if (System.IO.File.Exists(resPath)) files.Add(resPath);

            return new ExportPlcBlockSdResult { Ok = true, ExportedFiles = files };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImportPlcBlockSdResult DoImportPlcBlockSd(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");

            // The .s7dcl declaration and its .s7res resource share folder and base name.
            var fullPath = System.IO.Path.GetFullPath(filePath);
            var directoryPath = System.IO.Path.GetDirectoryName(fullPath);
            // GetFileNameWithoutExtension drops only the last extension: "Pump.s7res" gives
            // "Pump", and "Pump.v1" gives "Pump" as well.
            var baseName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            var dclPath = System.IO.Path.Combine(directoryPath ?? string.Empty, baseName + ".s7dcl");
            // Only the declaration file has to exist; the matching .s7res file is not checked
            // here.
            if (!System.IO.File.Exists(dclPath))
                throw new ArgumentException("SIMATIC SD declaration file not found: " + dclPath);

            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindBlockFolder(plc.BlockGroup, path)
                ?? throw new InvalidOperationException("Block folder not found in '" + plcName + "': " + string.Join(" / ", path));

            // ImportFromDocuments receives the folder and the base name, not the file itself, and
            // overrides what already exists.
            var importResult = folder.Blocks.ImportFromDocuments(
                new System.IO.DirectoryInfo(directoryPath), baseName,
                Siemens.Engineering.SW.ImportDocumentOptions.Override);
            // Anything but Success throws, with up to five result messages appended to the
            // exception text.
            if (importResult == null || importResult.State != Siemens.Engineering.SW.DocumentResultState.Success)
            {
                throw new InvalidOperationException(
                    "SIMATIC SD import of '" + baseName + "' failed." +
                    FormatDocumentMessages(importResult?.Messages));
            }

            var blocks = new List<PlcBlockInfo>();
            if (importResult.ImportedPlcBlocks != null)
            {
                foreach (var block in importResult.ImportedPlcBlocks)
                    blocks.Add(ToBlockInfo(block));
            }
            return new ImportPlcBlockSdResult
            {
                Ok = true,
                ImportedBlockCount = blocks.Count,
                ImportedBlocks = blocks,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImportPlcTagTableSourceResult DoImportPlcTagTableSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("XML source file not found: " + filePath);

            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindTagTableGroup(plc.TagTableGroup, path)
                ?? throw new InvalidOperationException("Tag table folder not found in '" + plcName + "': " + string.Join(" / ", path));

            // Tables are imported into the addressed folder; a null import result counts as 0
            // tables.
            var imported = folder.TagTables.Import(new System.IO.FileInfo(filePath), Siemens.Engineering.ImportOptions.Override);
            return new ImportPlcTagTableSourceResult
            {
                Ok = true,
                ImportedTagTableCount = imported?.Count ?? 0,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoExportPlcTagTable(
            string plcName,
            string[] folderPath,
            string tableName,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("tableName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");

            var directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindTagTableGroup(plc.TagTableGroup, path)
                ?? throw new InvalidOperationException("Tag table folder not found in '" + plcName + "': " + string.Join(" / ", path));
            // The table name is compared ignoring case, and only the addressed folder is searched,
            // not its subfolders.
            var tagTable = folder.TagTables.FirstOrDefault(t =>
                    string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Tag table '" + tableName + "' not found in '" + plcName + "': " + string.Join(" / ", path) + ".");
            tagTable.Export(new System.IO.FileInfo(filePath), Siemens.Engineering.ExportOptions.WithDefaults);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImportPlcTypeSourceResult DoImportPlcTypeSource(
            string plcName,
            string[] folderPath,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("XML source file not found: " + filePath);

            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindTypeGroup(plc.TypeGroup, path)
                ?? throw new InvalidOperationException("UDT folder not found in '" + plcName + "': " + string.Join(" / ", path));

            // Types are imported into the addressed folder; a null import result counts as 0
            // types.
            var imported = folder.Types.Import(new System.IO.FileInfo(filePath), Siemens.Engineering.ImportOptions.Override);
            return new ImportPlcTypeSourceResult
            {
                Ok = true,
                ImportedTypeCount = imported?.Count ?? 0,
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoExportPlcType(
            string plcName,
            string[] folderPath,
            string typeName,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(typeName)) throw new ArgumentException("typeName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");

            var directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindTypeGroup(plc.TypeGroup, path)
                ?? throw new InvalidOperationException("UDT folder not found in '" + plcName + "': " + string.Join(" / ", path));
            // The type name is compared ignoring case, and only the addressed folder is searched,
            // not its subfolders.
            var plcType = folder.Types.FirstOrDefault(t =>
                    string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("UDT '" + typeName + "' not found in '" + plcName + "': " + string.Join(" / ", path) + ".");
            plcType.Export(new System.IO.FileInfo(filePath), Siemens.Engineering.ExportOptions.WithDefaults);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImportPlcWatchTableSourceResult DoImportPlcWatchTableSource(
            string plcName,
            string[] folderPath,
            string filePath,
            string version)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("Source file not found: " + filePath);

            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindWatchTableGroup(plc.WatchAndForceTableGroup, path)
                ?? throw new InvalidOperationException("Watch table folder not found in '" + plcName + "': " + string.Join(" / ", path));

            string importPath = filePath;
            string? tempXmlPath = null;
            try
            {
                // A .csv or .tag source, compared ignoring case, is converted to XML by
                // WatchTableXmlWriter with the file name without extension as table name and
                // version passed through; any other extension is imported directly.
                var extension = System.IO.Path.GetExtension(filePath);
                if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".tag", StringComparison.OrdinalIgnoreCase))
                {
                    var csvText = System.IO.File.ReadAllText(filePath);
                    var tableName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    var xmlText = WatchTableXmlWriter.BuildWatchTableXml(version, tableName, csvText);
                    // A fresh GUID in the temporary file name keeps separate imports from writing
                    // to the same file.
                    tempXmlPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tia-watch-" + Guid.NewGuid().ToString("N") + ".xml");
                    System.IO.File.WriteAllText(tempXmlPath, xmlText);
                    importPath = tempXmlPath;
                }

                var imported = folder.WatchTables.Import(new System.IO.FileInfo(importPath), Siemens.Engineering.ImportOptions.Override);
                return new ImportPlcWatchTableSourceResult
                {
                    Ok = true,
                    ImportedWatchTableCount = imported?.Count ?? 0,
                };
            }
            finally
            {
                // The finally block removes the temporary XML whether the import succeeded or
                // threw; a failing delete is swallowed, so it cannot replace the import's own
                // result or exception.
                if (tempXmlPath != null)
                {
                    try { System.IO.File.Delete(tempXmlPath); } catch { }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoExportPlcWatchTable(
            string plcName,
            string[] folderPath,
            string tableName,
            string filePath)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            if (string.IsNullOrWhiteSpace(plcName)) throw new ArgumentException("plcName must not be empty.");
            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("tableName must not be empty.");
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath must not be empty.");

            var directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            var path = folderPath ?? Array.Empty<string>();
            var plc = FindPlcSoftware(plcName)
                ?? throw new InvalidOperationException("PLC software not found: '" + plcName + "'");
            var folder = FindWatchTableGroup(plc.WatchAndForceTableGroup, path)
                ?? throw new InvalidOperationException("Watch table folder not found in '" + plcName + "': " + string.Join(" / ", path));
            // The table name is compared ignoring case, and only the addressed folder is searched,
            // not its subfolders.
            var watchTable = folder.WatchTables.FirstOrDefault(t =>
                    string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Watch table '" + tableName + "' not found in '" + plcName + "': " + string.Join(" / ", path) + ".");
            watchTable.Export(new System.IO.FileInfo(filePath), Siemens.Engineering.ExportOptions.WithDefaults);
            return true;
        }

        /// <summary>
        /// Joins at most the first five messages, skipping blank ones, as " (a; b)" ready to append
        /// to an error text; no usable message gives an empty string. Example: seven messages with
        /// the third blank give four texts.
        /// </summary>
        private static string FormatDocumentMessages(Siemens.Engineering.SW.DocumentResultMessageComposition? messages)
        {
            if (messages == null || messages.Count == 0) return string.Empty;
            const int max = 5;
            var parts = new List<string>();
            var count = Math.Min(messages.Count, max);
            for (int i = 0; i < count; i++)
            {
                var message = messages[i].Message;
                if (!string.IsNullOrWhiteSpace(message)) parts.Add(message);
            }
            return parts.Count == 0 ? string.Empty : " (" + string.Join("; ", parts) + ")";
        }

        /// <summary>
        /// Walks one group level per path element, matching names ignoring case. An empty path
        /// returns root; a blank element or an unknown name returns null. Example: "Motors",
        /// "Pumps" goes root, Motors, Pumps.
        /// </summary>
        private static Siemens.Engineering.SW.Blocks.PlcBlockGroup? FindBlockFolder(
            Siemens.Engineering.SW.Blocks.PlcBlockGroup root,
            IEnumerable<string> path)
        {
            var cursor = root;
            foreach (var name in path)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                var next = cursor.Groups.FirstOrDefault(group =>
                    string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
                if (next == null) return null;
                cursor = next;
            }
            return cursor;
        }

        /// <summary>
        /// Same walk as FindBlockFolder, over tag table groups: an empty path returns root, a blank
        /// or unknown element returns null.
        /// </summary>
        private static Siemens.Engineering.SW.Tags.PlcTagTableGroup? FindTagTableGroup(
            Siemens.Engineering.SW.Tags.PlcTagTableGroup root,
            IEnumerable<string> path)
        {
            var cursor = root;
            foreach (var name in path)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                var next = cursor.Groups.FirstOrDefault(group =>
                    string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
                if (next == null) return null;
                cursor = next;
            }
            return cursor;
        }

        /// <summary>
        /// Same walk as FindBlockFolder, over type groups: an empty path returns root, a blank or
        /// unknown element returns null.
        /// </summary>
        private static Siemens.Engineering.SW.Types.PlcTypeGroup? FindTypeGroup(
            Siemens.Engineering.SW.Types.PlcTypeGroup root,
            IEnumerable<string> path)
        {
            var cursor = root;
            foreach (var name in path)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                var next = cursor.Groups.FirstOrDefault(group =>
                    string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
                if (next == null) return null;
                cursor = next;
            }
            return cursor;
        }

        /// <summary>
        /// Same walk as FindBlockFolder, over watch table groups: an empty path returns root, a
        /// blank or unknown element returns null.
        /// </summary>
        private static Siemens.Engineering.SW.WatchAndForceTables.PlcWatchAndForceTableGroup? FindWatchTableGroup(
            Siemens.Engineering.SW.WatchAndForceTables.PlcWatchAndForceTableGroup root,
            IEnumerable<string> path)
        {
            var cursor = root;
            foreach (var name in path)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                var next = cursor.Groups.FirstOrDefault(group =>
                    string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
                if (next == null) return null;
                cursor = next;
            }
            return cursor;
        }

        /// <summary>
        /// Returns the PlcSoftware of the first item, depth-first within each device, whose name
        /// equals plcName; same-named items without PLC software are passed over. Every caller
        /// checks _project before calling.
        /// </summary>
        private Siemens.Engineering.SW.PlcSoftware? FindPlcSoftware(string plcName)
        {
            foreach (var device in AllProjectDevices(_project))
            {
                foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                {
                    var found = TryFindPlcSoftware(item, plcName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// An item's own software is checked before its children, so an outer PLC item wins over a
        /// nested one of the same name.
        /// </summary>
        private static Siemens.Engineering.SW.PlcSoftware? TryFindPlcSoftware(
            Siemens.Engineering.HW.DeviceItem item, string plcName)
        {
            var software = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software;
            if (software is Siemens.Engineering.SW.PlcSoftware plc && item.Name == plcName) return plc;
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
            {
                var found = TryFindPlcSoftware(child, plcName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Number-only variant: first block with this number in the group itself, then in its user
        /// subgroups depth-first.
        /// </summary>
        private static Siemens.Engineering.SW.Blocks.PlcBlock? FindPlcBlock(
            Siemens.Engineering.SW.Blocks.PlcBlockGroup group, int number)
        {
            foreach (Siemens.Engineering.SW.Blocks.PlcBlock block in group.Blocks)
            {
                if (block.Number == number) return block;
            }
            // The explicit loop type casts each Groups entry to PlcBlockUserGroup for the
            // recursive call.
            foreach (Siemens.Engineering.SW.Blocks.PlcBlockUserGroup child in group.Groups)
            {
                var found = FindPlcBlock(child, number);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Both the number and the exact, case-sensitive name must match; blocks in the group are
        /// checked before its subgroups.
        /// </summary>
        private static Siemens.Engineering.SW.Blocks.PlcBlock? FindPlcBlock(
            Siemens.Engineering.SW.Blocks.PlcBlockGroup group, int number, string name)
        {
            foreach (Siemens.Engineering.SW.Blocks.PlcBlock block in group.Blocks)
            {
                if (block.Number == number && block.Name == name) return block;
            }
            foreach (Siemens.Engineering.SW.Blocks.PlcBlockUserGroup child in group.Groups)
            {
                var found = FindPlcBlock(child, number, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Copies type names and consistency flags recursively; nothing else about a type is read.
        /// </summary>
        private static PlcTypeGroupInfo ToTypeGroupInfo(Siemens.Engineering.SW.Types.PlcTypeGroup group)
        {
            var result = new PlcTypeGroupInfo { Name = group.Name };
            foreach (var type in group.Types)
                result.Types.Add(new PlcTypeInfo { Name = type.Name, IsConsistent = type.IsConsistent });
            foreach (var subGroup in group.Groups)
                result.Groups.Add(ToTypeGroupInfo(subGroup));
            return result;
        }

        /// <summary>
        /// Name, path and modified flag are read unguarded, so a failure there throws out of this
        /// method; each later block of properties has its own try and is left at its defaults when
        /// reading fails.
        /// </summary>
        private static ProjectInfo ToProjectInfo(Siemens.Engineering.Project project)
        {
            var info = new ProjectInfo
            {
                Name = project.Name,
                Path = project.Path.FullName,
                IsModified = project.IsModified,
            };

            try
            {
                info.FileName = project.Path.Name;
                // Path is a FileInfo, whose Length throws when the file is missing; the catch
                // keeps FileName, which was set just before.
                info.FileSizeBytes = project.Path.Length;
            }
            catch (Exception) { }

            try
            {
                info.Author = project.Author;
                info.Comment = ToPlainText(project.Comment);
                info.Copyright = project.Copyright;
                info.Family = project.Family;
                info.Version = project.Version;
                info.IsPrimary = project.IsPrimary;
                // A size of 0 or less and the default DateTime become null, so an unknown value is
                // not shown as 0 or as year 1.
                info.SizeKb = project.Size > 0 ? project.Size : (long?)null;
                info.Created = project.CreationTime != default(DateTime) ? project.CreationTime : (DateTime?)null;
                info.LastModified = project.LastModified != default(DateTime) ? project.LastModified : (DateTime?)null;
                info.LastModifiedBy = project.LastModifiedBy;
            }
            catch (Exception) { }

            try
            {
                // Each language contributes its culture's text, for example "en-US"; a null
                // language or culture is skipped.
                var languages = project.LanguageSettings?.Languages;
                if (languages != null)
                {
                    foreach (var lang in languages)
                    {
                        var culture = lang?.Culture;
                        if (culture != null) info.Languages.Add(culture.ToString());
                    }
                }
            }
            catch (Exception) { }

            try
            {
                foreach (var product in project.UsedProducts)
                    info.UsedProducts.Add(new UsedProductInfo { Name = product.Name, Version = product.Version });
            }
            catch (Exception) { }

            try
            {
                var entriesAll = new List<HistoryEntryInfo>();
                foreach (var entry in project.HistoryEntries)
                    entriesAll.Add(new HistoryEntryInfo { DateTime = entry.DateTime, Text = entry.Text });
                // History is sorted newest first and cut to the 20 most recent entries.
                info.History = entriesAll.OrderByDescending(e => e.DateTime).Take(20).ToList();
            }
            catch (Exception) { }

            try
            {
                // DeviceCount counts the de-duplicated devices; PlcCount is the number of PLC
                // software items found anywhere below them.
                var devices = AllProjectDevices(project);
                info.DeviceCount = devices.Count;
                foreach (var device in devices)
                {
                    foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
                        CollectPlcSoftwareStatus(device.Name, item, info.Plcs);
                }
                info.PlcCount = info.Plcs.Count;
            }
            catch (Exception) { }

            return info;
        }

        /// <summary>
        /// Depth-first; every PLC item found records the station name handed down from
        /// ToProjectInfo.
        /// </summary>
        private static void CollectPlcSoftwareStatus(
            string station, Siemens.Engineering.HW.DeviceItem item, List<PlcSoftwareStatusInfo> result)
        {
            var software = item.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software;
            if (software is Siemens.Engineering.SW.PlcSoftware)
                result.Add(ToPlcSoftwareStatusInfo(station, item));
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
                CollectPlcSoftwareStatus(station, child, result);
        }

        /// <summary>
        /// HasSafety is set only when the SafetyAdministration service exists; a failure while
        /// reading it stores the message in Error and keeps the fields read so far.
        /// </summary>
        private static PlcSoftwareStatusInfo ToPlcSoftwareStatusInfo(
            string station, Siemens.Engineering.HW.DeviceItem item)
        {
            var info = new PlcSoftwareStatusInfo { Name = item.Name, Station = station };
            try
            {
                var safety = item.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
                if (safety != null)
                {
                    info.HasSafety = true;
                    info.IsLoggedOn = safety.IsLoggedOnToSafetyOfflineProgram;
                    info.HasPassword = safety.IsSafetyOfflineProgramPasswordSet;
                    // Each null-conditional step leaves SafetySystemVersion null when the settings
                    // or the version attribute are missing.
                    info.SafetySystemVersion = safety.Settings?.SafetySystemVersion?.Value;
                }
            }
            catch (Exception exception) { info.Error = exception.Message; }
            return info;
        }

        /// <summary>
        /// Returns the first non-blank text in the items' order, or null when there is none.
        /// </summary>
        private static string? ToPlainText(Siemens.Engineering.MultilingualText? text)
        {
            if (text?.Items == null) return null;
            foreach (Siemens.Engineering.MultilingualTextItem item in text.Items)
            {
                if (!string.IsNullOrWhiteSpace(item.Text)) return item.Text;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ProfinetInterfaceInfo> DoGetProfinetInterfaces()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<ProfinetInterfaceInfo>();
            foreach (var device in AllProjectDevices(_project))
                CollectProfinetInterfaces(device.Name, StripDeviceTypePrefix(device.TypeIdentifier), device.DeviceItems, result);
            return result;
        }

        /// <summary>
        /// Removes a leading "System:Device." with a case-sensitive comparison: "System:Device.X"
        /// gives "X". Null, empty and other values are returned unchanged.
        /// </summary>
        private static string StripDeviceTypePrefix(string typeIdentifier)
        {
            if (string.IsNullOrEmpty(typeIdentifier)) return typeIdentifier;
            const string prefix = "System:Device.";
            return typeIdentifier.StartsWith(prefix, StringComparison.Ordinal)
                ? typeIdentifier.Substring(prefix.Length)
                : typeIdentifier;
        }

        /// <summary>
        /// Emits one row per Ethernet node on each Ethernet interface found anywhere in the item
        /// tree, then recurses into every item's children.
        /// </summary>
        private static void CollectProfinetInterfaces(
            string deviceName, string deviceType, Siemens.Engineering.HW.DeviceItemComposition items,
            List<ProfinetInterfaceInfo> result)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null && ni.InterfaceType == Siemens.Engineering.HW.NetType.Ethernet)
                {
                    string? pnDeviceNumber = null;
                    // PN device number and IO controller come from the first connector that offers
                    // each, and every node of this interface shares them.
                    string? ioControllerName = null;
                    try
                    {
                        foreach (Siemens.Engineering.HW.IoConnector conn in ni.IoConnectors)
                        {
                            // A connector whose attribute is missing returns null, so the next
                            // connector is tried.
                            if (pnDeviceNumber == null)
                                pnDeviceNumber = TryGetIoConnectorAttribute(conn, "PnDeviceNumber");
                            var ioSystem = conn.ConnectedToIoSystem;
                            if (ioSystem != null && ioControllerName == null)
                                ioControllerName = ResolveIoControllerDeviceName(ioSystem);
                        }
                    }
                    catch (Exception) { }

                    foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                    {
                        // Only Ethernet nodes are listed; other node types on the same interface
                        // are skipped.
                        if (node.NodeType != Siemens.Engineering.HW.NetType.Ethernet) continue;
                        var address = TryGetNodeAttribute(node, "Address");
                        // UseRouter compares the attribute's text with "True", so a missing or
                        // unreadable attribute reads as false. Without a connector number, the
                        // last address octet is reported instead: an address ending in ".17" gives
                        // "17".
                        result.Add(new ProfinetInterfaceInfo
                        {
                            DeviceName = deviceName,
                            DeviceType = deviceType,
                            InterfaceName = item.Name,
                            NodeName = node.Name,
                            SubnetName = node.ConnectedSubnet?.Name,
                            IpAddress = address,
                            SubnetMask = TryGetNodeAttribute(node, "SubnetMask"),
                            RouterAddress = TryGetNodeAttribute(node, "RouterAddress"),
                            UseRouter = TryGetNodeAttribute(node, "UseRouter") == "True",
                            PnDeviceNumber = pnDeviceNumber ?? LastIpOctet(address),
                            PnDeviceName = TryGetNodeAttribute(node, "PnDeviceName"),
                            IoControllerName = ioControllerName,
                        });
                    }
                }
                CollectProfinetInterfaces(deviceName, deviceType, item.DeviceItems, result);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ProfibusNodeInfo> DoGetProfibusNodes()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<ProfibusNodeInfo>();
            foreach (var device in AllProjectDevices(_project))
                CollectProfibusNodes(device.Name, StripDeviceTypePrefix(device.TypeIdentifier), device.DeviceItems, result);
            return result;
        }

        /// <summary>
        /// Same walk as the PROFINET one but for PROFIBUS interfaces. Every readable node attribute
        /// is copied by FillAttributeDump, and when the node sits on a segment, that segment's
        /// attributes are copied as well.
        /// </summary>
        private static void CollectProfibusNodes(
            string deviceName, string deviceType, Siemens.Engineering.HW.DeviceItemComposition items,
            List<ProfibusNodeInfo> result)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null && ni.InterfaceType == Siemens.Engineering.HW.NetType.Profibus)
                {
                    string? ioControllerName = null;
                    try
                    {
                        foreach (Siemens.Engineering.HW.IoConnector conn in ni.IoConnectors)
                        {
                            var ioSystem = conn.ConnectedToIoSystem;
                            if (ioSystem != null && ioControllerName == null)
                                ioControllerName = ResolveIoControllerDeviceName(ioSystem);
                        }
                    }
                    catch (Exception) { }

                    foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                    {
                        if (node.NodeType != Siemens.Engineering.HW.NetType.Profibus) continue;
                        var nodeInfo = new ProfibusNodeInfo
                        {
                            DeviceName = deviceName,
                            DeviceType = deviceType,
                            InterfaceName = item.Name,
                            NodeName = node.Name,
                            SubnetName = node.ConnectedSubnet?.Name,
                            IoControllerName = ioControllerName,
                        };
                        FillAttributeDump(node, nodeInfo.Attributes, nodeInfo.Writable);
                        // Address comes from the dump: a missing attribute gives null, an
                        // unreadable one an empty string.
                        nodeInfo.Address = nodeInfo.Attributes.TryGetValue("Address", out var addr) ? addr : null;
                        var seg = node.ConnectedSubnet;
                        if (seg != null) FillAttributeDump(seg, nodeInfo.SubnetAttributes, nodeInfo.SubnetWritable);
                        result.Add(nodeInfo);
                    }
                }
                CollectProfibusNodes(deviceName, deviceType, item.DeviceItems, result);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<AsiNodeInfo> DoGetAsiNodes()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<AsiNodeInfo>();
            foreach (var device in AllProjectDevices(_project))
                CollectAsiNodes(device.Name, StripDeviceTypePrefix(device.TypeIdentifier), device.DeviceItems, result);
            return result;
        }

        /// <summary>
        /// Same walk as CollectProfibusNodes, filtered to AS-i interfaces and AS-i nodes, with the
        /// same attribute dumps for node and segment.
        /// </summary>
        private static void CollectAsiNodes(
            string deviceName, string deviceType, Siemens.Engineering.HW.DeviceItemComposition items,
            List<AsiNodeInfo> result)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null && ni.InterfaceType == Siemens.Engineering.HW.NetType.Asi)
                {
                    string? ioControllerName = null;
                    try
                    {
                        foreach (Siemens.Engineering.HW.IoConnector conn in ni.IoConnectors)
                        {
                            var ioSystem = conn.ConnectedToIoSystem;
                            if (ioSystem != null && ioControllerName == null)
                                ioControllerName = ResolveIoControllerDeviceName(ioSystem);
                        }
                    }
                    catch (Exception) { }

                    foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                    {
                        if (node.NodeType != Siemens.Engineering.HW.NetType.Asi) continue;
                        var nodeInfo = new AsiNodeInfo
                        {
                            DeviceName = deviceName,
                            DeviceType = deviceType,
                            InterfaceName = item.Name,
                            NodeName = node.Name,
                            SubnetName = node.ConnectedSubnet?.Name,
                            IoControllerName = ioControllerName,
                        };
                        FillAttributeDump(node, nodeInfo.Attributes, nodeInfo.Writable);
                        nodeInfo.Address = nodeInfo.Attributes.TryGetValue("Address", out var addr) ? addr : null;
                        var seg = node.ConnectedSubnet;
                        if (seg != null) FillAttributeDump(seg, nodeInfo.SubnetAttributes, nodeInfo.SubnetWritable);
                        result.Add(nodeInfo);
                    }
                }
                CollectAsiNodes(deviceName, deviceType, item.DeviceItems, result);
            }
        }

        // Enumerates an EngineeringObject's attributes generically: every attribute the
        // object reports (except name/type/subnet identity) with its current value and
        // whether it is settable.
        private static void FillAttributeDump(
            Siemens.Engineering.IEngineeringObject obj,
            Dictionary<string, string> values,
            Dictionary<string, bool>? writable)
        {
            try
            {
                foreach (var info in obj.GetAttributeInfos())
                {
                    // Name, NodeType and ConnectedSubnet are left out; the row reports them
                    // through NodeName, the type filter and SubnetName.
                    if (info.Name == "Name" || info.Name == "NodeType" || info.Name == "ConnectedSubnet") continue;
                    var mode = info.AccessMode.ToString();
                    // AccessMode is compared by its text; anything other than "ReadOnly" and
                    // "None" counts as writable.
                    writable[info.Name] = mode != "ReadOnly" && mode != "None";
                    // A value that cannot be read is stored as an empty string so the attribute
                    // still appears; a failure while listing attributes keeps what was collected
                    // so far.
                    try { values[info.Name] = obj.GetAttribute(info.Name)?.ToString() ?? string.Empty; }
                    catch (Exception) { values[info.Name] = string.Empty; }
                }
            }
            catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetProfibusAttribute(string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var node = FindProfibusNode(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("PROFIBUS node not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            // With onSubnet set but no connected segment, this throws before any conversion is
            // tried.
            Siemens.Engineering.IEngineeringObject target = onSubnet
                ? (node.ConnectedSubnet ?? throw new InvalidOperationException("Node '" + nodeName + "' has no connected PROFIBUS segment; cannot set segment attribute '" + attribute + "'."))
                : (Siemens.Engineering.IEngineeringObject)node;
            var kind = onSubnet ? "segment" : "node";
            // A null from ConvertAttributeValue means the attribute name does not exist on the
            // chosen target.
            var converted = ConvertAttributeValue(target, attribute, value, kind)
                ?? throw new InvalidOperationException("Attribute '" + attribute + "' does not exist on this " + kind + ".");
            target.SetAttribute(attribute, converted);
            return true;
        }

        // Converts the string value to one of the attribute's supported types. Throws for
        // read-only attributes or unconvertible values; returns null if the attribute does
        // not exist.
        private static object? ConvertAttributeValue(
            Siemens.Engineering.IEngineeringObject obj, string attribute, string value, string kind)
        {
            foreach (var info in obj.GetAttributeInfos())
            {
                if (info.Name != attribute) continue;
                var mode = info.AccessMode.ToString();
                if (mode == "ReadOnly" || mode == "None")
                    throw new InvalidOperationException("Attribute '" + attribute + "' is read-only on this " + kind + ".");
                // Supported types are tried in their listed order and the first successful
                // invariant-culture conversion wins; "1.5" fails for an Int32 converter and is
                // then tried against the next type.
                foreach (var type in info.SupportedTypes)
                {
                    try { return System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value); }
                    catch (Exception) { }
                }
                throw new ArgumentException("Value '" + value + "' cannot be converted to attribute '" + attribute + "' on this " + kind + ".");
            }
            return null;
        }

        /// <summary>
        /// Only the device with this exact name is searched, and only PROFIBUS nodes on an item
        /// named interfaceName can match.
        /// </summary>
        private Siemens.Engineering.HW.Node? FindProfibusNode(string deviceName, string interfaceName, string nodeName)
        {
            if (_project == null) return null;
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != deviceName) continue;
                {
                    var node = FindProfibusNodeInItems(device.DeviceItems, interfaceName, nodeName);
                    if (node != null) return node;
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetAsiAttribute(string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var node = FindAsiNode(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("AS-i node not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            Siemens.Engineering.IEngineeringObject target = onSubnet
                ? (node.ConnectedSubnet ?? throw new InvalidOperationException("Node '" + nodeName + "' has no connected AS-i segment; cannot set segment attribute '" + attribute + "'."))
                : (Siemens.Engineering.IEngineeringObject)node;
            var kind = onSubnet ? "segment" : "node";
            var converted = ConvertAttributeValue(target, attribute, value, kind)
                ?? throw new InvalidOperationException("Attribute '" + attribute + "' does not exist on this " + kind + ".");
            target.SetAttribute(attribute, converted);
            return true;
        }

        /// <summary>
        /// Only the device with this exact name is searched, and only AS-i nodes on an item named
        /// interfaceName can match.
        /// </summary>
        private Siemens.Engineering.HW.Node? FindAsiNode(string deviceName, string interfaceName, string nodeName)
        {
            if (_project == null) return null;
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != deviceName) continue;
                {
                    var node = FindAsiNodeInItems(device.DeviceItems, interfaceName, nodeName);
                    if (node != null) return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Nodes must be of PROFIBUS type and match by name on an item named interfaceName; every
        /// item's children are searched after it.
        /// </summary>
        private static Siemens.Engineering.HW.Node? FindProfibusNodeInItems(
            Siemens.Engineering.HW.DeviceItemComposition items, string interfaceName, string nodeName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                if (item.Name == interfaceName)
                {
                    var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                    if (ni != null)
                    {
                        foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                        {
                            if (node.NodeType == Siemens.Engineering.HW.NetType.Profibus && node.Name == nodeName)
                                return node;
                        }
                    }
                }
                var found = FindProfibusNodeInItems(item.DeviceItems, interfaceName, nodeName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Nodes must be of AS-i type and match by name on an item named interfaceName; every
        /// item's children are searched after it.
        /// </summary>
        private static Siemens.Engineering.HW.Node? FindAsiNodeInItems(
            Siemens.Engineering.HW.DeviceItemComposition items, string interfaceName, string nodeName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                if (item.Name == interfaceName)
                {
                    var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                    if (ni != null)
                    {
                        foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                        {
                            if (node.NodeType == Siemens.Engineering.HW.NetType.Asi && node.Name == nodeName)
                                return node;
                        }
                    }
                }
                var found = FindAsiNodeInItems(item.DeviceItems, interfaceName, nodeName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Both a null value and any exception from GetAttribute come back as null.
        /// </summary>
        private static string? TryGetIoConnectorAttribute(Siemens.Engineering.HW.IoConnector conn, string name)
        {
            try { return conn.GetAttribute(name)?.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>Resolves the Device that hosts the IoController of the given IoSystem.
        /// Walks up the Parent chain until reaching a Device (the station hosting the controller).
        /// Returns null if the chain is broken or nothing is found.</summary>
        private static Siemens.Engineering.HW.Device? ResolveIoControllerDevice(Siemens.Engineering.HW.IoSystem ioSystem)
        {
            try
            {
                // IoSystem.Parent = IoController
                var ioController = ioSystem.Parent as Siemens.Engineering.HW.IoController;
                if (ioController == null) return null;

                // IoController.Parent = NetworkInterface
                var netIface = ioController.Parent as Siemens.Engineering.HW.Features.NetworkInterface;
                if (netIface == null) return null;

                // NetworkInterface.OwnedBy = the DeviceItem that owns this interface
                Siemens.Engineering.IEngineeringObject cursor = netIface.OwnedBy;
                if (cursor == null) return null;

                // Walk up until reaching a Device instance (max depth safety: 20 hops).
                // This uses the same limit of 20 hops as WalkUpToDeviceName. Any exception along
                // the chain yields null instead of an error.
                for (int i = 0; cursor != null && i < 20; i++)
                {
                    if (cursor is Siemens.Engineering.HW.Device device)
                        return device;
                    if (cursor is Siemens.Engineering.HW.DeviceItem deviceItem)
                        cursor = deviceItem.Parent;
                    else
                        cursor = cursor.GetType().GetProperty("Parent")?.GetValue(cursor) as Siemens.Engineering.IEngineeringObject;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reports the station name; ResolveIoControllerName below reports the controller item name
        /// instead.
        /// </summary>
        private static string? ResolveIoControllerDeviceName(Siemens.Engineering.HW.IoSystem ioSystem)
            => ResolveIoControllerDevice(ioSystem)?.Name;

        /// <summary>
        /// Prefers the first name from GetControllerNames for the controller's station, which falls
        /// back to a top-level item name, and finally to the station name itself.
        /// </summary>
        private static string? ResolveIoControllerName(Siemens.Engineering.HW.IoSystem ioSystem)
        {
            var device = ResolveIoControllerDevice(ioSystem);
            if (device == null) return null;
            return GetControllerNames(device).FirstOrDefault() ?? device.Name;
        }

        /// <summary>
        /// Devices without a drive object are left out, so the list holds only drive stations.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<DriveInfo> DoGetDrives()
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var result = new List<DriveInfo>();
            foreach (var device in AllProjectDevices(_project))
            {
                var info = TryBuildDriveInfo(device);
                if (info != null) result.Add(info);
            }
            return result;
        }

        private bool DoSetDriveAddresses(
            string station,
            int? messageInStartAddress,
            int? messageOutStartAddress,
            int? messageInSafeStartAddress,
            int? messageOutSafeStartAddress,
            int? safeDestinationAddress)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var device = AllProjectDevices(_project).FirstOrDefault(d => d.Name == station)
                ?? throw new InvalidOperationException("Drive station not found: " + station);
            // Only the first drive object found in the station is edited.
            var driveObject = FindDriveObject(device.DeviceItems)
                ?? throw new InvalidOperationException("No drive found in station: " + station);

            Siemens.Engineering.MC.Drives.Telegram? standardTelegram = null;
            Siemens.Engineering.MC.Drives.Telegram? failsafeTelegram = null;
            // The first main telegram counts as the standard telegram and the first safety
            // telegram as the failsafe one; later ones are ignored, the same choice
            // FillDriveTelegrams makes when reading.
            foreach (Siemens.Engineering.MC.Drives.Telegram t in driveObject.Telegrams)
            {
                if (t.Type == Siemens.Engineering.MC.Drives.Enums.TelegramType.MainTelegram)
                    standardTelegram = standardTelegram ?? t;
                else if (t.Type == Siemens.Engineering.MC.Drives.Enums.TelegramType.SafetyTelegram)
                    failsafeTelegram = failsafeTelegram ?? t;
            }

            var errors = new List<string>();
            // Each requested change is attempted on its own; failures are collected and thrown
            // together at the end, while successful writes stay applied.
            ApplyStartAddress(standardTelegram, Siemens.Engineering.HW.AddressIoType.Input, messageInStartAddress, "Msg In", errors);
            ApplyStartAddress(standardTelegram, Siemens.Engineering.HW.AddressIoType.Output, messageOutStartAddress, "Msg Out", errors);
            ApplyStartAddress(failsafeTelegram, Siemens.Engineering.HW.AddressIoType.Input, messageInSafeStartAddress, "Msg In Safe", errors);
            ApplyStartAddress(failsafeTelegram, Siemens.Engineering.HW.AddressIoType.Output, messageOutSafeStartAddress, "Msg Out Safe", errors);

            if (safeDestinationAddress.HasValue)
            {
                if (failsafeTelegram == null)
                {
                    errors.Add("Safe dest addr: drive has no safety (failsafe) telegram");
                }
                else
                {
                    // A destination address requested for a drive without a safety telegram is
                    // reported as an error rather than ignored.
                    try { failsafeTelegram.SetAttribute("Failsafe_FDestinationAddress", (uint)safeDestinationAddress.Value); }
                    catch (Exception exception) { errors.Add("Safe dest addr: " + exception.Message); }
                }
            }

            if (errors.Count > 0)
                throw new InvalidOperationException("Failed to update drive addresses: " + string.Join("; ", errors));

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<SafetyChannelInfo> DoGetSafetyChannels(string? deviceName)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            var stopwatch = Stopwatch.StartNew();
            var result = new List<SafetyChannelInfo>();
            int scannedCards = 0;
            int scannedChannels = 0;
            int deviceCount = 0;

            if (deviceName != null)
            {
                // FindProjectDevice searches in the same order as AllProjectDevices without
                // building the full list, and returns the first device of that name.
                var device = FindProjectDevice(_project, deviceName);
                if (device != null)
                {
                    deviceCount = 1;
                    ScanDeviceSafetyChannels(device, result, ref scannedCards, ref scannedChannels);
                }
            }
            else
            {
                foreach (var device in AllProjectDevices(_project))
                {
                    deviceCount += 1;
                    ScanDeviceSafetyChannels(device, result, ref scannedCards, ref scannedChannels);
                }
            }

            stopwatch.Stop();
            // Logs elapsed time and scan counts; cards skipped through the cache are still counted
            // under cards.
            Logger.Info("safety scan ms=" + stopwatch.ElapsedMilliseconds + " "
                + "devices=" + deviceCount + " cards=" + scannedCards + " "
                + "channels=" + scannedChannels + " safetyChannels=" + result.Count + " "
                + "deviceFilter=" + (deviceName ?? "<all>"));
            return result;
        }

        /// <summary>
        /// Searches root devices, then ungrouped devices, then groups depth-first, the same order
        /// AllProjectDevices uses, so it finds the device that AllProjectDevices keeps for that
        /// name.
        /// </summary>
        private static Siemens.Engineering.HW.Device? FindProjectDevice(Siemens.Engineering.Project project, string deviceName)
        {
            foreach (var device in project.Devices)
            {
                if (device.Name == deviceName) return device;
            }
            if (HasDeviceGroups.Value)
            {
                foreach (var device in project.UngroupedDevicesGroup.Devices)
                {
                    if (device.Name == deviceName) return device;
                }
                foreach (var group in project.DeviceGroups)
                {
                    var found = FindGroupDevice(group, deviceName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private static Siemens.Engineering.HW.Device? FindGroupDevice(
            Siemens.Engineering.HW.DeviceGroup group, string deviceName)
        {
            foreach (var device in group.Devices)
            {
                if (device.Name == deviceName) return device;
            }
            if (group is Siemens.Engineering.HW.DeviceUserGroup userGroup)
            {
                foreach (var subGroup in userGroup.Groups)
                {
                    var found = FindGroupDevice(subGroup, deviceName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans top-level items and their direct children for safety channels. A key cached as
        /// false is skipped; the first card seen with a key decides its entry, and keys known to
        /// have safety channels are rescanned each time. Example: if the first card of type A has
        /// none, all later A cards are skipped, in every device.
        /// </summary>
        private void ScanDeviceSafetyChannels(
            Siemens.Engineering.HW.Device device,
            List<SafetyChannelInfo> result,
            ref int cardCount,
            ref int channelCount)
        {
            foreach (Siemens.Engineering.HW.DeviceItem card in device.DeviceItems)
            {
                cardCount += 1;
                // An empty TypeIdentifier falls back to the card name, so such cards are cached
                // per name instead of per type.
                var cardKey = string.IsNullOrEmpty(card.TypeIdentifier) ? card.Name : card.TypeIdentifier;
                bool cachedHasFailsafe;
                if (_cardTypeHasFailsafeCache.TryGetValue(cardKey, out cachedHasFailsafe) && !cachedHasFailsafe)
                    continue;
                var before = result.Count;
                CollectSafetyChannels(device, card, card.Channels, result, ref channelCount);
                foreach (Siemens.Engineering.HW.DeviceItem submodule in card.DeviceItems)
                    CollectSafetyChannels(device, card, submodule.Channels, result, ref channelCount);
                if (!_cardTypeHasFailsafeCache.ContainsKey(cardKey))
                    _cardTypeHasFailsafeCache[cardKey] = result.Count > before;
            }
        }

        private static void CollectSafetyChannels(
            Siemens.Engineering.HW.Device device,
            Siemens.Engineering.HW.DeviceItem card,
            Siemens.Engineering.HW.ChannelComposition channels,
            List<SafetyChannelInfo> result,
            ref int channelCount)
        {
            foreach (Siemens.Engineering.HW.Channel channel in channels)
            {
                channelCount += 1;
                object activated;
                try
                {
                    // Reading Failsafe_Activated decides whether a channel is a safety channel: a
                    // throw or a null value drops the channel.
                    activated = channel.GetAttribute("Failsafe_Activated");
                }
                catch
                {
                    continue;
                }
                if (activated == null) continue;

                var info = new SafetyChannelInfo
                {
                    DeviceName = device.Name,
                    DeviceType = StripSafetyTypePrefix(device.TypeIdentifier),
                    Slot = card.PositionNumber,
                    CardName = card.Name,
                    ChType = channel.Type.ToString(),
                    IoType = channel.IoType.ToString(),
                    Number = channel.Number,
                };
                // Active is true only for a boolean true; a value of any other type reads as
                // false.
                info.Active = activated is bool flag && flag;
                info.SensorEvaluation = ReadFailsafeInt(channel, "Failsafe_SensorEvaluation");
                info.SensorSupply = ReadFailsafeInt(channel, "Failsafe_SensorSupply");
                result.Add(info);
            }
        }

        /// <summary>
        /// Returns -1 when the attribute is missing, null, unreadable or not parseable as an
        /// integer from its text.
        /// </summary>
        private static int ReadFailsafeInt(Siemens.Engineering.HW.Channel channel, string attribute)
        {
            try
            {
                var value = channel.GetAttribute(attribute);
                if (value != null && int.TryParse(value.ToString(), out var parsed)) return parsed;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// "GSD:" is removed first, four characters: "GSD:ABC" gives "ABC"; any other value goes
        /// through StripDeviceTypePrefix.
        /// </summary>
        private static string StripSafetyTypePrefix(string typeIdentifier)
        {
            if (!string.IsNullOrEmpty(typeIdentifier) && typeIdentifier.StartsWith("GSD:", StringComparison.Ordinal))
                return typeIdentifier.Substring(4);
            return StripDeviceTypePrefix(typeIdentifier);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetSafetyChannel(
            string deviceName,
            string cardName,
            int slot,
            int number,
            string ioType,
            bool? active,
            int? sensorEvaluation,
            int? sensorSupply)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var device = AllProjectDevices(_project).FirstOrDefault(d => d.Name == deviceName)
                ?? throw new InvalidOperationException("Device not found: " + deviceName);
            // Channel lookup needs card name, slot, channel number and the IO type text as
            // GetSafetyChannels reports it.
            var channel = FindSafetyChannel(device, cardName, slot, number, ioType)
                ?? throw new InvalidOperationException("Safety channel not found: " + deviceName + " / " + cardName + " (slot " + slot + ") / ch " + number + " (" + ioType + ")");

            // Each requested write is attempted on its own and failures are joined into one
            // exception; the two integer attributes are written as ulong.
            var errors = new List<string>();
            if (active.HasValue)
            {
                try { channel.SetAttribute("Failsafe_Activated", active.Value); }
                catch (Exception exception) { errors.Add("Enabled: " + exception.Message); }
            }
            if (sensorEvaluation.HasValue)
            {
                try { channel.SetAttribute("Failsafe_SensorEvaluation", (ulong)sensorEvaluation.Value); }
                catch (Exception exception) { errors.Add("Evaluation: " + exception.Message); }
            }
            if (sensorSupply.HasValue)
            {
                try { channel.SetAttribute("Failsafe_SensorSupply", (ulong)sensorSupply.Value); }
                catch (Exception exception) { errors.Add("Supply: " + exception.Message); }
            }
            if (errors.Count > 0)
                throw new InvalidOperationException("Failed to update safety channel: " + string.Join("; ", errors));

            return true;
        }

        /// <summary>
        /// Card-level channels are searched before submodules, and the first submodule match wins;
        /// a card with matching name and slot but no such channel lets the search go on with later
        /// cards.
        /// </summary>
        private static Siemens.Engineering.HW.Channel? FindSafetyChannel(
            Siemens.Engineering.HW.Device device, string cardName, int slot, int number, string ioType)
        {
            foreach (Siemens.Engineering.HW.DeviceItem card in device.DeviceItems)
            {
                if (card.Name != cardName || card.PositionNumber != slot) continue;
                {
                    var match = MatchSafetyChannel(card.Channels, number, ioType);
                    if (match == null)
                    {
                        foreach (Siemens.Engineering.HW.DeviceItem submodule in card.DeviceItems)
                        {
                            match = MatchSafetyChannel(submodule.Channels, number, ioType);
                            if (match != null) break;
                        }
                    }
                    if (match != null) return match;
                }
            }
            return null;
        }

        private static Siemens.Engineering.HW.Channel? MatchSafetyChannel(
            Siemens.Engineering.HW.ChannelComposition channels, int number, string ioType)
        {
            foreach (Siemens.Engineering.HW.Channel channel in channels)
            {
                // IO type is compared by its enum text, case-sensitively, for example "Input".
                if (channel.Number == number && channel.IoType.ToString() == ioType) return channel;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<IoAddressInfo> DoGetIoAddresses(string? deviceName, int depth)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");
            // depth is clamped into 1 to 4: 0 becomes 1 and 9 becomes 4.
            if (depth < 1) depth = 1;
            else if (depth > 4) depth = 4;
            var result = new List<IoAddressInfo>();

            foreach (var device in AllProjectDevices(_project))
            {
                if (deviceName != null && device.Name != deviceName) continue;

                // The top-level items are copied into a list because they are walked twice for
                // coupler devices.
                var cards = new List<Siemens.Engineering.HW.DeviceItem>(device.DeviceItems);
                foreach (var card in cards)
                    CollectIoAddresses(device, card, card, 1, depth, result);

                // Coupler devices expose transfer areas; collect their partner
                // addresses as well.
                if (device.TypeIdentifier != null && device.TypeIdentifier.Contains("Coupler"))
                {
                    foreach (var card in cards)
                    {
                        CollectTransferAreaAddresses(device, card, result);
                        foreach (Siemens.Engineering.HW.DeviceItem child in card.DeviceItems)
                            CollectTransferAreaAddresses(device, child, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every address row carries the top-level card's name and slot, with Depth telling how far
        /// below the card it was found: the card itself is 1, its children 2, down to maxDepth.
        /// </summary>
        private static void CollectIoAddresses(
            Siemens.Engineering.HW.Device device,
            Siemens.Engineering.HW.DeviceItem card,
            Siemens.Engineering.HW.DeviceItem item,
            int depth,
            int maxDepth,
            List<IoAddressInfo> result)
        {
            foreach (Siemens.Engineering.HW.Address address in new List<Siemens.Engineering.HW.Address>(item.Addresses))
                AddIoAddress(device, card.Name, card.PositionNumber, depth, address, result);

            if (depth >= maxDepth) return;
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
                CollectIoAddresses(device, card, child, depth + 1, maxDepth, result);
        }

        /// <summary>
        /// Partner addresses of each transfer area are reported with the area's own name and
        /// position as card name and slot, always at depth 1. Items without a network interface, or
        /// whose lookup throws, add nothing.
        /// </summary>
        private static void CollectTransferAreaAddresses(
            Siemens.Engineering.HW.Device device,
            Siemens.Engineering.HW.DeviceItem item,
            List<IoAddressInfo> result)
        {
            Siemens.Engineering.HW.Features.NetworkInterface? ni;
            try { ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>(); }
            catch { return; }
            if (ni == null) return;
            foreach (Siemens.Engineering.HW.TransferArea area in ni.TransferAreas)
            {
                foreach (Siemens.Engineering.HW.Address address in area.PartnerAddresses)
                    AddIoAddress(device, area.Name, area.PositionNumber, 1, address, result);
            }
        }

        private static void AddIoAddress(
            Siemens.Engineering.HW.Device device,
            string cardName,
            int slot,
            int depth,
            Siemens.Engineering.HW.Address address,
            List<IoAddressInfo> result)
        {
            // Negative start addresses, and addresses whose start cannot be read, are not listed.
            try { if (address.StartAddress < 0) return; }
            catch { return; }

            var info = new IoAddressInfo
            {
                DeviceName = device.Name,
                DeviceType = StripSafetyTypePrefix(device.TypeIdentifier),
                Slot = slot,
                CardName = cardName,
                Depth = depth,
                StartAddr = address.StartAddress,
                EndAddr = address.StartAddress,
            };
            // Each optional field is read in its own try, so a missing attribute leaves only that
            // field at its default. PotentialGroup is read from the parent of the address's
            // parent.
            try { info.PotGroup = int.Parse(((Siemens.Engineering.IEngineeringInstance)address.Parent).Parent.GetAttribute("PotentialGroup").ToString()); } catch { }
            try { info.BitOffset = address.GetAttribute("BitOffset").ToString(); } catch { }
            // EndAddr from Length: Length 32 at start 100 gives 32 / 8 + 100 - 1 = 103. Integer
            // division drops the remainder, so Length 12 gives 100, and any Length below 8 leaves
            // EndAddr equal to StartAddr.
            try { info.Length = (int)address.GetAttribute("Length"); info.EndAddr = info.Length >= 8 ? (info.Length / 8) + info.StartAddr - 1 : info.StartAddr; } catch { }
            try { info.Type = address.GetAttribute("IoType").ToString(); } catch { }
            // The F destination address is read from the DeviceItem that owns the address, not
            // from the address itself.
            try { info.FDestAddr = ((Siemens.Engineering.HW.DeviceItem)address.Parent).GetAttribute("Failsafe_FDestinationAddress").ToString(); } catch { }
            result.Add(info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetIoAddress(
            string deviceName,
            string cardName,
            int slot,
            string ioType,
            int startAddress,
            int bitOffset,
            int? potentialGroup,
            int? newStartAddress,
            int? newBitOffset,
            int? fDestAddress)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var device = AllProjectDevices(_project).FirstOrDefault(d => d.Name == deviceName)
                ?? throw new InvalidOperationException("Device not found: " + deviceName);
            // The module address search runs first; transfer areas are searched only when it finds
            // nothing.
            var address = FindIoAddress(device, cardName, slot, ioType, startAddress, bitOffset)
                ?? FindIoTransferAreaAddress(device, cardName, slot, ioType, startAddress, bitOffset)
                ?? throw new InvalidOperationException(
                    "IO address not found: " + deviceName + " / " + cardName + " (slot " + slot + ") / " + ioType + " @ " + startAddress);

            var errors = new List<string>();
            if (potentialGroup.HasValue)
            {
                // The potential group is written on the parent of the address's parent, the same
                // object AddIoAddress reads it from.
                try { ((Siemens.Engineering.IEngineeringInstance)address.Parent).Parent.SetAttribute("PotentialGroup", (ulong)potentialGroup.Value); }
                catch (Exception exception) { errors.Add("Pot. group: " + exception.Message); }
            }
            if (newStartAddress.HasValue)
            {
                try { address.SetAttribute("StartAddress", newStartAddress.Value); }
                catch (Exception exception) { errors.Add("Start addr: " + exception.Message); }
            }
            if (newBitOffset.HasValue)
            {
                try { address.SetAttribute("BitOffset", newBitOffset.Value); }
                catch (Exception exception) { errors.Add("Bit offset: " + exception.Message); }
            }
            if (fDestAddress.HasValue)
            {
                // Set on the parent DeviceItem, not on the Address.
                try
                {
                    // If the parent is not a DeviceItem the cast yields null, the call throws, and
                    // the failure is recorded like any other write error.
                    var parentDeviceItem = address.Parent as Siemens.Engineering.HW.DeviceItem;
                    parentDeviceItem.SetAttribute("Failsafe_FDestinationAddress", (ulong)fDestAddress.Value);
                }
                catch (Exception exception) { errors.Add("F dest. addr: " + exception.Message); }
            }

            // Each write was attempted independently, so successful ones stay applied even when
            // this throws.
            if (errors.Count > 0)
                throw new InvalidOperationException("Failed to update IO address: " + string.Join("; ", errors));

            return true;
        }

        /// <summary>
        /// Returns from the first card whose name and slot match, even when nothing is found inside
        /// it. An exact match on type, start and bit offset is preferred; otherwise the first
        /// address with the same type and start is returned, whatever its bit offset.
        /// </summary>
        private static Siemens.Engineering.HW.Address? FindIoAddress(
            Siemens.Engineering.HW.Device device, string cardName, int slot, string ioType, int startAddress, int bitOffset)
        {
            foreach (Siemens.Engineering.HW.DeviceItem card in device.DeviceItems)
            {
                if (card.Name != cardName || card.PositionNumber != slot) continue;
                {
                    // A one-element array lets the recursive search record its fallback across
                    // calls and hand it back here.
                    var fallback = new Siemens.Engineering.HW.Address[1];
                    var match = SearchIoAddresses(card, ioType, startAddress, bitOffset, fallback);
                    return match ?? fallback[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the card and up to three levels below it, depth 1 to 4, the same maximum
        /// GetIoAddresses uses. The fallback keeps the first address in search order whose type and
        /// start match.
        /// </summary>
        private static Siemens.Engineering.HW.Address? SearchIoAddresses(
            Siemens.Engineering.HW.DeviceItem item,
            string ioType,
            int startAddress,
            int bitOffset,
            Siemens.Engineering.HW.Address[] fallback,
            int depth = 1)
        {
            foreach (Siemens.Engineering.HW.Address address in item.Addresses)
            {
                if (MatchIoAddress(address, ioType, startAddress, bitOffset, true)) return address;
                // With exact set to false the bit offset argument is not compared, so only type
                // and start decide.
                if (fallback[0] == null && MatchIoAddress(address, ioType, startAddress, 0, false)) fallback[0] = address;
            }
            if (depth >= 4) return null;
            foreach (Siemens.Engineering.HW.DeviceItem child in item.DeviceItems)
            {
                var found = SearchIoAddresses(child, ioType, startAddress, bitOffset, fallback, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Looks at each top-level item and its direct children; only an exact match, bit offset
        /// included, is accepted here.
        /// </summary>
        private static Siemens.Engineering.HW.Address? FindIoTransferAreaAddress(
            Siemens.Engineering.HW.Device device, string cardName, int slot, string ioType, int startAddress, int bitOffset)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in device.DeviceItems)
            {
                foreach (Siemens.Engineering.HW.DeviceItem candidate in new[] { item }.Concat(item.DeviceItems))
                {
                    Siemens.Engineering.HW.Features.NetworkInterface? ni;
                    try { ni = candidate.GetService<Siemens.Engineering.HW.Features.NetworkInterface>(); }
                    catch { continue; }
                    if (ni == null) continue;
                    foreach (Siemens.Engineering.HW.TransferArea area in ni.TransferAreas)
                    {
                        if (area.Name != cardName || area.PositionNumber != slot) continue;
                        foreach (Siemens.Engineering.HW.Address address in area.PartnerAddresses)
                        {
                            if (MatchIoAddress(address, ioType, startAddress, bitOffset, true)) return address;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// IoType text and StartAddress are read as attributes; any read or cast failure means no
        /// match.
        /// </summary>
        private static bool MatchIoAddress(
            Siemens.Engineering.HW.Address address, string ioType, int startAddress, int bitOffset, bool exact)
        {
            try
            {
                if (address.GetAttribute("IoType").ToString() != ioType) return false;
                if ((int)address.GetAttribute("StartAddress") != startAddress) return false;
                if (!exact) return true;
                // The bit offset goes through ParseIoBitOffset, so an address without a readable
                // offset matches a requested offset of 0.
                return ParseIoBitOffset(address) == bitOffset;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the parsed bit offset, or 0 when the attribute is missing, null, unreadable or
        /// not an integer.
        /// </summary>
        private static int ParseIoBitOffset(Siemens.Engineering.HW.Address address)
        {
            try
            {
                var raw = address.GetAttribute("BitOffset");
                if (raw != null && int.TryParse(raw.ToString(), out var value)) return value;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// A null value means no change and no error. A requested change with no telegram or no
        /// address of that IO type adds an error such as "Msg In Safe: no Input address to update".
        /// </summary>
        private static void ApplyStartAddress(
            Siemens.Engineering.MC.Drives.Telegram? telegram,
            Siemens.Engineering.HW.AddressIoType ioType,
            int? value,
            string label,
            List<string> errors)
        {
            if (!value.HasValue) return;
            var address = PickAddress(telegram, ioType);
            if (address == null)
            {
                errors.Add(label + ": no " + ioType + " address to update");
                return;
            }
            try { address.SetAttribute("StartAddress", value.Value); }
            catch (Exception exception) { errors.Add(label + ": " + exception.Message); }
        }

        /// <summary>
        /// Builds a row only for devices with a drive object, adding telegram addresses and, where
        /// an Ethernet interface exists, its subnet and IO controller name.
        /// </summary>
        private static DriveInfo? TryBuildDriveInfo(Siemens.Engineering.HW.Device device)
        {
            var driveObject = FindDriveObject(device.DeviceItems);
            if (driveObject == null) return null;

            var info = new DriveInfo
            {
                Station = device.Name,
                Name = GetControllerNames(device).FirstOrDefault() ?? device.Name,
                DeviceType = StripDeviceTypePrefix(device.TypeIdentifier),
            };

            FillDriveTelegrams(driveObject, info);

            var netIface = FindFirstEthernetInterface(device.DeviceItems);
            if (netIface != null)
            {
                info.Network = TryGetDriveSubnet(netIface);
                info.IoControllerName = TryGetDriveIoController(netIface);
            }

            return info;
        }

        /// <summary>
        /// Returns the first drive object of the first item, depth-first, whose
        /// DriveObjectContainer holds at least one; an item whose service lookup throws counts as
        /// having none, and its children are still searched.
        /// </summary>
        private static Siemens.Engineering.MC.Drives.DriveObject? FindDriveObject(
            Siemens.Engineering.HW.DeviceItemComposition items)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                try
                {
                    var container = item.GetService<Siemens.Engineering.MC.Drives.DriveObjectContainer>();
                    if (container != null)
                    {
                        foreach (Siemens.Engineering.MC.Drives.DriveObject d in container.DriveObjects)
                            return d;
                    }
                }
                catch (Exception) { }
                var found = FindDriveObject(item.DeviceItems);
                if (found != null) return found;
            }
            return null;
        }

        private static void FillDriveTelegrams(Siemens.Engineering.MC.Drives.DriveObject driveObject, DriveInfo info)
        {
            // One try covers everything, so a failure partway keeps the fields set before it and
            // leaves the rest empty.
            try
            {
                Siemens.Engineering.MC.Drives.Telegram? standardTelegram = null;
                Siemens.Engineering.MC.Drives.Telegram? failsafeTelegram = null;
                foreach (Siemens.Engineering.MC.Drives.Telegram t in driveObject.Telegrams)
                {
                    if (t.Type == Siemens.Engineering.MC.Drives.Enums.TelegramType.MainTelegram)
                        standardTelegram = standardTelegram ?? t;
                    else if (t.Type == Siemens.Engineering.MC.Drives.Enums.TelegramType.SafetyTelegram)
                        failsafeTelegram = failsafeTelegram ?? t;
                }

                var msgIn = PickAddress(standardTelegram, Siemens.Engineering.HW.AddressIoType.Input);
                var msgOut = PickAddress(standardTelegram, Siemens.Engineering.HW.AddressIoType.Output);
                var msgInSafe = PickAddress(failsafeTelegram, Siemens.Engineering.HW.AddressIoType.Input);
                var msgOutSafe = PickAddress(failsafeTelegram, Siemens.Engineering.HW.AddressIoType.Output);

                if (msgIn != null)
                {
                    info.MessageInStartAddress = msgIn.StartAddress;
                    // Standard telegram lengths are divided by 16 and safety ones by 8, using
                    // integer division: a Length of 64 reports 4 on the standard side and 8 on the
                    // safety side.
                    info.MessageInLength = msgIn.Length / 16;
                }
                if (msgOut != null)
                {
                    info.MessageOutStartAddress = msgOut.StartAddress;
                    info.MessageOutLength = msgOut.Length / 16;
                }
                if (msgInSafe != null)
                {
                    info.MessageInSafeStartAddress = msgInSafe.StartAddress;
                    info.MessageInSafeLength = msgInSafe.Length / 8;
                }
                if (msgOutSafe != null)
                {
                    info.MessageOutSafeStartAddress = msgOutSafe.StartAddress;
                    info.MessageOutSafeLength = msgOutSafe.Length / 8;
                }
                if (failsafeTelegram != null)
                {
                    info.SafeDestinationAddress = ReadFailsafeDestinationAddress(failsafeTelegram);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Converts with the invariant culture; null, an unconvertible value or an overflow returns
        /// null.
        /// </summary>
        private static int? ReadFailsafeDestinationAddress(Siemens.Engineering.MC.Drives.Telegram telegram)
        {
            try
            {
                var raw = telegram.GetAttribute("Failsafe_FDestinationAddress");
                if (raw == null) return null;
                return Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the first address of the telegram with the requested IO type; entries that are
        /// not Address objects are skipped, and read failures give null.
        /// </summary>
        private static Siemens.Engineering.HW.Address? PickAddress(
            Siemens.Engineering.MC.Drives.Telegram? telegram,
            Siemens.Engineering.HW.AddressIoType ioType)
        {
            if (telegram == null) return null;
            try
            {
                var addresses = telegram.Addresses;
                if (addresses == null) return null;
                foreach (object raw in addresses)
                {
                    if (raw is Siemens.Engineering.HW.Address a && a.IoType == ioType)
                        return a;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Depth-first; an item's own interface is checked before its children.
        /// </summary>
        private static Siemens.Engineering.HW.Features.NetworkInterface? FindFirstEthernetInterface(
            Siemens.Engineering.HW.DeviceItemComposition items)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                if (ni != null && ni.InterfaceType == Siemens.Engineering.HW.NetType.Ethernet)
                    return ni;
                var nested = FindFirstEthernetInterface(item.DeviceItems);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Name of the subnet of the first Ethernet node that is connected; null when none is or
        /// reading fails.
        /// </summary>
        private static string? TryGetDriveSubnet(Siemens.Engineering.HW.Features.NetworkInterface netIface)
        {
            try
            {
                foreach (Siemens.Engineering.HW.Node node in netIface.Nodes)
                {
                    if (node.NodeType == Siemens.Engineering.HW.NetType.Ethernet &&
                        node.ConnectedSubnet != null)
                        return node.ConnectedSubnet.Name;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Drive rows report the controller name through ResolveIoControllerName, while PROFINET
        /// interface rows report the controller's station name.
        /// </summary>
        private static string? TryGetDriveIoController(Siemens.Engineering.HW.Features.NetworkInterface netIface)
        {
            try
            {
                foreach (Siemens.Engineering.HW.IoConnector conn in netIface.IoConnectors)
                {
                    var ioSystem = conn.ConnectedToIoSystem;
                    if (ioSystem != null)
                    {
                        var name = ResolveIoControllerName(ioSystem);
                        if (name != null) return name;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Text after the last dot, or null for blank input, no dot, or a trailing dot: "a.b.c.17"
        /// gives "17" and "a.b." gives null.
        /// </summary>
        private static string? LastIpOctet(string? ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return null;
            var idx = ip.LastIndexOf('.');
            if (idx < 0 || idx == ip.Length - 1) return null;
            return ip.Substring(idx + 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoSetProfinetAddress(string deviceName, string interfaceName, string nodeName,
            string ipAddress, string subnetMask, string routerAddress, bool useRouter)
        {
            if (_project == null) throw new InvalidOperationException("No project attached. Call attach first.");

            var node = FindProfinetNode(deviceName, interfaceName, nodeName)
                ?? throw new InvalidOperationException("Network interface not found: device='" + deviceName + "' interface='" + interfaceName + "' node='" + nodeName + "'");

            // Address, mask and UseRouter are written in that order, and a write that throws
            // leaves the earlier ones applied.
            node.SetAttribute("Address", ipAddress);
            node.SetAttribute("SubnetMask", subnetMask);
            node.SetAttribute("UseRouter", useRouter);
            // Turning routing off leaves the stored router address untouched; an empty router
            // address with routing on is not written either.
            if (useRouter && !string.IsNullOrEmpty(routerAddress))
                node.SetAttribute("RouterAddress", routerAddress);

            return true;
        }

        /// <summary>
        /// Only the device with this exact name is searched; the interface and node are then
        /// matched by name below it.
        /// </summary>
        private Siemens.Engineering.HW.Node? FindProfinetNode(string deviceName, string interfaceName, string nodeName)
        {
            if (_project == null) return null;
            foreach (var device in AllProjectDevices(_project))
            {
                if (device.Name != deviceName) continue;
                {
                    var node = FindProfinetNodeInItems(device.DeviceItems, interfaceName, nodeName);
                    if (node != null) return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the node by name only, without checking its network type, on an item named
        /// interfaceName; every item's children are searched after it.
        /// </summary>
        private static Siemens.Engineering.HW.Node? FindProfinetNodeInItems(
            Siemens.Engineering.HW.DeviceItemComposition items, string interfaceName, string nodeName)
        {
            foreach (Siemens.Engineering.HW.DeviceItem item in items)
            {
                if (item.Name == interfaceName)
                {
                    var ni = item.GetService<Siemens.Engineering.HW.Features.NetworkInterface>();
                    if (ni != null)
                    {
                        foreach (Siemens.Engineering.HW.Node node in ni.Nodes)
                        {
                            if (node.Name == nodeName) return node;
                        }
                    }
                }
                var found = FindProfinetNodeInItems(item.DeviceItems, interfaceName, nodeName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Both a null value and any exception from GetAttribute come back as null.
        /// </summary>
        private static string? TryGetNodeAttribute(Siemens.Engineering.HW.Node node, string name)
        {
            try { return node.GetAttribute(name)?.ToString(); }
            catch (Exception) { return null; }
        }
    }
}
