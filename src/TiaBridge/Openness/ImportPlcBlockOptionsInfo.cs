/*
 * Mutable, serializable data holders that carry results of PLC source imports, trees of PLC type
 * and watch-table groups, and a project statistics snapshot split into hardware, network and PLC
 * parts. No type has methods or checks: callers fill every value. Every list and dictionary
 * property starts as a new empty instance and every string starts empty, so a freshly built object
 * has no null collections or names unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace TiaBridge.Openness
{
    /// <summary>
    /// ImportedBlockCount is set separately from ImportedBlocks, so nothing keeps the count equal
    /// to the list length.
    /// </summary>
    [Serializable]
    public sealed class ImportPlcBlockSdResult
    {
        public bool Ok { get; set; }
        public int ImportedBlockCount { get; set; }
        public List<PlcBlockInfo> ImportedBlocks { get; set; } = new List<PlcBlockInfo>();
    }

    /// <summary>
    /// The import result types for tag tables, types and watch tables report only success and a
    /// count, with no per-item detail.
    /// </summary>
    [Serializable]
    public sealed class ImportPlcTagTableSourceResult
    {
        public bool Ok { get; set; }
        public int ImportedTagTableCount { get; set; }
    }

    [Serializable]
    public sealed class ImportPlcTypeSourceResult
    {
        public bool Ok { get; set; }
        public int ImportedTypeCount { get; set; }
    }

    [Serializable]
    public sealed class ImportPlcWatchTableSourceResult
    {
        public bool Ok { get; set; }
        public int ImportedWatchTableCount { get; set; }
    }

    /// <summary>
    /// Groups holds nested instances of the same class, so a root value forms a tree of any depth,
    /// with each level holding its own Types list.
    /// </summary>
    [Serializable]
    public sealed class PlcTypeGroupInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<PlcTypeInfo> Types { get; set; } = new List<PlcTypeInfo>();
        public List<PlcTypeGroupInfo> Groups { get; set; } = new List<PlcTypeGroupInfo>();
    }

    [Serializable]
    public sealed class PlcTypeInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsConsistent { get; set; }
    }

    /// <summary>
    /// Mirrors the type-group tree: each node holds its watch tables plus child groups of the same
    /// class.
    /// </summary>
    [Serializable]
    public sealed class PlcWatchTableGroupInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<PlcWatchTableInfo> WatchTables { get; set; } = new List<PlcWatchTableInfo>();
        public List<PlcWatchTableGroupInfo> Groups { get; set; } = new List<PlcWatchTableGroupInfo>();
    }

    [Serializable]
    public sealed class PlcWatchTableInfo
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// GeneratedAt stays default(DateTime) until set. Errors lets one snapshot carry messages next
    /// to the figures it did collect.
    /// </summary>
    [Serializable]
    public sealed class ProjectStatisticsInfo
    {
        public DateTime GeneratedAt { get; set; }
        public ProjectInfo Project { get; set; } = new ProjectInfo();
        public HardwareStatistics Hardware { get; set; } = new HardwareStatistics();
        public NetworkStatistics Network { get; set; } = new NetworkStatistics();
        public PlcStatistics Plc { get; set; } = new PlcStatistics();
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// The totals are separate integers from the breakdown dictionaries, so nothing makes the
    /// dictionary values add up to DeviceCount or IoAddressCount.
    /// </summary>
    [Serializable]
    public sealed class HardwareStatistics
    {
        public int DeviceCount { get; set; }
        /// <summary>
        /// The dictionaries use the default string comparer, so keys are matched case-sensitively:
        /// "CPU" and "cpu" count as two entries.
        /// </summary>
        public Dictionary<string, int> DevicesByType { get; set; } = new Dictionary<string, int>();
        public int SafetyDeviceCount { get; set; }
        public int ModuleCount { get; set; }
        public int SafetyModuleCount { get; set; }
        public int PlcControllerCount { get; set; }
        public int SafetyPlcControllerCount { get; set; }
        public int DriveCount { get; set; }
        public int SafetyDriveCount { get; set; }
        public int SafetyChannelCount { get; set; }
        public int SafetyInputCount { get; set; }
        public int SafetyOutputCount { get; set; }
        public int SafetyActiveCount { get; set; }
        public int IoAddressCount { get; set; }
        public int IoInputCount { get; set; }
        public int IoOutputCount { get; set; }
        public Dictionary<string, int> IoAddressesByDevice { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> IoAddressesByType { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Each bus family (PROFINET, PROFIBUS, AS-i) gets the same shape: a node total, a segment or
    /// subnet total, a count of nodes with an address and a per-subnet breakdown.
    /// </summary>
    [Serializable]
    public sealed class NetworkStatistics
    {
        public int ProfinetNodeCount { get; set; }
        public int ProfinetSubnetCount { get; set; }
        public int ProfinetIoControllerCount { get; set; }
        public int ProfinetNodeWithAddressCount { get; set; }
        public Dictionary<string, int> ProfinetNodesBySubnet { get; set; } = new Dictionary<string, int>();
        public int ProfibusNodeCount { get; set; }
        public int ProfibusSegmentCount { get; set; }
        public int ProfibusNodeWithAddressCount { get; set; }
        public Dictionary<string, int> ProfibusNodesBySubnet { get; set; } = new Dictionary<string, int>();
        public int AsiNodeCount { get; set; }
        public int AsiSegmentCount { get; set; }
        public int AsiNodeWithAddressCount { get; set; }
        public Dictionary<string, int> AsiNodesBySubnet { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Per-PLC figures. OptimizedBlockCount and NonOptimizedBlockCount are stored independently of
    /// BlockCount, and nothing checks that they sum to it.
    /// </summary>
    [Serializable]
    public sealed class PlcSoftwareStatistics
    {
        public string Name { get; set; } = string.Empty;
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
        public bool HasSafety { get; set; }
        public bool IsLoggedOn { get; set; }
        public bool HasPassword { get; set; }
        public int OptimizedBlockCount { get; set; }
        public int NonOptimizedBlockCount { get; set; }
    }
}
