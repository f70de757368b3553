using System;
using System.Collections.Generic;

namespace TiaBridge.Openness.Models
{
    /// <summary>
    /// Parts of the results that only TiaVersionHost fills. Like every result they are
    /// serializable, because they cross from the version's AppDomain into the bridge's.
    /// </summary>
    [Serializable]
    public sealed class UsedProductInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }

    [Serializable]
    public sealed class HistoryEntryInfo
    {
        public DateTime DateTime { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// One PLC of the project with its safety state; Error keeps a failed safety read apart from a
    /// PLC without safety.
    /// </summary>
    [Serializable]
    public sealed class PlcSoftwareStatusInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Station { get; set; } = string.Empty;
        public bool HasSafety { get; set; }
        public bool IsLoggedOn { get; set; }
        public bool HasPassword { get; set; }
        public string SafetySystemVersion { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// One device item and, recursively, the items plugged into it.
    /// </summary>
    [Serializable]
    public sealed class HardwareNodeInfo
    {
        public string Name { get; set; } = string.Empty;
        public string TypeIdentifier { get; set; } = string.Empty;
        public int PositionNumber { get; set; }
        public bool IsPlugged { get; set; }
        public string OrderNumber { get; set; }
        public List<HardwareNodeInfo> Children { get; set; } = new List<HardwareNodeInfo>();
    }

    [Serializable]
    public sealed class PlcTagTableGroupInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<PlcTagTableInfo> TagTables { get; set; } = new List<PlcTagTableInfo>();
        public List<PlcTagTableGroupInfo> Groups { get; set; } = new List<PlcTagTableGroupInfo>();
    }

    [Serializable]
    public sealed class PlcTagTableInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public List<PlcTagInfo> Tags { get; set; } = new List<PlcTagInfo>();
    }

    [Serializable]
    public sealed class PlcTagInfo
    {
        public string Name { get; set; } = string.Empty;
        public string DataTypeName { get; set; }
        /// <summary>Empty for a tag without an address, which the statistics count apart.</summary>
        public string LogicalAddress { get; set; }
    }
}
