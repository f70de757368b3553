/*
 * Routes a named request and its JSON parameter object to one operation on the shared
 * OpennessManager.Instance, or answers a few informational requests directly, and returns the
 * reply as a JSON token. Dispatch switches on the method string and reads each parameter out of
 * @params with Newtonsoft's Value<T>. It throws ArgumentException naming the first required
 * parameter that is absent or JSON null, then passes the typed values to the manager. Lists come
 * back through JArray.FromObject and single records through JObject.FromObject, while bool results
 * and calls that return nothing are wrapped as an "ok" object. Unmatched names end in
 * InvalidOperationException, so a caller gets either a token or an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using TiaBridge.Openness;

namespace TiaBridge
{
    /// <summary>
    /// Static and without fields, so Dispatch keeps nothing between calls. Anything that persists
    /// across requests lives behind the OpennessManager.Instance it forwards to, or behind
    /// VersionDiscovery and SystemInfoProvider.
    /// </summary>
    public static class Dispatcher
    {
        public static object Dispatch(string method, JObject @params)
        {
            // A C# string switch compares exactly and case-sensitively, so "Ping" or " ping" fall
            // through to the default branch, and so does a null method.
            switch (method)
            {
                case "ping":
                    return new JObject
                    {
                        ["pong"] = true,
                        ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
                        ["portalVersion"] = VersionDiscovery.SupportedVersions.FirstOrDefault() ?? string.Empty
                    };

                // JArray.FromObject throws unless the value serializes to a JSON array, so
                // ListInstances must return a collection. The same rule holds for every JArray
                // case below, and JObject.FromObject likewise needs a value that serializes to a
                // JSON object.
                case "listInstances":
                    return JArray.FromObject(OpennessManager.Instance.ListInstances());

                // Served by SystemInfoProvider rather than the manager, and reads no parameters.
                case "getSystemInfo":
                    return JObject.FromObject(SystemInfoProvider.GetInfo());

                case "attach":
                {
                    // Value<int?> returns null both for a missing key and for JSON null, and
                    // either one raises the "required" error. A numeric string such as "12"
                    // converts to 12. Text like "abc", or a number outside int range such as
                    // 3000000000, fails inside the conversion instead, so that caller gets a
                    // format or overflow exception rather than the "required" message.
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JObject.FromObject(OpennessManager.Instance.Attach(pid));
                }

                case "detach":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    OpennessManager.Instance.Detach(pid);
                    // Detach returns nothing, so ok is always true once the call comes back, and
                    // any failure can only reach the caller as an exception.
                    return new JObject { ["ok"] = true };
                }

                // The returned record is serialized with Newtonsoft's default settings, so the
                // reply's keys follow that type's serialized members.
                case "getProject":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JObject.FromObject(OpennessManager.Instance.GetProject(pid));
                }

                case "getProjectStatistics":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JObject.FromObject(OpennessManager.Instance.GetProjectStatistics(pid));
                }

                // Takes only processId. The next three cases add plcName plus a block number and
                // name, or a folderPath and type name.
                case "compile":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JObject.FromObject(OpennessManager.Instance.Compile(pid));
                }

                case "compilePlcSoftware":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    // Value<string> yields null only for a missing key or JSON null. An empty
                    // string passes this check, and a JSON number such as 5 comes through as the
                    // text "5".
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    return JObject.FromObject(OpennessManager.Instance.CompilePlcSoftware(pid, plc));
                }

                case "compilePlcBlock":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    // The block number and block name are both required and are forwarded
                    // together; neither is derived from the other here.
                    var block = @params.Value<int?>("blockNumber") ?? throw new ArgumentException("params.blockNumber is required");
                    var name = @params.Value<string>("blockName") ?? throw new ArgumentException("params.blockName is required");
                    return JObject.FromObject(OpennessManager.Instance.CompilePlcBlock(pid, plc, block, name));
                }

                case "compilePlcType":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    // RequiredStringArray accepts only a JSON array. An empty array [] passes and
                    // is forwarded as a zero-length path.
                    var folder = RequiredStringArray(@params, "folderPath");
                    var typeName = @params.Value<string>("typeName") ?? throw new ArgumentException("params.typeName is required");
                    return JObject.FromObject(OpennessManager.Instance.CompilePlcType(pid, plc, folder, typeName));
                }

                case "loginSafety":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var station = @params.Value<string>("station") ?? throw new ArgumentException("params.station is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var password = @params.Value<string>("password") ?? throw new ArgumentException("params.password is required");
                    // LoginSafety returns nothing, so ok is always true after it returns, and any
                    // failure reaches the caller only as an exception thrown from the call.
                    OpennessManager.Instance.LoginSafety(pid, station, plc, password);
                    return new JObject { ["ok"] = true };
                }

                // The request is named logoutSafety, but the manager method it reaches is
                // LogoffSafety. Callers must send the request name.
                case "logoutSafety":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var station = @params.Value<string>("station") ?? throw new ArgumentException("params.station is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    // As with loginSafety, there is no result to inspect, and ok is set
                    // unconditionally after the call.
                    OpennessManager.Instance.LogoffSafety(pid, station, plc);
                    return new JObject { ["ok"] = true };
                }

                // The listing cases that take only processId return a JArray. The variants that
                // also take plcName, a folderPath or a block return a single JObject.
                case "getHardware":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetHardware(pid));
                }

                case "getSoftware":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSoftware(pid));
                }

                // Same shape as getSoftware, with the manager's result converted into a JArray.
                case "getSoftwareExplorer":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSoftwareExplorer(pid));
                }

                // plcName selects the subject, so the reply is one object rather than an array.
                case "getSoftwareExplorerPlc":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareExplorerPlc(pid, plc));
                }

                case "getSoftwareExplorerFolder":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    // folderPath must be a JSON array of strings, for example
                    // ["Motors","Conveyor"]. A single string like "Motors/Conveyor" is rejected by
                    // RequiredStringArray rather than split.
                    var folder = RequiredStringArray(@params, "folderPath");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareExplorerFolder(pid, plc, folder));
                }

                // Needs both blockNumber and blockName, read in that order after plcName.
                case "getSoftwareExplorerBlock":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var block = @params.Value<int?>("blockNumber") ?? throw new ArgumentException("params.blockNumber is required");
                    var name = @params.Value<string>("blockName") ?? throw new ArgumentException("params.blockName is required");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareExplorerBlock(pid, plc, block, name));
                }

                // Listing across the process, returned as a JArray.
                case "getSoftwareTagTables":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSoftwareTagTables(pid));
                }
                // The per-PLC variant returns one JObject.
                case "getSoftwareTagTablesPlc":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareTagTablesPlc(pid, plc));
                }
                // Listing across the process, returned as a JArray.
                case "getSoftwareTypes":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSoftwareTypes(pid));
                }
                // Per-PLC and per-folder; folderPath goes through the same array check as the
                // other folder cases.
                case "getSoftwareTypesFolder":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareTypesFolder(pid, plc, folder));
                }
                // Listing across the process, returned as a JArray.
                case "getSoftwareWatchTables":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSoftwareWatchTables(pid));
                }
                // Per-PLC and per-folder variant, returned as one JObject.
                case "getSoftwareWatchTablesFolder":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    return JObject.FromObject(OpennessManager.Instance.GetSoftwareWatchTablesFolder(pid, plc, folder));
                }

                // Only the four identifying fields are required. The new name is read from key
                // "name", while the current name comes from "blockName", so a caller that sends
                // only blockName renames nothing.
                case "updatePlcBlock":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var name = @params.Value<string>("blockName") ?? throw new ArgumentException("params.blockName is required");
                    var blockNumber = @params.Value<int?>("blockNumber") ?? throw new ArgumentException("params.blockNumber is required");
                    // newName, newNumber and optimized stay null when absent, and that null
                    // reaches UpdatePlcBlock unchanged.
                    var newName = @params.Value<string>("name");
                    var newNumber = @params.Value<int?>("newNumber");
                    var optimized = @params.Value<bool?>("optimized");
                    // The manager's bool becomes ok as it is, so false is a normal reply rather
                    // than an error.
                    var ok = OpennessManager.Instance.UpdatePlcBlock(pid, plc, name, blockNumber, newName, newNumber, optimized);
                    return new JObject { ["ok"] = ok };
                }

                case "importPlcBlockSource":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    // The count and the list are copied from the result separately; the count is
                    // not recomputed from the list here.
                    var result = OpennessManager.Instance.ImportPlcBlockSource(pid, plc, folder, filePath);
                    // ImportedBlocks must be non-null and must serialize to a JSON array, since
                    // JArray.FromObject throws otherwise and the whole request then fails.
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["importedBlockCount"] = result.ImportedBlockCount,
                        ["importedBlocks"] = JArray.FromObject(result.ImportedBlocks)
                    };
                }

                // Exports to a single filePath and reports only the manager's bool.
                case "exportPlcBlockSource":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var name = @params.Value<string>("blockName") ?? throw new ArgumentException("params.blockName is required");
                    var blockNumber = @params.Value<int?>("blockNumber") ?? throw new ArgumentException("params.blockNumber is required");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var ok = OpennessManager.Instance.ExportPlcBlockSource(pid, plc, name, blockNumber, filePath);
                    return new JObject { ["ok"] = ok };
                }

                // Takes a target directory instead of a file path, and returns the list of files
                // the manager reports as written.
                case "exportPlcBlockSd":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var name = @params.Value<string>("blockName") ?? throw new ArgumentException("params.blockName is required");
                    var blockNumber = @params.Value<int?>("blockNumber") ?? throw new ArgumentException("params.blockNumber is required");
                    var dir = @params.Value<string>("targetDirectory") ?? throw new ArgumentException("params.targetDirectory is required");
                    // ExportedFiles must serialize to a JSON array for the reply to build.
                    var result = OpennessManager.Instance.ExportPlcBlockSd(pid, plc, name, blockNumber, dir);
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["exportedFiles"] = JArray.FromObject(result.ExportedFiles)
                    };
                }

                // The reply has the same shape as importPlcBlockSource: ok, a count and the list
                // of imported blocks.
                case "importPlcBlockSd":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var result = OpennessManager.Instance.ImportPlcBlockSd(pid, plc, folder, filePath);
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["importedBlockCount"] = result.ImportedBlockCount,
                        ["importedBlocks"] = JArray.FromObject(result.ImportedBlocks)
                    };
                }

                // The reply carries only ok and a count. Unlike the block imports, it returns no
                // list of what was imported.
                case "importPlcTagTableSource":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var result = OpennessManager.Instance.ImportPlcTagTableSource(pid, plc, folder, filePath);
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["importedTagTableCount"] = result.ImportedTagTableCount
                    };
                }

                // Locating the table needs plcName, folderPath and tableName, and all are required
                // along with the output filePath.
                case "exportPlcTagTable":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var tableName = @params.Value<string>("tableName") ?? throw new ArgumentException("params.tableName is required");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var ok = OpennessManager.Instance.ExportPlcTagTable(pid, plc, folder, tableName, filePath);
                    return new JObject { ["ok"] = ok };
                }

                // Same reply shape as the tag table import: ok plus a type count.
                case "importPlcTypeSource":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var result = OpennessManager.Instance.ImportPlcTypeSource(pid, plc, folder, filePath);
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["importedTypeCount"] = result.ImportedTypeCount
                    };
                }

                // Mirrors exportPlcTagTable, with typeName in place of tableName.
                case "exportPlcType":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var typeName = @params.Value<string>("typeName") ?? throw new ArgumentException("params.typeName is required");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var ok = OpennessManager.Instance.ExportPlcType(pid, plc, folder, typeName, filePath);
                    return new JObject { ["ok"] = ok };
                }

                // Same reply shape as the other source imports: ok plus a watch table count.
                case "importPlcWatchTableSource":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var result = OpennessManager.Instance.ImportPlcWatchTableSource(pid, plc, folder, filePath);
                    return new JObject
                    {
                        ["ok"] = result.Ok,
                        ["importedWatchTableCount"] = result.ImportedWatchTableCount
                    };
                }

                // Mirrors exportPlcTagTable, with the result going to the watch table exporter.
                case "exportPlcWatchTable":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var plc = @params.Value<string>("plcName") ?? throw new ArgumentException("params.plcName is required");
                    var folder = RequiredStringArray(@params, "folderPath");
                    var tableName = @params.Value<string>("tableName") ?? throw new ArgumentException("params.tableName is required");
                    var filePath = @params.Value<string>("filePath") ?? throw new ArgumentException("params.filePath is required");
                    var ok = OpennessManager.Instance.ExportPlcWatchTable(pid, plc, folder, tableName, filePath);
                    return new JObject { ["ok"] = ok };
                }

                // Hardware listings keyed only by processId, each returned as a JArray.
                case "getDeviceControllers":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetDeviceControllers(pid));
                }

                case "getProfinetInterfaces":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetProfinetInterfaces(pid));
                }

                case "getDrives":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetDrives(pid));
                }

                // Only processId and station are required here; every address field is optional.
                case "setDriveAddresses":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var station = @params.Value<string>("station") ?? throw new ArgumentException("params.station is required");
                    // Absent addresses stay null. Sending only messageInStartAddress 256 builds an
                    // update with that field set to 256 and the other four null, which is passed
                    // to SetDriveAddresses as it is.
                    var update = new DriveAddressUpdate
                    {
                        MessageInStartAddress = @params.Value<int?>("messageInStartAddress"),
                        MessageOutStartAddress = @params.Value<int?>("messageOutStartAddress"),
                        MessageInSafeStartAddress = @params.Value<int?>("messageInSafeStartAddress"),
                        MessageOutSafeStartAddress = @params.Value<int?>("messageOutSafeStartAddress"),
                        SafeDestinationAddress = @params.Value<int?>("safeDestinationAddress"),
                    };
                    var ok = OpennessManager.Instance.SetDriveAddresses(pid, station, update);
                    return new JObject { ["ok"] = ok };
                }

                // deviceName is optional here and is passed as null when absent, unlike
                // setSafetyChannel, where it is required.
                case "getSafetyChannels":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var deviceName = @params.Value<string>("deviceName");
                    return JArray.FromObject(OpennessManager.Instance.GetSafetyChannels(pid, deviceName));
                }

                // The six identifying fields are required, and each one is checked before the
                // manager is called.
                case "setSafetyChannel":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var deviceName = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var cardName = @params.Value<string>("cardName") ?? throw new ArgumentException("params.cardName is required");
                    var slot = @params.Value<int?>("slot") ?? throw new ArgumentException("params.slot is required");
                    var number = @params.Value<int?>("number") ?? throw new ArgumentException("params.number is required");
                    var ioType = @params.Value<string>("ioType") ?? throw new ArgumentException("params.ioType is required");
                    // active, sensorEvaluation and sensorSupply are read inline and may each be
                    // null, because their absence is not treated as an error.
                    var ok = OpennessManager.Instance.SetSafetyChannel(
                        pid, deviceName, cardName, slot, number, ioType,
                        @params.Value<bool?>("active"),
                        @params.Value<int?>("sensorEvaluation"),
                        @params.Value<int?>("sensorSupply"));
                    return new JObject { ["ok"] = ok };
                }

                case "getIoAddresses":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var deviceName = @params.Value<string>("deviceName");
                    // depth falls back to 4 when it is absent or JSON null. An explicit 0 or
                    // negative value passes through unchanged, because no range check is made
                    // here.
                    var depth = @params.Value<int?>("depth") ?? 4;
                    return JArray.FromObject(OpennessManager.Instance.GetIoAddresses(pid, deviceName, depth));
                }

                // startAddress and bitOffset are required alongside the card identifiers. The
                // trailing values passed below are optional.
                case "setIoAddress":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var deviceName = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var cardName = @params.Value<string>("cardName") ?? throw new ArgumentException("params.cardName is required");
                    var slot = @params.Value<int?>("slot") ?? throw new ArgumentException("params.slot is required");
                    var ioType = @params.Value<string>("ioType") ?? throw new ArgumentException("params.ioType is required");
                    var start = @params.Value<int?>("startAddress") ?? throw new ArgumentException("params.startAddress is required");
                    var bitOff = @params.Value<int?>("bitOffset") ?? throw new ArgumentException("params.bitOffset is required");
                    // potentialGroup, startAddressNew, bitOffsetNew and fDestAddress are forwarded
                    // as null when missing.
                    var ok = OpennessManager.Instance.SetIoAddress(
                        pid, deviceName, cardName, slot, ioType, start, bitOff,
                        @params.Value<int?>("potentialGroup"),
                        @params.Value<int?>("startAddressNew"),
                        @params.Value<int?>("bitOffsetNew"),
                        @params.Value<int?>("fDestAddress"));
                    return new JObject { ["ok"] = ok };
                }

                // The first six fields are required. routerAddress and useRouter are optional.
                case "setProfinetAddress":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    var ip = @params.Value<string>("ipAddress") ?? throw new ArgumentException("params.ipAddress is required");
                    var mask = @params.Value<string>("subnetMask") ?? throw new ArgumentException("params.subnetMask is required");
                    // routerAddress may be null. No check here ties it to useRouter, so the
                    // manager receives whatever combination was sent.
                    var router = @params.Value<string>("routerAddress");
                    // A missing or null useRouter becomes false rather than an error.
                    var useRouter = @params.Value<bool?>("useRouter") ?? false;
                    var ok = OpennessManager.Instance.SetProfinetAddress(pid, dev, iface, node, ip, mask, router, useRouter);
                    return new JObject { ["ok"] = ok };
                }

                // Only the four locating fields are required; both identity values are optional.
                case "setProfinetIdentity":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    // pnDeviceNumber is read as a string, so a JSON number such as 3 arrives as
                    // "3", and an absent one arrives as null.
                    var pnNum = @params.Value<string>("pnDeviceNumber");
                    var pnName = @params.Value<string>("pnDeviceName");
                    var ok = OpennessManager.Instance.SetProfinetIdentity(pid, dev, iface, node, pnNum, pnName);
                    return new JObject { ["ok"] = ok };
                }

                // Node listing keyed only by processId, returned as a JArray.
                case "getProfibusNodes":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetProfibusNodes(pid));
                }

                // All seven fields are required, with onSubnet read as a bool and both attribute
                // and value read as strings.
                case "setProfibusAttribute":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    // onSubnet has no default, so a missing or null value throws and false must be
                    // sent explicitly.
                    var onSubnet = @params.Value<bool?>("onSubnet") ?? throw new ArgumentException("params.onSubnet is required");
                    var attr = @params.Value<string>("attribute") ?? throw new ArgumentException("params.attribute is required");
                    // value is taken as text whatever its JSON type, so a numeric 12 reaches the
                    // manager as "12".
                    var val = @params.Value<string>("value") ?? throw new ArgumentException("params.value is required");
                    var ok = OpennessManager.Instance.SetProfibusAttribute(pid, dev, iface, node, onSubnet, attr, val);
                    return new JObject { ["ok"] = ok };
                }

                // Node listing keyed only by processId, returned as a JArray.
                case "getAsiNodes":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetAsiNodes(pid));
                }

                // Same parameters and checks as setProfibusAttribute, forwarded to
                // SetAsiAttribute.
                case "setAsiAttribute":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    var onSubnet = @params.Value<bool?>("onSubnet") ?? throw new ArgumentException("params.onSubnet is required");
                    var attr = @params.Value<string>("attribute") ?? throw new ArgumentException("params.attribute is required");
                    var val = @params.Value<string>("value") ?? throw new ArgumentException("params.value is required");
                    var ok = OpennessManager.Instance.SetAsiAttribute(pid, dev, iface, node, onSubnet, attr, val);
                    return new JObject { ["ok"] = ok };
                }

                // The current name comes from "deviceName" and the replacement from
                // "newDeviceName", and both are required.
                case "setDeviceName":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var oldName = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var newName = @params.Value<string>("newDeviceName") ?? throw new ArgumentException("params.newDeviceName is required");
                    var ok = OpennessManager.Instance.SetDeviceName(pid, oldName, newName);
                    return new JObject { ["ok"] = ok };
                }

                // The device is named by deviceName, and the controller's old and new names come
                // from separate keys.
                case "setControllerName":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var oldName = @params.Value<string>("controllerName") ?? throw new ArgumentException("params.controllerName is required");
                    var newName = @params.Value<string>("newControllerName") ?? throw new ArgumentException("params.newControllerName is required");
                    var ok = OpennessManager.Instance.SetControllerName(pid, dev, oldName, newName);
                    return new JObject { ["ok"] = ok };
                }

                case "getProfinetTopology":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    // One object for the whole process rather than a list.
                    return JObject.FromObject(OpennessManager.Instance.GetProfinetTopology(pid));
                }

                case "setProfinetSubnet":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    // An absent or null subnetName becomes an empty string, not null, so the
                    // manager always receives a string; ioControllerName and segmentName below
                    // follow the same rule.
                    var subnet = @params.Value<string>("subnetName") ?? string.Empty;
                    var ok = OpennessManager.Instance.SetProfinetSubnet(pid, dev, iface, node, subnet);
                    return new JObject { ["ok"] = ok };
                }

                // The four locating fields are required; the controller name is optional.
                case "setProfinetIoController":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    // A missing ioControllerName is sent as an empty string.
                    var ioc = @params.Value<string>("ioControllerName") ?? string.Empty;
                    var ok = OpennessManager.Instance.SetProfinetIoController(pid, dev, iface, node, ioc);
                    return new JObject { ["ok"] = ok };
                }

                case "getSegments":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    // netType is passed through as given; no allowed set of values is checked
                    // here.
                    var netType = @params.Value<string>("netType") ?? throw new ArgumentException("params.netType is required");
                    return JArray.FromObject(OpennessManager.Instance.GetSegments(pid, netType));
                }

                // Both netType and the four locating fields are required; the segment name is
                // optional.
                case "setNodeSegment":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    var netType = @params.Value<string>("netType") ?? throw new ArgumentException("params.netType is required");
                    // A missing segmentName is sent as an empty string.
                    var seg = @params.Value<string>("segmentName") ?? string.Empty;
                    var ok = OpennessManager.Instance.SetNodeSegment(pid, dev, iface, node, netType, seg);
                    return new JObject { ["ok"] = ok };
                }

                // Controller listing keyed only by processId, returned as a JArray.
                case "getIoControllers":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    return JArray.FromObject(OpennessManager.Instance.GetIoControllers(pid));
                }

                case "setNodeIoController":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    var dev = @params.Value<string>("deviceName") ?? throw new ArgumentException("params.deviceName is required");
                    var iface = @params.Value<string>("interfaceName") ?? throw new ArgumentException("params.interfaceName is required");
                    var node = @params.Value<string>("nodeName") ?? throw new ArgumentException("params.nodeName is required");
                    // A missing ioControllerName is sent as an empty string, as in
                    // setProfinetIoController.
                    var ioc = @params.Value<string>("ioControllerName") ?? string.Empty;
                    var ok = OpennessManager.Instance.SetNodeIoController(pid, dev, iface, node, ioc);
                    return new JObject { ["ok"] = ok };
                }

                // Returns whatever record the manager produces, converted to one JObject.
                case "consolidateNames":
                {
                    var pid = @params.Value<int?>("processId") ?? throw new ArgumentException("params.processId is required");
                    // mode is required but is forwarded unchecked, so its accepted values are
                    // decided by ConsolidateNames.
                    var mode = @params.Value<string>("mode") ?? throw new ArgumentException("params.mode is required");
                    return JObject.FromObject(OpennessManager.Instance.ConsolidateNames(pid, mode));
                }

                default:
                    // Interpolating a null method gives the message "Unknown method ''".
                    throw new InvalidOperationException($"Unknown method '{method}'");
            }
        }


        /// <summary>
        /// Reads a required array of strings. Only a JArray qualifies, so a missing key, JSON null,
        /// a single string or an object all throw the same "required" ArgumentException, and the
        /// caller cannot tell which one happened.
        /// </summary>
        private static string[] RequiredStringArray(JObject @params, string name)
        {
            if (@params[name] is JArray ja)
            {
                // Each element is converted through Values<string>, so numeric elements come out
                // as text, for example [1,"A"] gives {"1","A"}. ToArray builds a new array, so
                // later changes to the JObject do not alter it.
                return ja.Values<string>().ToArray();
            }
            // The message uses the same "params.<name> is required" wording as the inline checks,
            // so callers see one error format for both kinds of check.
            throw new ArgumentException($"params.{name} is required");
        }
    }
}
