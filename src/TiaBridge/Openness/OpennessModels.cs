using System;
using System.Collections.Generic;
using TiaBridge.Openness.Models;

namespace TiaBridge.Openness
{
    /// <summary>
    /// One running engineering process. Version is stamped by OpennessManager, since the host does
    /// not know which version it serves.
    /// </summary>
    [Serializable]
    public sealed class ProcessInfo
    {
        public int Id { get; set; }
        public string Path { get; set; } = string.Empty;
        public string ProjectPath { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// The attached project. Fields whose read failed stay at their defaults, so a partial read
    /// still answers.
    /// </summary>
    [Serializable]
    public sealed class ProjectInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string FileName { get; set; }
        public long FileSizeBytes { get; set; }
        public bool IsModified { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public string Copyright { get; set; }
        public string Family { get; set; }
        public string Version { get; set; }
        public bool IsPrimary { get; set; }
        public long? SizeKb { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastModified { get; set; }
        public string LastModifiedBy { get; set; }
        public List<string> Languages { get; set; } = new List<string>();
        public List<UsedProductInfo> UsedProducts { get; set; } = new List<UsedProductInfo>();
        /// <summary>Newest first.</summary>
        public List<HistoryEntryInfo> History { get; set; } = new List<HistoryEntryInfo>();
        public int DeviceCount { get; set; }
        public int PlcCount { get; set; }
        public List<PlcSoftwareStatusInfo> Plcs { get; set; } = new List<PlcSoftwareStatusInfo>();
    }

    /// <summary>
    /// Totals over the PLCs of one project compile; each PLC keeps its own entry.
    /// </summary>
    [Serializable]
    public sealed class CompileResultInfo
    {
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public List<PlcCompileInfo> Plcs { get; set; } = new List<PlcCompileInfo>();
    }

    /// <summary>
    /// One compile. Error is set instead of State when the compile itself could not run.
    /// </summary>
    [Serializable]
    public sealed class PlcCompileInfo
    {
        public string Name { get; set; } = string.Empty;
        public string State { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
        public string Error { get; set; }
    }

    [Serializable]
    public sealed class DeviceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string TypeIdentifier { get; set; } = string.Empty;
        public List<HardwareNodeInfo> Items { get; set; } = new List<HardwareNodeInfo>();
    }

    /// <summary>
    /// The software of one PLC item. A request for one section leaves the others empty.
    /// </summary>
    [Serializable]
    public sealed class PlcSoftwareInfo
    {
        public string DeviceItemName { get; set; } = string.Empty;
        public PlcBlockGroupInfo Blocks { get; set; } = new PlcBlockGroupInfo();
        public PlcTagTableGroupInfo TagTables { get; set; } = new PlcTagTableGroupInfo();
        public PlcTypeGroupInfo Types { get; set; } = new PlcTypeGroupInfo();
        public PlcWatchTableGroupInfo WatchTables { get; set; } = new PlcWatchTableGroupInfo();
    }

    [Serializable]
    public sealed class PlcBlockGroupInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<PlcBlockInfo> Blocks { get; set; } = new List<PlcBlockInfo>();
        public List<PlcBlockGroupInfo> Groups { get; set; } = new List<PlcBlockGroupInfo>();
    }

    [Serializable]
    public sealed class PlcBlockInfo
    {
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }
        public string ProgrammingLanguage { get; set; } = string.Empty;
        public bool IsConsistent { get; set; }
        /// <summary>OB, FB, FC, DB, or the block class name for any other kind.</summary>
        public string Kind { get; set; } = string.Empty;
        public bool IsOptimized { get; set; }
    }

    /// <summary>
    /// Project-wide PLC totals plus one entry per PLC; the dictionaries count by key, with
    /// "not set" for a blank key.
    /// </summary>
    [Serializable]
    public sealed class PlcStatistics
    {
        public int PlcCount { get; set; }
        public int SafetyPlcCount { get; set; }
        public int SafetyPlcLoggedOnCount { get; set; }
        public int SafetyPlcWithPasswordCount { get; set; }
        public int TagTableCount { get; set; }
        public int TagCount { get; set; }
        public int TagWithAddressCount { get; set; }
        public Dictionary<string, int> TagsByDataType { get; set; } = new Dictionary<string, int>();
        public int BlockCount { get; set; }
        public Dictionary<string, int> BlocksByLanguage { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> BlocksByKind { get; set; } = new Dictionary<string, int>();
        public int UdtCount { get; set; }
        public int WatchTableCount { get; set; }
        public int InconsistentBlockCount { get; set; }
        public int InconsistentTypeCount { get; set; }
        public int OptimizedBlockCount { get; set; }
        public int NonOptimizedBlockCount { get; set; }
        public List<PlcSoftwareStatistics> Plcs { get; set; } = new List<PlcSoftwareStatistics>();
    }

