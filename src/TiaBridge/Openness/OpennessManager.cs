/*
 * Routes TIA Openness requests, addressed by process id, to host objects that live in one
 * AppDomain per TIA portal version. ListInstances must run first. It discovers the versions and,
 * once per version, creates a domain, registers the assembly resolver in it and creates a listing
 * host. It then asks that host for running processes and records, for each process, a host of its
 * own plus an id-to-version mapping. Every other public method looks the id up in that mapping,
 * throws InvalidOperationException telling the caller to list first when it is absent, and
 * forwards its arguments to the host stored under "version/id". Detach removes the mapping, so
 * later calls for that id fail until it is listed again.
 */
using System;
using System.Collections.Generic;

namespace TiaBridge.Openness
{
    /// <summary>
    /// Process-scoped Openness host. Each TIA portal major version gets its own
    /// AppDomain.
    /// </summary>
    public sealed class OpennessManager
    {
        /// <summary>
        /// The one shared instance. The constructor is private, so every caller goes through this
        /// object and shares its three maps.
        /// </summary>
        public static readonly OpennessManager Instance = new OpennessManager();

        /// <summary>
        /// One domain per version string. GetOrCreateHost stores a domain here together with that
        /// version's listing host, and ListInstances reads it back to create per-process hosts in
        /// the same domain. Nothing in this class unloads a domain once it is stored.
        /// </summary>
        readonly Dictionary<string, AppDomain> _domains = new Dictionary<string, AppDomain>();
        /// <summary>
        /// Keyed by version for the host that lists a version's processes, and by version and
        /// process id for the host of each listed process. A version has hosts here only once its
        /// domain exists and the resolver is registered in it.
        /// </summary>
        readonly Dictionary<string, TiaVersionHost> _hosts = new Dictionary<string, TiaVersionHost>();
        /// <summary>
        /// Maps a process id to its version string. ListInstances writes it and Detach removes it,
        /// and every forwarding method reads it first, so an id is usable only between listing and
        /// detaching. Joined with the version it gives the host key: id 1234 mapped to "17" leads
        /// to the host stored under "17/1234".
        /// </summary>
        readonly Dictionary<int, string> _processVersions = new Dictionary<int, string>();

        /// <summary>
        /// Private, so no second manager with its own domains and maps can be created.
        /// </summary>
        OpennessManager() { }

        /// <summary>
        /// Returns the running processes of all discovered versions in one flat list, each tagged
        /// with its version, and refreshes the process map as a side effect. It must run before any
        /// per-process call, and it can run again to pick up processes started later.
        /// </summary>
        public List<ProcessInfo> ListInstances()
        {
            // Collects the processes of all versions in discovery order.
            var list = new List<ProcessInfo>();
            foreach (var v in VersionDiscovery.Discover(null))
            {
                // The Openness assemblies are resolved inside the version's AppDomain.
                var host = GetOrCreateHost(v.Version, v.OpennessDir);
                // The host cached under the bare version key serves only this listing. Per-process
                // calls always use a key that contains "/", so they never reach it.
                foreach (var p in host.ListProcesses())
                {
                    // Stamped here because ListProcesses is called without the version and the
                    // caller needs it to tell versions apart.
                    p.Version = v.Version;
                    // Each process gets a host of its own in the version's domain, since a host
                    // holds one attached project. Overwrites on a repeated id, so a re-listing
                    // replaces any earlier mapping instead of failing.
                    string key = HostKey(v.Version, p.Id);
                    // An existing host under this key is kept, not replaced, so a process listed
                    // again keeps whatever state its host already holds. Only the version mapping
                    // below is rewritten.
                    if (!_hosts.ContainsKey(key))
                        _hosts[key] = (TiaVersionHost)_domains[v.Version].CreateInstanceFromAndUnwrap(typeof(TiaVersionHost).Assembly.Location, typeof(TiaVersionHost).FullName);
                    // Written unconditionally, which also restores an id that Detach removed. The
                    // host kept under the same key is then reused.
                    _processVersions[p.Id] = v.Version;
                    list.Add(p);
                }
            }
            // Empty when discovery yields no versions or no running processes. In that case the
            // maps keep whatever they held before.
            return list;
        }

        /// <summary>
        /// Attaches the process's own host to the given process, so two processes of one version
        /// stay attached side by side.
        /// </summary>
        public ProjectInfo Attach(int processId)
        {
            // The lookup misses for ids that were never listed and for ids that have already been
            // detached.
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The indexer cannot miss: any version in the process map was added by ListInstances
            // after it stored the process's host.
            return _hosts[HostKey(version, processId)].Attach(processId);
        }

