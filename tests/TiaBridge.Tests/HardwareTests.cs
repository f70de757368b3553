/*
 * Covers the hardware methods on the attached Line1 project, in three kinds of test. Read tests
 * fetch a list and pick rows by a key column through Row. Write tests call a set method, re-read
 * through the same list methods to see the effect, and then restore the starting value inside a
 * finally. Error tests go through Bridge.Failure and check the host's message text, often followed
 * by a read showing nothing changed. Because every write is undone even when an assertion fails,
 * each test can assume the project's starting values, such as the ET200SP at PN number 1 on
 * PN/IE_1 under PLC_1.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaBridge.Tests
{
    /// <summary>
    /// Hardware, networks, drives, safety and IO addresses (issue 3). A test that changes the
    /// project puts it back, so no test depends on another's order.
    /// </summary>
    public class HardwareTests
    {
        /// <summary>
        /// Io is the ET200SP station used by most PROFINET, safety and IO address tests, and
        /// IoInterface is the interface name those write calls pass for it.
        /// </summary>
        const string Io = "ET200SP_1";
        const string IoInterface = "PROFINET interface";

        /// <summary>
        /// Picks the one row whose key column equals value. Single throws when no row or several
        /// rows match, so a missing or duplicated name fails the test at this point.
        /// </summary>
        static JToken Row(JToken rows, string key, string value) => rows.Single(r => (string)r[key] == value);

        /// <summary>
        /// PnNode, DpSlave and AsiSlave re-read the whole node list on every call, so a check made
        /// after a write sees the project's current state.
        /// </summary>
        static JToken PnNode(int pid, string device) => Row(Bridge.Call("getProfinetInterfaces", new { processId = pid }), "DeviceName", device);

        static JToken DpSlave(int pid) => Row(Bridge.Call("getProfibusNodes", new { processId = pid }), "DeviceName", "DP_Slave_1");

        static JToken AsiSlave(int pid) => Row(Bridge.Call("getAsiNodes", new { processId = pid }), "DeviceName", "AS-i_Slave_1");

        [Fact]
        public void GetHardware_ListsGroupedAndUngroupedDevicesWithTheirItems()
        {
            var devices = Bridge.Call("getHardware", new { processId = Bridge.Attach() });
            // getHardware returns the stations as one flat list in this fixed order, with
            // Dual_Station and AS-i_Slave_1 alongside the others.
            Assert.Equal(new[] { "PLC_1", "ET200SP_1", "Drive_1", "Coupler_1", "DP_Slave_1", "HMI_1", "Dual_Station", "Station_2", "AS-i_Slave_1" },
                devices.Select(d => (string)d["Name"]));
            // Station row, then its Items, then the item named like the station. That item's
            // Children are the CPU's interfaces.
            var cpu = Row(Row(devices, "Name", "PLC_1")["Items"], "Name", "PLC_1");
            Assert.Equal("6ES7 516-3FP03-0AB0", (string)cpu["OrderNumber"]);
            Assert.Equal(new[] { "PROFINET interface_1", "DP interface_1" }, cpu["Children"].Select(c => (string)c["Name"]));
            // An item without an order number comes back as JSON null rather than an empty string.
            Assert.Null((string)Row(Row(devices, "Name", Io)["Items"], "Name", "ET200SP_1")["Children"][0]["OrderNumber"]);
        }

        [Fact]
        public void GetDeviceControllers_GivesARowPerControllerAndOneForAStationWithout()
        {
            // Rows are per controller. HMI_1 has none and still gets one row, with an empty
            // ControllerName and a null HwId. Dual_Station has two controllers and gets two rows,
            // PLC_3a and PLC_3b.
            var rows = Bridge.Call("getDeviceControllers", new { processId = Bridge.Attach() });
            var plc = Row(rows, "Station", "PLC_1");
            Assert.Equal("PLC_1", (string)plc["ControllerName"]);
            Assert.Equal("S71500", (string)plc["Type"]);
            Assert.Equal(257, (int)plc["HwId"]);
            var hmi = Row(rows, "Station", "HMI_1");
            Assert.Equal("", (string)hmi["ControllerName"]);
            Assert.Equal(JTokenType.Null, hmi["HwId"].Type);
            Assert.Equal(new[] { "PLC_3a", "PLC_3b" }, rows.Where(r => (string)r["Station"] == "Dual_Station").Select(r => (string)r["ControllerName"]));
        }

        [Fact]
        public void SetDeviceName_RenamesTheStation()
        {
            var pid = Bridge.Attach();
            // setDeviceName replies ok. The finally renames HMI_Panel back to HMI_1 so the
            // hardware list keeps its starting names.
            Assert.True((bool)Bridge.Call("setDeviceName", new { processId = pid, deviceName = "HMI_1", newDeviceName = "HMI_Panel" })["ok"]);
            try
            {
                Assert.Contains("HMI_Panel", Bridge.Call("getHardware", new { processId = pid }).Select(d => (string)d["Name"]));
                // A whitespace-only new name is refused. The rename target is HMI_Panel here
                // because the first rename already happened.
                Assert.Contains("New device name must not be empty.",
                    Bridge.Failure("setDeviceName", new { processId = pid, deviceName = "HMI_Panel", newDeviceName = " " }));
            }
            finally { Bridge.Call("setDeviceName", new { processId = pid, deviceName = "HMI_Panel", newDeviceName = "HMI_1" }); }
        }

        [Fact]
        public void SetControllerName_RenamesThePlcItem()
        {
            var pid = Bridge.Attach();
            // The station and the controller are both named in the call, and the finally swaps
            // PLC_Cell1 back to PLC_2.
            Bridge.Call("setControllerName", new { processId = pid, deviceName = "Station_2", controllerName = "PLC_2", newControllerName = "PLC_Cell1" });
            try
            {
                Assert.Equal("PLC_Cell1", (string)Row(Bridge.Call("getDeviceControllers", new { processId = pid }), "Station", "Station_2")["ControllerName"]);
            }
            finally { Bridge.Call("setControllerName", new { processId = pid, deviceName = "Station_2", controllerName = "PLC_Cell1", newControllerName = "PLC_2" }); }
        }

        [Fact]
        public void ConsolidateNames_RenamesSingleControllerStationsAndCountsTheSkipped()
        {
            var pid = Bridge.Attach();
            // In station mode each controller of a single-controller station takes the station's
            // name, and the counts report what happened.
            var station = Bridge.Call("consolidateNames", new { processId = pid, mode = "station" });
            try
            {
                // Dual_Station's two controllers count 2, HMI_1 without one counts 1.
                Assert.Equal(1, (int)station["Renamed"]);
                // Renamed is 1 because only Station_2's controller, PLC_2, changes: the next line
                // reads it back as Station_2. The skips are the 2 + 1 described above.
                Assert.Equal(3, (int)station["Skipped"]);
                Assert.Empty(station["Errors"]);
                Assert.Equal("Station_2", (string)Row(Bridge.Call("getDeviceControllers", new { processId = pid }), "Station", "Station_2")["ControllerName"]);
            }
            finally { Bridge.Call("setControllerName", new { processId = pid, deviceName = "Station_2", controllerName = "Station_2", newControllerName = "PLC_2" }); }

            // Controller mode works the other way and renames the station after its controller, so
            // Station_2 becomes PLC_2. The finally undoes this with setDeviceName.
            var controller = Bridge.Call("consolidateNames", new { processId = pid, mode = "controller" });
            try
            {
                Assert.Equal(1, (int)controller["Renamed"]);
                Assert.Contains("PLC_2", Bridge.Call("getHardware", new { processId = pid }).Select(d => (string)d["Name"]));
            }
            finally { Bridge.Call("setDeviceName", new { processId = pid, deviceName = "PLC_2", newDeviceName = "Station_2" }); }

            // The mode check is case-sensitive: "Station" is refused, and the host's message
            // starts with the full exception type name.
            Assert.Contains("System.ArgumentException: mode must be 'station' or 'controller'.",
                Bridge.Failure("consolidateNames", new { processId = pid, mode = "Station" }));
        }

        [Fact]
        public void GetProfinetInterfaces_ReadsAddressIdentityAndController()
        {
            // Five PROFINET nodes come back in this order. HMI_1, DP_Slave_1, Dual_Station and
            // AS-i_Slave_1 have no row.
            var nodes = Bridge.Call("getProfinetInterfaces", new { processId = Bridge.Attach() });
            Assert.Equal(new[] { "PLC_1", Io, "Drive_1", "Coupler_1", "Station_2" }, nodes.Select(n => (string)n["DeviceName"]));
            var io = Row(nodes, "DeviceName", Io);
            Assert.Equal("192.168.0.10", (string)io["IpAddress"]);
            Assert.Equal("PN/IE_1", (string)io["SubnetName"]);
            Assert.Equal("1", (string)io["PnDeviceNumber"]);
            Assert.Equal("et200sp-1", (string)io["PnDeviceName"]);
            Assert.Equal("PLC_1", (string)io["IoControllerName"]);
            // A controller has no IO connector: its PN number falls back to the last octet.
            Assert.Equal("1", (string)Row(nodes, "DeviceName", "PLC_1")["PnDeviceNumber"]);
        }

        [Fact]
        public void SetProfinetAddress_WritesAddressMaskAndRouter()
        {
            var pid = Bridge.Attach();
            // Address, mask, router address and the router flag are written in one call, and the
            // node is found by device, interface and node name together.
            Bridge.Call("setProfinetAddress", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1",
                ipAddress = "192.168.0.77", subnetMask = "255.255.0.0", routerAddress = "192.168.0.254", useRouter = true });
            try
            {
                var io = PnNode(pid, Io);
                Assert.Equal("192.168.0.77", (string)io["IpAddress"]);
                Assert.Equal("255.255.0.0", (string)io["SubnetMask"]);
                Assert.True((bool)io["UseRouter"]);
                Assert.Equal("192.168.0.254", (string)io["RouterAddress"]);
            }
            finally
            {
                // The restore takes two calls. The first puts the address and mask back and writes
                // a zero router address while the router flag is still on. The second turns the
                // router flag off.
                Bridge.Call("setProfinetAddress", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1",
                    ipAddress = "192.168.0.10", subnetMask = "255.255.255.0", routerAddress = "0.0.0.0", useRouter = true });
                Bridge.Call("setProfinetAddress", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1",
                    ipAddress = "192.168.0.10", subnetMask = "255.255.255.0", useRouter = false });
            }
        }

        [Fact]
        public void SetProfinetIdentity_RejectsANonIntegerPnIdBeforeAnyChange()
        {
            var pid = Bridge.Attach();
            // A non-integer PN number fails the whole call. The following read shows that
            // pnDeviceName, passed in the same call, was not written either.
            Assert.Contains("Invalid PN ID 'x7': must be an integer.",
                Bridge.Failure("setProfinetIdentity", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", pnDeviceNumber = "x7", pnDeviceName = "renamed" }));
            Assert.Equal("et200sp-1", (string)PnNode(pid, Io)["PnDeviceName"]);

            // The PN number is passed as text, and the host accepts it once it parses as an
            // integer.
            Bridge.Call("setProfinetIdentity", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", pnDeviceNumber = "7", pnDeviceName = "renamed" });
            try
            {
                var io = PnNode(pid, Io);
                Assert.Equal("7", (string)io["PnDeviceNumber"]);
                Assert.Equal("renamed", (string)io["PnDeviceName"]);
            }
            finally { Bridge.Call("setProfinetIdentity", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", pnDeviceNumber = "1", pnDeviceName = "et200sp-1" }); }
        }

        [Fact]
        public void GetProfinetTopology_ListsEthernetSubnetsAndIoControllers()
        {
            var topology = Bridge.Call("getProfinetTopology", new { processId = Bridge.Attach() });
            // Subnets holds only the Ethernet subnet names. Each IoControllers entry pairs Value,
            // the hosting station, with Label, the controller name, for example Station_2:PLC_2.
            Assert.Equal(new[] { "PN/IE_1", "PN/IE_2" }, topology["Subnets"].Values<string>());
            Assert.Equal(new[] { "PLC_1:PLC_1", "Station_2:PLC_2" }, topology["IoControllers"].Select(c => c["Value"] + ":" + c["Label"]));
        }

        [Fact]
        public void GetIoControllers_ValueIsTheHostingStation()
        {
            var options = Bridge.Call("getIoControllers", new { processId = Bridge.Attach() });
            // Value is the station name, not the controller name: Station_2 rather than PLC_2.
            // That is the name setProfinetIoController expects.
            Assert.Equal(new[] { "PLC_1", "Station_2" }, options.Select(o => (string)o["Value"]));
        }

        [Fact]
        public void SetProfinetSubnet_MovesTheNodeAndAnEmptyNameDisconnects()
        {
            var pid = Bridge.Attach();
            try
            {
                // The node moves to PN/IE_2. Calling again without subnetName disconnects it, so
                // SubnetName reads null. An unknown subnet fails, and its name appears in the
                // message.
                Bridge.Call("setProfinetSubnet", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", subnetName = "PN/IE_2" });
                Assert.Equal("PN/IE_2", (string)PnNode(pid, Io)["SubnetName"]);
                Bridge.Call("setProfinetSubnet", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1" });
                Assert.Null((string)PnNode(pid, Io)["SubnetName"]);
                Assert.Contains("Subnet not found: 'PN/IE_9'",
                    Bridge.Failure("setProfinetSubnet", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", subnetName = "PN/IE_9" }));
            }
            finally { Bridge.Call("setProfinetSubnet", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", subnetName = "PN/IE_1" }); }
        }

        [Fact]
        public void SetProfinetIoController_AssignsTheDeviceToAnotherController()
        {
            var pid = Bridge.Attach();
            // ioControllerName takes the hosting station's name as listed by getIoControllers, and
            // the read-back reports that same station name.
            Bridge.Call("setProfinetIoController", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", ioControllerName = "Station_2" });
            try
            {
                Assert.Equal("Station_2", (string)PnNode(pid, Io)["IoControllerName"]);
            }
            finally { Bridge.Call("setProfinetIoController", new { processId = pid, deviceName = Io, interfaceName = IoInterface, nodeName = "E1", ioControllerName = "PLC_1" }); }
        }

        [Fact]
        public void SetNodeIoController_AnEmptyNameDisconnects()
        {
            var pid = Bridge.Attach();
            try
            {
                // For the PROFIBUS slave, an empty ioControllerName disconnects it from its
                // controller, and a name that matches no controller fails.
                Bridge.Call("setNodeIoController", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", ioControllerName = "" });
                Assert.Null((string)DpSlave(pid)["IoControllerName"]);
                Assert.Contains("IO controller not found: 'Nobody'",
                    Bridge.Failure("setNodeIoController", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", ioControllerName = "Nobody" }));
            }
            finally { Bridge.Call("setNodeIoController", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", ioControllerName = "PLC_1" }); }
            // This check runs after the finally, so it confirms that the restore itself put PLC_1
            // back.
            Assert.Equal("PLC_1", (string)DpSlave(Bridge.Attach())["IoControllerName"]);
        }

        [Fact]
        public void GetProfibusNodes_DumpsNodeAndSegmentAttributesWithWritability()
        {
            var nodes = Bridge.Call("getProfibusNodes", new { processId = Bridge.Attach() });
            Assert.Equal(new[] { "PLC_1", "DP_Slave_1" }, nodes.Select(n => (string)n["DeviceName"]));
            var slave = Row(nodes, "DeviceName", "DP_Slave_1");
            Assert.Equal("3", (string)slave["Address"]);
            Assert.Equal("PROFIBUS_1", (string)slave["SubnetName"]);
            Assert.Equal("PLC_1", (string)slave["IoControllerName"]);
            // An attribute the node does not have is missing from the Attributes map, so the
            // indexer returns null. Writable and SubnetWritable say, per attribute, whether the
            // node or its segment accepts a write.
            Assert.Null(slave["Attributes"]["NodeType"]);
            Assert.True((bool)slave["Writable"]["WatchdogEnabled"]);
            // Attribute values come back as text, so the segment's highest address reads "126",
            // not a number.
            Assert.Equal("126", (string)slave["SubnetAttributes"]["HighestAddress"]);
            Assert.False((bool)slave["SubnetWritable"]["BusProfile"]);
        }

        [Fact]
        public void SetProfibusAttribute_SetsNodeAndSegmentAttributes()
        {
            var pid = Bridge.Attach();
            var node = new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1" };
            try
            {
                // onSubnet false writes the node's own attribute, and true writes the attribute of
                // the segment the node sits on. Values are always sent as text.
                Bridge.Call("setProfibusAttribute", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, onSubnet = false, attribute = "Address", value = "5" });
                Bridge.Call("setProfibusAttribute", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, onSubnet = true, attribute = "HighestAddress", value = "99" });
                var slave = DpSlave(pid);
                Assert.Equal("5", (string)slave["Address"]);
                Assert.Equal("99", (string)slave["SubnetAttributes"]["HighestAddress"]);
            }
            finally
            {
                Bridge.Call("setProfibusAttribute", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, onSubnet = false, attribute = "Address", value = "3" });
                Bridge.Call("setProfibusAttribute", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, onSubnet = true, attribute = "HighestAddress", value = "126" });
            }
        }

        [Fact]
        public void SetAttribute_ReadOnlyUnknownAndUnconvertibleEachHaveTheirOwnError()
        {
            var pid = Bridge.Attach();
            // Each failure kind has its own exception type and wording. A read-only attribute and
            // a missing attribute both throw InvalidOperationException; a value that cannot be
            // converted throws ArgumentException. The message ends in "node" or "segment"
            // depending on onSubnet.
            Assert.Contains("InvalidOperationException: Attribute 'BusProfile' is read-only on this segment.",
                Bridge.Failure("setProfibusAttribute", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", onSubnet = true, attribute = "BusProfile", value = "FMS" }));
            Assert.Contains("InvalidOperationException: Attribute 'Baudrate' does not exist on this node.",
                Bridge.Failure("setProfibusAttribute", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", onSubnet = false, attribute = "Baudrate", value = "1" }));
            Assert.Contains("ArgumentException: Value 'many' cannot be converted to attribute 'HighestAddress' on this segment.",
                Bridge.Failure("setProfibusAttribute", new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", onSubnet = true, attribute = "HighestAddress", value = "many" }));
            // setAsiAttribute goes through the same checks, here refusing a read-only node
            // attribute on the AS-i slave.
            Assert.Contains("InvalidOperationException: Attribute 'ProfileId' is read-only on this node.",
                Bridge.Failure("setAsiAttribute", new { processId = pid, deviceName = "AS-i_Slave_1", interfaceName = "AS-i interface", nodeName = "A1", onSubnet = false, attribute = "ProfileId", value = "7.0" }));
            // None of the rejected writes reached the segment: HighestAddress is still 126.
            Assert.Equal("126", (string)DpSlave(pid)["SubnetAttributes"]["HighestAddress"]);
        }

        [Fact]
        public void GetAsiNodes_ListsMasterAndSlave()
        {
            var nodes = Bridge.Call("getAsiNodes", new { processId = Bridge.Attach() });
            Assert.Equal(new[] { "PLC_1", "AS-i_Slave_1" }, nodes.Select(n => (string)n["DeviceName"]));
            var slave = Row(nodes, "DeviceName", "AS-i_Slave_1");
            Assert.Equal("1", (string)slave["Address"]);
            Assert.Equal("ASi_1", (string)slave["SubnetName"]);
            // Boolean attributes are reported as "True" or "False", the .NET text form of a bool.
            Assert.Equal("True", (string)slave["SubnetAttributes"]["IntegratedPowerSupply"]);
            Assert.False((bool)slave["Writable"]["ProfileId"]);
        }

        [Fact]
        public void SetAsiAttribute_ConvertsTheTextToTheAttributeType()
        {
            var pid = Bridge.Attach();
            // The text "false" is converted to the attribute's bool type and reads back as
            // "False". The finally restores it by sending "true".
            Bridge.Call("setAsiAttribute", new { processId = pid, deviceName = "AS-i_Slave_1", interfaceName = "AS-i interface", nodeName = "A1", onSubnet = true, attribute = "IntegratedPowerSupply", value = "false" });
            try
            {
                Assert.Equal("False", (string)AsiSlave(pid)["SubnetAttributes"]["IntegratedPowerSupply"]);
            }
            finally { Bridge.Call("setAsiAttribute", new { processId = pid, deviceName = "AS-i_Slave_1", interfaceName = "AS-i interface", nodeName = "A1", onSubnet = true, attribute = "IntegratedPowerSupply", value = "true" }); }
        }

        [Fact]
        public void GetSegments_ListsOneNetTypeAndRejectsOthers()
        {
            var pid = Bridge.Attach();
            // netType is matched case-sensitively: "Profibus" lists the two PROFIBUS segments,
            // while "profibus" is rejected as unsupported.
            Assert.Equal(new[] { "PN/IE_1", "PN/IE_2" }, Bridge.Call("getSegments", new { processId = pid, netType = "Ethernet" }).Values<string>());
            Assert.Equal(new[] { "PROFIBUS_1", "PROFIBUS_2" }, Bridge.Call("getSegments", new { processId = pid, netType = "Profibus" }).Values<string>());
            Assert.Equal(new[] { "ASi_1" }, Bridge.Call("getSegments", new { processId = pid, netType = "Asi" }).Values<string>());
            Assert.Contains("ArgumentException: Unsupported network type 'profibus'.", Bridge.Failure("getSegments", new { processId = pid, netType = "profibus" }));
        }

        [Fact]
        public void SetNodeSegment_MovesANodeOnlyToASegmentOfItsType()
        {
            var pid = Bridge.Attach();
            var node = new { processId = pid, deviceName = "DP_Slave_1", interfaceName = "DP interface", nodeName = "P1", netType = "Profibus" };
            try
            {
                // The target segment is looked up only among segments of the given netType. ASi_1
                // exists, but as an AS-i segment it is "not found" for a Profibus move. Leaving
                // out segmentName disconnects the node.
                Bridge.Call("setNodeSegment", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, node.netType, segmentName = "PROFIBUS_2" });
                Assert.Equal("PROFIBUS_2", (string)DpSlave(pid)["SubnetName"]);
                Assert.Contains("Segment not found: 'ASi_1'",
                    Bridge.Failure("setNodeSegment", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, node.netType, segmentName = "ASi_1" }));
                Bridge.Call("setNodeSegment", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, node.netType });
                Assert.Null((string)DpSlave(pid)["SubnetName"]);
            }
            finally { Bridge.Call("setNodeSegment", new { node.processId, node.deviceName, node.interfaceName, node.nodeName, node.netType, segmentName = "PROFIBUS_1" }); }
        }

        [Fact]
        public void GetDrives_ReadsTelegramsInWordsAndBytes()
        {
            // Line1 has exactly one drive, Drive_1. Its telegram addresses and lengths are read as
            // plain integers.
            var drive = Assert.Single(Bridge.Call("getDrives", new { processId = Bridge.Attach() }));
            Assert.Equal("Drive_1", (string)drive["Station"]);
            Assert.Equal(256, (int)drive["MessageInStartAddress"]);
            Assert.Equal(6, (int)drive["MessageInLength"]);
            Assert.Equal(300, (int)drive["MessageOutSafeStartAddress"]);
            Assert.Equal(6, (int)drive["MessageOutSafeLength"]);
            Assert.Equal(500, (int)drive["SafeDestinationAddress"]);
            Assert.Equal("PN/IE_1", (string)drive["Network"]);
            Assert.Equal("PLC_1", (string)drive["IoControllerName"]);
        }

        [Fact]
        public void SetDriveAddresses_ChangesOnlyTheGivenAddresses()
        {
            var pid = Bridge.Attach();
            // Only three addresses are passed. MessageOutStartAddress is left out, so it keeps its
            // 256, showing that omitted addresses are not touched.
            Bridge.Call("setDriveAddresses", new { processId = pid, station = "Drive_1", messageInStartAddress = 400, messageOutSafeStartAddress = 420, safeDestinationAddress = 77 });
            try
            {
                var drive = Bridge.Call("getDrives", new { processId = pid })[0];
                Assert.Equal(400, (int)drive["MessageInStartAddress"]);
                Assert.Equal(256, (int)drive["MessageOutStartAddress"]);
                Assert.Equal(420, (int)drive["MessageOutSafeStartAddress"]);
                Assert.Equal(77, (int)drive["SafeDestinationAddress"]);
            }
            finally { Bridge.Call("setDriveAddresses", new { processId = pid, station = "Drive_1", messageInStartAddress = 256, messageOutSafeStartAddress = 300, safeDestinationAddress = 500 }); }
        }

        [Fact]
        public void GetSafetyChannels_ListsFailsafeChannelsOfAllDevicesOrOne()
        {
            var pid = Bridge.Attach();
            // Without deviceName, every device is scanned. All six channels are on Io: filtering
            // by Io still gives 6, and PLC_1 gives none.
            var all = Bridge.Call("getSafetyChannels", new { processId = pid });
            Assert.Equal(6, all.Count());
            // A channel is identified by card name plus channel number, because both F-DI cards
            // number their channels the same way.
            var channel = all.First(c => (string)c["CardName"] == "F-DI 8x24VDC HF_1" && (int)c["Number"] == 2);
            Assert.Equal(3, (int)channel["Slot"]);
            Assert.Equal("ET200SP.HF", (string)channel["DeviceType"]);
            Assert.False((bool)channel["Active"]);
            Assert.Equal(1, (int)channel["SensorSupply"]);
            // A card type already known to carry failsafe channels is still scanned: both F-DI cards list theirs.
            Assert.Contains(all, c => (string)c["CardName"] == "F-DI 8x24VDC HF_2");
            Assert.Equal(6, Bridge.Call("getSafetyChannels", new { processId = pid, deviceName = Io }).Count());
            Assert.Empty(Bridge.Call("getSafetyChannels", new { processId = pid, deviceName = "PLC_1" }));
        }

        [Fact]
        public void SetSafetyChannel_WritesActivationAndSensorSettings()
        {
            var pid = Bridge.Attach();
            // Writes must match device, card, slot, number and ioType together. With slot 4 and
            // otherwise identical values, the call fails with "not found".
            var channel = new { processId = pid, deviceName = Io, cardName = "F-DI 8x24VDC HF_1", slot = 3, number = 2, ioType = "Input" };
            // Only Active and SensorEvaluation are written, and the read below shows SensorSupply
            // keeping its 1. The finally sets Active back to false and SensorEvaluation back to 0.
            Bridge.Call("setSafetyChannel", new { channel.processId, channel.deviceName, channel.cardName, channel.slot, channel.number, channel.ioType, active = true, sensorEvaluation = 2 });
            try
            {
                var read = Bridge.Call("getSafetyChannels", new { processId = pid, deviceName = Io }).Single(c => (int)c["Slot"] == 3 && (int)c["Number"] == 2);
                Assert.True((bool)read["Active"]);
                Assert.Equal(2, (int)read["SensorEvaluation"]);
                Assert.Equal(1, (int)read["SensorSupply"]);
                Assert.Contains("Safety channel not found",
                    Bridge.Failure("setSafetyChannel", new { channel.processId, channel.deviceName, channel.cardName, slot = 4, channel.number, channel.ioType, active = true }));
            }
            finally { Bridge.Call("setSafetyChannel", new { channel.processId, channel.deviceName, channel.cardName, channel.slot, channel.number, channel.ioType, active = false, sensorEvaluation = 0 }); }
        }

        [Fact]
        public void GetIoAddresses_FollowsTheDepthAndAddsCouplerTransferAreas()
        {
            var pid = Bridge.Attach();
            // depth limits how far below the station the item tree is searched. For Io, depth 1
            // finds no addresses, 2 finds 9, 3 still 9, and 4 adds the one address at depth 4,
            // giving 10.
            int Count(int depth) => Bridge.Call("getIoAddresses", new { processId = pid, deviceName = Io, depth }).Count();
            Assert.Equal(0, Count(1));
            Assert.Equal(9, Count(2));
            Assert.Equal(9, Count(3));
            Assert.Equal(10, Count(4));

            // The call without depth still returns the depth-4 address, so the default search
            // reaches at least that deep. That entry's bit offset comes back as text.
            var deep = Bridge.Call("getIoAddresses", new { processId = pid, deviceName = Io }).Single(a => (int)a["Depth"] == 4);
            Assert.Equal("4", (string)deep["BitOffset"]);
            Assert.Equal(2, (int)deep["PotGroup"]);
            // The first address on slot 3, the F-DI card, carries EndAddr 15 and its failsafe
            // destination address as text.
            var failsafe = Bridge.Call("getIoAddresses", new { processId = pid, deviceName = Io }).First(a => (int)a["Slot"] == 3);
            Assert.Equal(15, (int)failsafe["EndAddr"]);
            Assert.Equal("65534", (string)failsafe["FDestAddr"]);

            // The coupler's two transfer areas appear even at depth 1, each with its own direction
            // and end address. Transfer area_1 is listed first.
            var coupler = Bridge.Call("getIoAddresses", new { processId = pid, deviceName = "Coupler_1", depth = 1 });
            Assert.Equal(new[] { "Transfer area_1:Input:103", "Transfer area_2:Output:101" }, coupler.Select(a => a["CardName"] + ":" + a["Type"] + ":" + a["EndAddr"]));
        }

        [Fact]
        public void SetIoAddress_PrefersTheExactBitOffsetThenFallsBackToTheStart()
        {
            var pid = Bridge.Attach();
            // The slot-2 output card has two addresses that start as 4.0/0 and 4.4/0, which the
            // check after the finally expects again. Outputs lists them as start.bit/potential
            // group in list order.
            var card = new { processId = pid, deviceName = Io, cardName = "DQ 8x24VDC/0.5A ST_1", slot = 2, ioType = "Output" };
            string Outputs() => string.Join(" ", Bridge.Call("getIoAddresses", new { processId = pid, deviceName = Io })
                .Where(a => (int)a["Slot"] == 2).Select(a => a["StartAddr"] + "." + a["BitOffset"] + "/" + a["PotGroup"]));
            try
            {
                // Start 4 with bit 4 matches the 4.4 address exactly, so that one moves to 6. The
                // new potential group 3 then shows on both of the card's addresses.
                Bridge.Call("setIoAddress", new { card.processId, card.deviceName, card.cardName, card.slot, card.ioType, startAddress = 4, bitOffset = 4, startAddressNew = 6, potentialGroup = 3 });
                Assert.Equal("4.0/3 6.4/3", Outputs());
                // No address matches start 4 with bit 2, so the call falls back to the one that
                // merely starts at 4 (4.0) and moves it to 8. No potentialGroup is passed, so
                // group 3 stays.
                Bridge.Call("setIoAddress", new { card.processId, card.deviceName, card.cardName, card.slot, card.ioType, startAddress = 4, bitOffset = 2, startAddressNew = 8 });
                Assert.Equal("8.0/3 6.4/3", Outputs());
            }
            finally
            {
                // The undo runs in reverse: 8.0 goes back to 4 and the group is reset to 0, then
                // 6.4 goes back to 4. The check after the finally confirms 4.0/0 4.4/0.
                Bridge.Call("setIoAddress", new { card.processId, card.deviceName, card.cardName, card.slot, card.ioType, startAddress = 8, bitOffset = 0, startAddressNew = 4, potentialGroup = 0 });
                Bridge.Call("setIoAddress", new { card.processId, card.deviceName, card.cardName, card.slot, card.ioType, startAddress = 6, bitOffset = 4, startAddressNew = 4 });
            }
            Assert.Equal("4.0/0 4.4/0", Outputs());
        }

        [Fact]
        public void SetIoAddress_ReachesCouplerTransferAreasOnlyWithTheExactBitOffset()
        {
            var pid = Bridge.Attach();
            var area = new { processId = pid, deviceName = "Coupler_1", cardName = "Transfer area_1", slot = 1, ioType = "Input", startAddress = 100 };
            // Transfer areas get no start-only fallback: bit 3 matches nothing and the call fails,
            // while the exact bit 0 succeeds.
            Assert.Contains("IO address not found",
                Bridge.Failure("setIoAddress", new { area.processId, area.deviceName, area.cardName, area.slot, area.ioType, area.startAddress, bitOffset = 3, startAddressNew = 110 }));
            Bridge.Call("setIoAddress", new { area.processId, area.deviceName, area.cardName, area.slot, area.ioType, area.startAddress, bitOffset = 0, startAddressNew = 110 });
            try
            {
                // Index 0 is Transfer area_1, the first area in the coupler's list.
                Assert.Equal(110, (int)Bridge.Call("getIoAddresses", new { processId = pid, deviceName = "Coupler_1" })[0]["StartAddr"]);
            }
            finally { Bridge.Call("setIoAddress", new { area.processId, area.deviceName, area.cardName, area.slot, area.ioType, startAddress = 110, bitOffset = 0, startAddressNew = 100 }); }
        }

        [Fact]
        public void LoginSafety_NeedsThePasswordAndLogoutEndsTheSession()
        {
            var pid = Bridge.Attach();
            // The logon state is read from the PLC_1 entry of getProject's Plcs, so each check
            // goes through the project summary.
            bool LoggedOn() => (bool)Bridge.Call("getProject", new { processId = pid })["Plcs"].Single(p => (string)p["Name"] == "PLC_1")["IsLoggedOn"];
            // A wrong password fails and leaves the PLC logged off.
            Assert.Contains("wrong password", Bridge.Failure("loginSafety", new { processId = pid, station = "PLC_1", plcName = "PLC_1", password = "guess" }));
            Assert.False(LoggedOn());
            try
            {
                Assert.True((bool)Bridge.Call("loginSafety", new { processId = pid, station = "PLC_1", plcName = "PLC_1", password = "safe123" })["ok"]);
                Assert.True(LoggedOn());
            }
            finally { Bridge.Call("logoutSafety", new { processId = pid, station = "PLC_1", plcName = "PLC_1" }); }
            // This check runs after the finally, so it proves that logoutSafety ended the session.
            Assert.False(LoggedOn());
            // PLC_2 has no safety administrator, so even logging out of it fails.
            Assert.Contains("PLC 'PLC_2' has no safety administrator.", Bridge.Failure("logoutSafety", new { processId = pid, station = "Station_2", plcName = "PLC_2" }));
        }

        [Fact]
        public void GetProjectStatistics_FillsHardwareNetworkAndPlcSections()
        {
            // An empty Errors list means every section was gathered without a failure.
            var stats = Bridge.Call("getProjectStatistics", new { processId = Bridge.Attach() });
            Assert.Empty(stats["Errors"]);
            Assert.Equal("Line1", (string)stats["Project"]["Name"]);
            var hardware = stats["Hardware"];
            Assert.Equal(9, (int)hardware["DeviceCount"]);
            Assert.Equal(9, (int)hardware["PlcControllerCount"]);
            Assert.Equal(1, (int)hardware["SafetyDeviceCount"]);
            // The safety counts match the other tests: six safety channels as from
            // getSafetyChannels, and one safety drive, Drive_1.
            Assert.Equal(3, (int)hardware["SafetyModuleCount"]);
            Assert.Equal(1, (int)hardware["SafetyDriveCount"]);
            Assert.Equal(6, (int)hardware["SafetyChannelCount"]);
            Assert.Equal(2, (int)hardware["SafetyOutputCount"]);
            // Twelve IO addresses: the ten Io addresses found at depth 4 plus the coupler's two
            // transfer areas.
            Assert.Equal(12, (int)hardware["IoAddressCount"]);
            Assert.Equal(2, (int)hardware["DevicesByType"]["System:Device.S71500"]);
            var network = stats["Network"];
            // These match the node lists. There are five PROFINET nodes, four of them on PN/IE_1,
            // and two IO controllers. There are two PROFIBUS segments, and two AS-i nodes, the
            // master PLC_1 and the slave.
            Assert.Equal(5, (int)network["ProfinetNodeCount"]);
            Assert.Equal(2, (int)network["ProfinetIoControllerCount"]);
            Assert.Equal(4, (int)network["ProfinetNodesBySubnet"]["PN/IE_1"]);
            Assert.Equal(2, (int)network["ProfibusSegmentCount"]);
            Assert.Equal(2, (int)network["AsiNodeCount"]);
            var plc = stats["Plc"];
            Assert.Equal(4, (int)plc["PlcCount"]);
            // Only PLC_1 counts as a safety PLC with a password, matching HasPassword in
            // getProject.
            Assert.Equal(1, (int)plc["SafetyPlcWithPasswordCount"]);
            Assert.Equal(1, (int)plc["Plcs"].Single(p => (string)p["Name"] == "PLC_1")["TagsByDataType"]["Real"]);
        }
    }
}
