// Stand-in for the TIA Portal Openness API (Siemens.Engineering.HW): devices, device groups,
// device items, network interfaces, nodes, subnets, IO systems, addresses and channels, read
// from the loaded project file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.HW
{
    public enum NetType { Unknown, Ethernet, Profibus, Asi, Mpi }

    public enum AddressIoType { None, Input, Output }

    public enum ChannelType { None, Analog, Digital, Technology }

    public enum ChannelIoType { None, Input, Output, InputOutput }

    public abstract class DeviceGroup : EngineeringObject
    {
        internal DeviceGroup(XElement element) : base(element) { }

        public Composition<Device> Devices => new Composition<Device>(() => Wrapped<Device>("Device"));
    }

    /// <summary>The project's "Ungrouped devices" folder.</summary>
    public sealed class DeviceSystemGroup : DeviceGroup
    {
        internal DeviceSystemGroup(XElement element) : base(element) { }
    }

    public sealed class DeviceUserGroup : DeviceGroup
    {
        internal DeviceUserGroup(XElement element) : base(element) { }

        public Composition<DeviceUserGroup> Groups => new Composition<DeviceUserGroup>(() => Wrapped<DeviceUserGroup>("DeviceGroup"));
    }

    public sealed class DeviceItemComposition : Composition<DeviceItem>
    {
        internal DeviceItemComposition(EngineeringObject owner) : base(() => owner.Wrapped<DeviceItem>("DeviceItem")) { }
    }

    public sealed class Device : EngineeringObject
    {
        internal Device(XElement element) : base(element) { }

        public string TypeIdentifier => Text("TypeIdentifier");
        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this);
        public Composition<HwIdentifier> HwIdentifiers => new Composition<HwIdentifier>(() => Wrapped<HwIdentifier>("HwIdentifier"));
    }

    public sealed class HwIdentifier : EngineeringObject
    {
        internal HwIdentifier(XElement element) : base(element) { }

        public long Identifier => Int("Identifier");
    }

    public sealed class DeviceItem : EngineeringObject
    {
        internal DeviceItem(XElement element) : base(element) { }

        public string TypeIdentifier => Text("TypeIdentifier");
        public int PositionNumber => Int("PositionNumber");
        public bool IsPlugged => Element.Attribute("IsPlugged") == null || Bool("IsPlugged");
        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this);
        public ChannelComposition Channels => new ChannelComposition(this);
        public Composition<Address> Addresses => new Composition<Address>(() => Wrapped<Address>("Address"));

        internal override object FindService(Type type)
        {
            if (type == typeof(Features.NetworkInterface)) return Child<Features.NetworkInterface>("NetworkInterface");
            if (type == typeof(Features.SoftwareContainer))
            {
                var software = Child<SW.PlcSoftware>("PlcSoftware");
                return software == null ? null : new Features.SoftwareContainer(software);
            }
            if (type == typeof(Safety.SafetyAdministration)) return Child<Safety.SafetyAdministration>("Safety");
            if (type == typeof(MC.Drives.DriveObjectContainer))
                return Children("DriveObject").Any() ? new MC.Drives.DriveObjectContainer(this) : null;
            return null;
        }
    }

    public sealed class ChannelComposition : Composition<Channel>
    {
        internal ChannelComposition(EngineeringObject owner) : base(() => owner.Wrapped<Channel>("Channel")) { }
    }

    public sealed class Channel : EngineeringObject
    {
        internal Channel(XElement element) : base(element) { }

        public ChannelType Type => Enum<ChannelType>("Type");
        public ChannelIoType IoType => Enum<ChannelIoType>("IoType");
        public int Number => Int("Number");
    }

    public sealed class Address : EngineeringObject
    {
        internal Address(XElement element) : base(element) { }

        public int StartAddress => Int("StartAddress");
        public int Length => Int("Length");
        public AddressIoType IoType => Enum<AddressIoType>("IoType");
    }

    public sealed class Subnet : EngineeringObject
    {
        internal Subnet(XElement element) : base(element) { }

        public NetType NetType => Enum<NetType>("NetType");
    }

    public sealed class Node : EngineeringObject
    {
        internal Node(XElement element) : base(element) { }

        internal override string[] Wiring => new[] { "Subnet" };

        public NetType NodeType => Enum<NetType>("NodeType");

        public Subnet ConnectedSubnet
        {
            get
            {
                var name = Text("Subnet");
                if (name == null) return null;
                var subnet = ProjectElements("Subnet").FirstOrDefault(e => (string)e.Attribute("Name") == name);
                return subnet == null ? null : (Subnet)Wrap(subnet);
            }
        }

        public void ConnectToSubnet(Subnet subnet)
        {
            if (ConnectedSubnet != null) throw new EngineeringTargetInvocationException("Node '" + Name + "' is already connected to a subnet.");
            if (subnet.NetType != NodeType) throw new EngineeringTargetInvocationException("Subnet '" + subnet.Name + "' is not of type " + NodeType + ".");
            Element.SetAttributeValue("Subnet", subnet.Name);
        }

        public void DisconnectFromSubnet() => Element.SetAttributeValue("Subnet", null);
    }

    public sealed class IoController : EngineeringObject
    {
        internal IoController(XElement element) : base(element) { }

        public IoSystem IoSystem => Child<IoSystem>("IoSystem");
    }

    public sealed class IoSystem : EngineeringObject
    {
        internal IoSystem(XElement element) : base(element) { }
    }

    public sealed class IoConnector : EngineeringObject
    {
        internal IoConnector(XElement element) : base(element) { }

        internal override string[] Wiring => new[] { "IoSystem" };

        public IoSystem ConnectedToIoSystem
        {
            get
            {
                var name = Text("IoSystem");
                var system = name == null ? null : ProjectElements("IoSystem").FirstOrDefault(e => (string)e.Attribute("Name") == name);
                return system == null ? null : (IoSystem)Wrap(system);
            }
        }

        public void ConnectToIoSystem(IoSystem ioSystem)
        {
            if (ConnectedToIoSystem != null) throw new EngineeringTargetInvocationException("IO connector is already connected to an IO system.");
            Element.SetAttributeValue("IoSystem", ioSystem.Name);
        }

        public void DisconnectFromIoSystem() => Element.SetAttributeValue("IoSystem", null);
    }

    public sealed class TransferArea : EngineeringObject
    {
        internal TransferArea(XElement element) : base(element) { }

        public int PositionNumber => Int("PositionNumber");
        public Composition<Address> PartnerAddresses => new Composition<Address>(() => Wrapped<Address>("Address"));
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class NetworkInterface : EngineeringObject
    {
        internal NetworkInterface(XElement element) : base(element) { }

        public NetType InterfaceType => Enum<NetType>("InterfaceType");
        public IEngineeringObject OwnedBy => Parent;
        public Composition<Node> Nodes => new Composition<Node>(() => Wrapped<Node>("Node"));
        public Composition<IoController> IoControllers => new Composition<IoController>(() => Wrapped<IoController>("IoController"));
        public Composition<IoConnector> IoConnectors => new Composition<IoConnector>(() => Wrapped<IoConnector>("IoConnector"));
        public Composition<TransferArea> TransferAreas => new Composition<TransferArea>(() => Wrapped<TransferArea>("TransferArea"));
    }

    public sealed class SoftwareContainer
    {
        internal SoftwareContainer(SW.Software software) { Software = software; }

        public SW.Software Software { get; }
    }
}