        /// <summary>
        /// Detaches the process's own host; the host's Detach takes no process id, so it acts on
        /// whatever that host is attached to, which is this process only.
        /// </summary>
        public void Detach(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The host is detached before the mapping is removed. If the host throws, the id stays
            // mapped and Detach can be called again.
            _hosts[HostKey(version, processId)].Detach();
            // Only the mapping is removed. The process's host stays in the host map and is reused
            // if the id is listed again.
            _processVersions.Remove(processId);
        }

        /// <summary>
        /// From here on each method follows one pattern: look up the version for the process, fail
        /// with a hint to list first, then forward to that process's host.
        /// </summary>
        public ProjectInfo GetProject(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Nothing here checks that Attach has run. The call is forwarded as soon as the id is
            // listed, and the host alone decides what to return when it holds no project.
            return _hosts[HostKey(version, processId)].GetProject();
        }

        /// <summary>
        /// Exceptions raised by the host pass straight through. The manager neither catches nor
        /// wraps them, and it changes no state on failure.
        /// </summary>
        public ProjectStatisticsInfo GetProjectStatistics(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].GetProjectStatistics();
        }

        public ProjectInfo LoginSafety(int processId, string station, string plcName, string password)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The password is forwarded as given. The manager neither keeps it nor checks it.
            return _hosts[HostKey(version, processId)].LoginSafety(station, plcName, password);
        }

        public ProjectInfo LogoffSafety(int processId, string station, string plcName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Takes the same station and PLC pair as LoginSafety but no password.
            return _hosts[HostKey(version, processId)].LogoffSafety(station, plcName);
        }

        public CompileResultInfo Compile(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Takes no target name. The host works from its own attached state to decide what is
            // compiled.
            return _hosts[HostKey(version, processId)].Compile();
        }

        public PlcCompileInfo CompilePlcSoftware(int processId, string plcName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // plcName is forwarded without a null or empty check, so an unknown name is reported
            // by the host, not here.
            return _hosts[HostKey(version, processId)].CompilePlcSoftware(plcName);
        }

        public PlcCompileInfo CompilePlcBlock(int processId, string plcName, int blockNumber, string blockName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Both the block number and the block name are forwarded. The manager does not check
            // that either is set or that they agree.
            return _hosts[HostKey(version, processId)].CompilePlcBlock(plcName, blockNumber, blockName);
        }

        public PlcCompileInfo CompilePlcType(int processId, string plcName, string[] folderPath, string typeName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The folder path array and the type name reach the host unchanged. Nothing here
            // validates the path's length or its elements.
            return _hosts[HostKey(version, processId)].CompilePlcType(plcName, folderPath, typeName);
        }

        public List<DeviceInfo> GetHardware(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns the host's device list as is. An empty list comes from the host, not from
            // the manager.
            return _hosts[HostKey(version, processId)].GetHardware();
        }

        public List<PlcSoftwareInfo> GetSoftware(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // One of several list calls that take only the process id. Each returns one entry type
            // per PLC, built entirely by the host.
            return _hosts[HostKey(version, processId)].GetSoftware();
        }

        public List<PlcSoftwareInfo> GetSoftwareExplorer(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The narrower explorer calls below add a PLC name and then a block or a folder path.
            // The host resolves all of them.
            return _hosts[HostKey(version, processId)].GetSoftwareExplorer();
        }
        public PlcSoftwareInfo GetSoftwareExplorerPlc(int processId, string plcName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Narrows the explorer to a single PLC by name. The result is a single object, not a
            // list.
            return _hosts[HostKey(version, processId)].GetSoftwareExplorerPlc(plcName);
        }
        public PlcBlockInfo GetSoftwareExplorerBlock(int processId, string plcName, int blockNumber, string blockName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Like CompilePlcBlock, it forwards the number and the name together and leaves the
            // host to use them.
            return _hosts[HostKey(version, processId)].GetSoftwareExplorerBlock(plcName, blockNumber, blockName);
        }
        public PlcBlockGroupInfo GetSoftwareExplorerFolder(int processId, string plcName, string[] folderPath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // folderPath selects a block group below the PLC. Its interpretation, including an
            // empty array, belongs to the host.
            return _hosts[HostKey(version, processId)].GetSoftwareExplorerFolder(plcName, folderPath);
        }
        public List<PlcSoftwareInfo> GetSoftwareTagTables(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Tag tables use the same list-then-PLC shape as the software explorer.
            return _hosts[HostKey(version, processId)].GetSoftwareTagTables();
        }
        public PlcSoftwareInfo GetSoftwareTagTablesPlc(int processId, string plcName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].GetSoftwareTagTablesPlc(plcName);
        }
        public List<PlcSoftwareInfo> GetSoftwareTypes(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Type listing and type folders follow the same pattern as the block explorer.
            return _hosts[HostKey(version, processId)].GetSoftwareTypes();
        }
        public PlcTypeGroupInfo GetSoftwareTypesFolder(int processId, string plcName, string[] folderPath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].GetSoftwareTypesFolder(plcName, folderPath);
        }

        public List<PlcSoftwareInfo> GetSoftwareWatchTables(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Watch tables come as a list across PLCs, with a folder variant below.
            return _hosts[HostKey(version, processId)].GetSoftwareWatchTables();
        }

        public PlcWatchTableGroupInfo GetSoftwareWatchTablesFolder(int processId, string plcName, string[] folderPath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].GetSoftwareWatchTablesFolder(plcName, folderPath);
        }

        public bool UpdatePlcBlock(int processId, string plcName, string blockName, int blockNumber, string name, int? newNumber, bool? optimized)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The nullable newNumber and optimized values are passed on as they are. What null
            // means is decided by the host.
            return _hosts[HostKey(version, processId)].UpdatePlcBlock(plcName, blockName, blockNumber, name, newNumber, optimized);
        }

        public ImportPlcBlockSdResult ImportPlcBlockSource(int processId, string plcName, string[] folderPath, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns the same result type as ImportPlcBlockSd below; only the host method called
            // differs.
            return _hosts[HostKey(version, processId)].ImportPlcBlockSource(plcName, folderPath, filePath);
        }

        public bool ExportPlcBlockSource(int processId, string plcName, string blockName, int blockNumber, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Reports the outcome only as a bool. No exception is raised here for a false result.
            return _hosts[HostKey(version, processId)].ExportPlcBlockSource(plcName, blockName, blockNumber, filePath);
        }

        public ExportPlcBlockSdResult ExportPlcBlockSd(int processId, string plcName, string blockName, int blockNumber, string targetDirectory)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Takes a target directory rather than a file path, unlike the other export calls.
            return _hosts[HostKey(version, processId)].ExportPlcBlockSd(plcName, blockName, blockNumber, targetDirectory);
        }

        public ImportPlcBlockSdResult ImportPlcBlockSd(int processId, string plcName, string[] folderPath, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].ImportPlcBlockSd(plcName, folderPath, filePath);
        }

        public ImportPlcTagTableSourceResult ImportPlcTagTableSource(int processId, string plcName, string[] folderPath, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The file path is forwarded without checking that the file exists.
            return _hosts[HostKey(version, processId)].ImportPlcTagTableSource(plcName, folderPath, filePath);
        }

        public bool ExportPlcTagTable(int processId, string plcName, string[] folderPath, string tableName, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The table is addressed by PLC, folder path and name, and the result is a bool.
            return _hosts[HostKey(version, processId)].ExportPlcTagTable(plcName, folderPath, tableName, filePath);
        }

        public ImportPlcTypeSourceResult ImportPlcTypeSource(int processId, string plcName, string[] folderPath, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Same parameter shape as the tag table and watch table imports.
            return _hosts[HostKey(version, processId)].ImportPlcTypeSource(plcName, folderPath, filePath);
        }

        public bool ExportPlcType(int processId, string plcName, string[] folderPath, string typeName, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Mirrors ExportPlcTagTable, but for a type.
            return _hosts[HostKey(version, processId)].ExportPlcType(plcName, folderPath, typeName, filePath);
        }

        public ImportPlcWatchTableSourceResult ImportPlcWatchTableSource(int processId, string plcName, string[] folderPath, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Unlike every other forwarding call, this one also passes the host the version string
            // found in the lookup.
            return _hosts[HostKey(version, processId)].ImportPlcWatchTableSource(plcName, folderPath, filePath, version);
        }

        public bool ExportPlcWatchTable(int processId, string plcName, string[] folderPath, string tableName, string filePath)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Same shape as ExportPlcTagTable.
            return _hosts[HostKey(version, processId)].ExportPlcWatchTable(plcName, folderPath, tableName, filePath);
        }

        public List<DeviceControllerInfo> GetDeviceControllers(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Hardware queries from here on take only the process id or a device name and forward
            // directly.
            return _hosts[HostKey(version, processId)].GetDeviceControllers();
        }
        public List<ProfinetInterfaceInfo> GetProfinetInterfaces(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            return _hosts[HostKey(version, processId)].GetProfinetInterfaces();
        }

        public List<DriveInfo> GetDrives(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns whatever list the host builds, with no filtering here.
            return _hosts[HostKey(version, processId)].GetDrives();
        }
        public bool SetDriveAddresses(int processId, string station, DriveAddressUpdate update)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The update object is unpacked into five separate values. The id lookup runs first,
            // so an unknown id throws InvalidOperationException even when update is null, while a
            // null update for a known id fails on the first property access before the host is
            // called.
            return _hosts[HostKey(version, processId)].SetDriveAddresses(station,
                update.MessageInStartAddress, update.MessageOutStartAddress,
                update.MessageInSafeStartAddress, update.MessageOutSafeStartAddress,
                update.SafeDestinationAddress);
        }
    public List<SafetyChannelInfo> GetSafetyChannels(int processId, string deviceName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // deviceName is forwarded without any check.
            return _hosts[HostKey(version, processId)].GetSafetyChannels(deviceName);
        }
        public bool SetSafetyChannel(int processId, string deviceName, string cardName, int slot, int number, string ioType, bool? active, int? sensorEvaluation, int? sensorSupply)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The channel is addressed by device, card, slot, number and I/O type. The three
            // nullable settings are passed as they are, null included.
            return _hosts[HostKey(version, processId)].SetSafetyChannel(deviceName, cardName, slot, number, ioType, active, sensorEvaluation, sensorSupply);
        }
        public List<IoAddressInfo> GetIoAddresses(int processId, string deviceName, int depth)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // depth is forwarded without a range check. Its meaning is left to the host.
            return _hosts[HostKey(version, processId)].GetIoAddresses(deviceName, depth);
        }
        public bool SetIoAddress(int processId, string deviceName, string cardName, int slot, string ioType, int startAddress, int bitOffset, int? potentialGroup,
                                 int? newStartAddress, int? newBitOffset, int? fDestAddress)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Eleven values are forwarded by position, so reordering parameters here or in the
            // host must be done on both sides together.
            return _hosts[HostKey(version, processId)].SetIoAddress(deviceName, cardName, slot, ioType, startAddress, bitOffset, potentialGroup,
                newStartAddress, newBitOffset, fDestAddress);
        }

        public List<ProfibusNodeInfo> GetProfibusNodes(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns the host's PROFIBUS node list unchanged.
            return _hosts[HostKey(version, processId)].GetProfibusNodes();
        }

        public List<AsiNodeInfo> GetAsiNodes(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns the host's AS-i node list unchanged.
            return _hosts[HostKey(version, processId)].GetAsiNodes();
        }

        public bool SetProfibusAttribute(int processId, string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The attribute name and value stay strings. Any parsing or conversion of value
            // happens in the host.
            return _hosts[HostKey(version, processId)].SetProfibusAttribute(deviceName, interfaceName, nodeName, onSubnet, attribute, value);
        }

        public bool SetAsiAttribute(int processId, string deviceName, string interfaceName, string nodeName, bool onSubnet, string attribute, string value)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Same parameter shape as SetProfibusAttribute, routed to the AS-i host call.
            return _hosts[HostKey(version, processId)].SetAsiAttribute(deviceName, interfaceName, nodeName, onSubnet, attribute, value);
        }

        public string[] GetSegments(int processId, string netType)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // netType is forwarded as a plain string, and unknown types are left to the host.
            return _hosts[HostKey(version, processId)].GetSegments(netType);
        }

        public bool SetNodeSegment(int processId, string deviceName, string interfaceName, string nodeName, string netType, string segmentName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Takes the same netType string as GetSegments, together with the segment to assign.
            return _hosts[HostKey(version, processId)].SetNodeSegment(deviceName, interfaceName, nodeName, netType, segmentName);
        }

        public IoControllerOption[] GetIoControllers(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Returns an array, not a list, as the host produces it.
            return _hosts[HostKey(version, processId)].GetIoControllers();
        }

        public bool SetNodeIoController(int processId, string deviceName, string interfaceName, string nodeName, string ioControllerName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The controller is named by string, as the host lists it in GetIoControllers.
            return _hosts[HostKey(version, processId)].SetNodeIoController(deviceName, interfaceName, nodeName, ioControllerName);
        }

        public bool SetDeviceName(int processId, string deviceName, string newDeviceName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // A rename. The old and new names reach the host without any check for equality or
            // uniqueness.
            return _hosts[HostKey(version, processId)].SetDeviceName(deviceName, newDeviceName);
        }

        public bool SetControllerName(int processId, string deviceName, string controllerName, string newControllerName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The controller is located through its device, then renamed.
            return _hosts[HostKey(version, processId)].SetControllerName(deviceName, controllerName, newControllerName);
        }

        public NameConsolidationResult ConsolidateNames(int processId, string mode)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // mode is forwarded as a string. The manager checks no allowed values.
            return _hosts[HostKey(version, processId)].ConsolidateNames(mode);
        }

        public bool SetProfinetAddress(int processId, string deviceName, string interfaceName, string nodeName, string ipAddress, string subnetMask, string routerAddress, bool useRouter)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The addresses are strings that are not parsed here. useRouter is passed alongside
            // routerAddress, whatever its value.
            return _hosts[HostKey(version, processId)].SetProfinetAddress(deviceName, interfaceName, nodeName, ipAddress, subnetMask, routerAddress, useRouter);
        }

        public bool SetProfinetIdentity(int processId, string deviceName, string interfaceName, string nodeName, string pnDeviceNumber, string pnDeviceName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Both the device number and the device name are passed as strings.
            return _hosts[HostKey(version, processId)].SetProfinetIdentity(deviceName, interfaceName, nodeName, pnDeviceNumber, pnDeviceName);
        }

        public ProfinetTopologyInfo GetProfinetTopology(int processId)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Takes only the id, like the other list calls.
            return _hosts[HostKey(version, processId)].GetProfinetTopology();
        }

        public bool SetProfinetSubnet(int processId, string deviceName, string interfaceName, string nodeName, string subnetName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // The subnet is named by string, and the host resolves it.
            return _hosts[HostKey(version, processId)].SetProfinetSubnet(deviceName, interfaceName, nodeName, subnetName);
        }

        public bool SetProfinetIoController(int processId, string deviceName, string interfaceName, string nodeName, string ioControllerName)
        {
            string version;
            if (!_processVersions.TryGetValue(processId, out version))
                throw new InvalidOperationException("Unknown process id " + processId + ". Call listInstances first.");
            // Same argument shape as SetNodeIoController.
            return _hosts[HostKey(version, processId)].SetProfinetIoController(deviceName, interfaceName, nodeName, ioControllerName);
        }


        /// <summary>
        /// The key of a listed process's own host in the host map.
        /// </summary>
        static string HostKey(string version, int processId) => version + "/" + processId;

        /// <summary>
        /// Returns the version's listing host, creating its domain, resolver and host on the first
        /// call for that version. Later calls return the cached host without touching the domain.
        /// </summary>
        TiaVersionHost GetOrCreateHost(string version, string opennessDir)
        {
            TiaVersionHost host;
            // The bare version key can't collide with a per-process key, because those always
            // contain "/".
            if (_hosts.TryGetValue(version, out host))
                return host;

            // The new domain probes the same application base as the current one, so it can load
            // this program's assemblies.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase };
            // The domain is named after the version, for example "TiaOpenness-17".
            var domain = AppDomain.CreateDomain("TiaOpenness-" + version, null, setup);
            try
            {
                // The bootstrap and the host are both created from this assembly path inside the
                // new domain.
                string hostAssemblyPath = typeof(TiaVersionHost).Assembly.Location;
                // A throw expression turns a missing type name into a clear error instead of
                // passing null on.
                var boot = typeof(AssemblyResolverBootstrap).FullName ?? throw new InvalidOperationException("AssemblyResolverBootstrap has no FullName.");
                var bootstrap = (AssemblyResolverBootstrap)domain.CreateInstanceFromAndUnwrap(hostAssemblyPath, boot);
                // The resolver is registered before the host is created, so it is already in place
                // when the host's type and its Openness dependencies are loaded in this domain.
                bootstrap.Register(opennessDir);

                var typeName = typeof(TiaVersionHost).FullName ?? throw new InvalidOperationException("TiaVersionHost has no FullName.");
                // This becomes the version's listing host, kept under the bare version key.
                host = (TiaVersionHost)domain.CreateInstanceFromAndUnwrap(hostAssemblyPath, typeName);
            }
            catch
            {
                // A domain whose resolver or host failed is never cached, so it is unloaded here
                // rather than leaked on every retry.
                AppDomain.Unload(domain);
                // A bare throw rethrows the original exception after unloading, keeping its stack
                // trace.
                throw;
            }

            // Stored only after both objects were created, so a failure above leaves no cache
            // entry and the next call retries from scratch in a new domain.
            _domains[version] = domain;
            // Both maps are written together, so a version has either both a domain and a listing
            // host or neither.
            _hosts[version] = host;
            // The same host is returned on every later call for this version.
            return host;
        }
    }
}