    /// <summary>
    /// Lists only the .s7dcl and .s7res files of the block that exist after the export.
    /// </summary>
    [Serializable]
    public sealed class ExportPlcBlockSdResult
    {
        public bool Ok { get; set; }
        public List<string> ExportedFiles { get; set; } = new List<string>();
    }

    /// <summary>
    /// One row per controller of a station, or one row with an empty controller name for a
    /// station without one.
    /// </summary>
    [Serializable]
    public sealed class DeviceControllerInfo
    {
        public string Station { get; set; } = string.Empty;
        public string ControllerName { get; set; } = string.Empty;
        public string Type { get; set; }
        public int? HwId { get; set; }
    }

    [Serializable]
    public sealed class ProfinetInterfaceInfo
    {
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceType { get; set; }
        public string InterfaceName { get; set; } = string.Empty;
        public string NodeName { get; set; } = string.Empty;
        public string SubnetName { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string RouterAddress { get; set; }
        public bool UseRouter { get; set; }
        public string PnDeviceNumber { get; set; }
        public string PnDeviceName { get; set; }
        public string IoControllerName { get; set; }
    }

    /// <summary>
    /// Standard telegram lengths are in 16-bit words, safety telegram lengths in bytes; null marks
    /// a telegram or address the drive does not have.
    /// </summary>
    [Serializable]
    public sealed class DriveInfo
    {
        public string Station { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DeviceType { get; set; }
        public int? MessageInStartAddress { get; set; }
        public int? MessageInLength { get; set; }
        public int? MessageOutStartAddress { get; set; }
        public int? MessageOutLength { get; set; }
        public int? MessageInSafeStartAddress { get; set; }
        public int? MessageInSafeLength { get; set; }
        public int? MessageOutSafeStartAddress { get; set; }
        public int? MessageOutSafeLength { get; set; }
        public int? SafeDestinationAddress { get; set; }
        public string Network { get; set; }
        public string IoControllerName { get; set; }
    }

    /// <summary>
    /// The drive addresses to change; null leaves one unchanged.
    /// </summary>
    [Serializable]
    public sealed class DriveAddressUpdate
    {
        public int? MessageInStartAddress { get; set; }
        public int? MessageOutStartAddress { get; set; }
        public int? MessageInSafeStartAddress { get; set; }
        public int? MessageOutSafeStartAddress { get; set; }
        public int? SafeDestinationAddress { get; set; }
    }

    /// <summary>
    /// One failsafe channel; -1 marks a sensor setting the channel does not have.
    /// </summary>
    [Serializable]
    public sealed class SafetyChannelInfo
    {
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceType { get; set; }
        public int Slot { get; set; }
        public string CardName { get; set; } = string.Empty;
        public string ChType { get; set; }
        public string IoType { get; set; }
        public int Number { get; set; }
        public bool Active { get; set; }
        public int SensorEvaluation { get; set; }
        public int SensorSupply { get; set; }
    }

    /// <summary>
    /// One IO address; Depth is the item level below the card it was found on (1 = the card).
    /// </summary>
    [Serializable]
    public sealed class IoAddressInfo
    {
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceType { get; set; }
        public int Slot { get; set; }
        public string CardName { get; set; } = string.Empty;
        public int Depth { get; set; }
        public int StartAddr { get; set; }
        public int EndAddr { get; set; }
        public string BitOffset { get; set; }
        public int Length { get; set; }
        public string Type { get; set; }
        public int? PotGroup { get; set; }
        public string FDestAddr { get; set; }
    }

    /// <summary>
    /// A network node with every attribute of the node and of its segment, and whether each can
    /// be set.
    /// </summary>
    [Serializable]
    public abstract class NetworkNodeInfo
    {
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceType { get; set; }
        public string InterfaceName { get; set; } = string.Empty;
        public string NodeName { get; set; } = string.Empty;
        public string SubnetName { get; set; }
        public string Address { get; set; }
        public string IoControllerName { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Writable { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> SubnetAttributes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> SubnetWritable { get; set; } = new Dictionary<string, bool>();
    }

    [Serializable]
    public sealed class ProfibusNodeInfo : NetworkNodeInfo { }

    [Serializable]
    public sealed class AsiNodeInfo : NetworkNodeInfo { }

    /// <summary>
    /// Value is the station that hosts the IO controller (what set calls take), Label the
    /// controller's display name.
    /// </summary>
    [Serializable]
    public sealed class IoControllerOption
    {
        public string Value { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    [Serializable]
    public sealed class ProfinetTopologyInfo
    {
        public string[] Subnets { get; set; } = new string[0];
        public IoControllerOption[] IoControllers { get; set; } = new IoControllerOption[0];
    }

    [Serializable]
    public sealed class NameConsolidationResult
    {
        public int Renamed { get; set; }
        public int Skipped { get; set; }
        public string[] Errors { get; set; } = new string[0];
    }
}