namespace Siemens.Engineering.Safety
{
    /// <summary>Safety administration of a fail-safe PLC; "Password" holds the offline program's password.</summary>
    public sealed class SafetyAdministration : EngineeringObject
    {
        internal SafetyAdministration(XElement element) : base(element) { }

        internal override string[] Wiring => new[] { "Password", "LoggedOn" };

        public bool IsLoggedOnToSafetyOfflineProgram => Text("LoggedOn") == "true";
        public bool IsSafetyOfflineProgramPasswordSet => !string.IsNullOrEmpty(Text("Password"));
        public SafetySettings Settings => new SafetySettings(Text("SafetySystemVersion"));

        public void LoginToSafetyOfflineProgram(System.Security.SecureString password)
        {
            var pointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(password);
            string given;
            try { given = System.Runtime.InteropServices.Marshal.PtrToStringUni(pointer); }
            finally { System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
            if (given != (Text("Password") ?? string.Empty))
                throw new EngineeringTargetInvocationException("Login to the safety program failed: wrong password.");
            Element.SetAttributeValue("LoggedOn", "true");
        }

        public void LogoffFromSafetyOfflineProgram() => Element.SetAttributeValue("LoggedOn", null);
    }

    public sealed class SafetySettings
    {
        internal SafetySettings(string version) { SafetySystemVersion = version == null ? null : new SafetySetting(version); }

        public SafetySetting SafetySystemVersion { get; }
    }

    public sealed class SafetySetting
    {
        internal SafetySetting(string value) { Value = value; }

        public string Value { get; }
    }
}

namespace Siemens.Engineering.MC.Drives.Enums
{
    public enum TelegramType { MainTelegram, SupplementaryTelegram, SafetyTelegram, AdditionalTelegram }
}

namespace Siemens.Engineering.MC.Drives
{
    public sealed class DriveObjectContainer
    {
        readonly EngineeringObject _owner;

        internal DriveObjectContainer(EngineeringObject owner) { _owner = owner; }

        public Composition<DriveObject> DriveObjects => new Composition<DriveObject>(() => _owner.Wrapped<DriveObject>("DriveObject"));
    }

    public sealed class DriveObject : EngineeringObject
    {
        internal DriveObject(XElement element) : base(element) { }

        public Composition<Telegram> Telegrams => new Composition<Telegram>(() => Wrapped<Telegram>("Telegram"));
    }

    public sealed class Telegram : EngineeringObject
    {
        internal Telegram(XElement element) : base(element) { }

        public Enums.TelegramType Type => Enum<Enums.TelegramType>("Type");
        public Composition<HW.Address> Addresses => new Composition<HW.Address>(() => Wrapped<HW.Address>("Address"));
    }
}
