/*
 * Runs PLC software calls through the bridge and checks the JSON trees it returns, for reads,
 * compiles and exports that are then imported again. Each bridge call takes an anonymous object
 * whose properties are its named arguments. Its processId always comes from Bridge.Attach(),
 * called in the same test. Tests that change the project either import into an "Imported" folder,
 * replace the same-named object, or undo the change in a finally block. The message-limit test
 * points the bridge at its own project folder and points it back to the stub projects afterwards.
 * The last two tests call WatchTableXmlWriter.BuildWatchTableXml directly and parse the XML it
 * returns.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using TiaBridge.Openness;
using Xunit;

namespace TiaBridge.Tests
{
    /// <summary>
    /// PLC software, compile, import and export (issue 4). Imports go to folders no other test
    /// counts, or replace the object they came from; other changes are put back.
    /// </summary>
    public class SoftwareTests
    {
        /// <summary>
        /// Single throws when no entry, or more than one, has DeviceItemName "PLC_1", so a missing
        /// or duplicated PLC fails the test here.
        /// </summary>
        static JToken Plc1(JToken software) => software.Single(p => (string)p["DeviceItemName"] == "PLC_1");

        /// <summary>
        /// Casts each item's "Name" to string in sequence order; an item without "Name" yields null
        /// in the array.
        /// </summary>
        static string[] Names(JToken items) => items.Select(i => (string)i["Name"]).ToArray();

        [Fact]
        public void GetSoftware_ReadsEveryPlcWithAllFourSections()
        {
            var software = Bridge.Call("getSoftware", new { processId = Bridge.Attach() });
            // Assert.Equal compares sequences in order, so this also fixes the enumeration order:
            // PLC_3a and PLC_3b come before PLC_2, which is not name order.
            Assert.Equal(new[] { "PLC_1", "PLC_3a", "PLC_3b", "PLC_2" }, software.Select(p => (string)p["DeviceItemName"]));
            var plc = Plc1(software);
            Assert.Equal("Program blocks", (string)plc["Blocks"]["Name"]);
            Assert.Equal(new[] { "Main", "Motor", "Scale", "Settings" }, Names(plc["Blocks"]["Blocks"]));
            // Kinds pair up with the names above by position: Main is an OB, Motor an FB, Scale an
            // FC and Settings a DB.
            Assert.Equal(new[] { "OB", "FB", "FC", "DB" }, plc["Blocks"]["Blocks"].Select(b => (string)b["Kind"]));
            Assert.Equal("Default tag table", (string)plc["TagTables"]["TagTables"][0]["Name"]);
            Assert.Equal("UDT_Motor", (string)plc["Types"]["Types"][0]["Name"]);
            Assert.Equal("Commissioning", (string)plc["WatchTables"]["WatchTables"][0]["Name"]);
        }

        [Fact]
        public void GetSoftwareExplorer_ReadsTheBlockTreesOnly()
        {
            var plc = Plc1(Bridge.Call("getSoftwareExplorer", new { processId = Bridge.Attach() }));
            // Walks one group level down: the Motors group's first block is expected to be
            // inconsistent, and its first subgroup's first block is F_Door.
            var motors = plc["Blocks"]["Groups"].Single(g => (string)g["Name"] == "Motors");
            Assert.False((bool)motors["Blocks"][0]["IsConsistent"]);
            Assert.Equal("F_Door", (string)motors["Groups"][0]["Blocks"][0]["Name"]);
            // The explorer call still returns the tag table section, but as an empty list;
            // Assert.Empty would fail on a missing token.
            Assert.Empty(plc["TagTables"]["TagTables"]);
        }

        [Fact]
        public void GetSoftwareExplorerPlc_ReadsOnePlc()
        {
            var plc = Bridge.Call("getSoftwareExplorerPlc", new { processId = Bridge.Attach(), plcName = "PLC_2" });
            Assert.Equal("PLC_2", (string)plc["DeviceItemName"]);
            Assert.Equal(new[] { "Main" }, Names(plc["Blocks"]["Blocks"]));
        }

        [Fact]
        public void GetSoftwareExplorerFolder_MatchesNamesIgnoringCaseAndNeverAnEmptySegment()
        {
            var pid = Bridge.Attach();
            // "motors" and "SAFETY" resolve to Motors/Safety because segment matching ignores
            // case; the returned Name keeps the stored casing "Safety".
            var folder = Bridge.Call("getSoftwareExplorerFolder", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "motors", "SAFETY" } });
            Assert.Equal("Safety", (string)folder["Name"]);
            Assert.Equal(new[] { "F_Door" }, Names(folder["Blocks"]));
            // An empty path resolves to the root block folder itself.
            Assert.Equal("Program blocks", (string)Bridge.Call("getSoftwareExplorerFolder", new { processId = pid, plcName = "PLC_1", folderPath = new string[0] })["Name"]);
            // A blank segment is neither skipped nor trimmed. The message joins the segments with
            // " / ", so "Motors" and " " give "Motors /  ", with the separator's space followed by
            // the segment's own space.
            Assert.Contains("Block folder 'Motors /  ' not found in 'PLC_1'.",
                Bridge.Failure("getSoftwareExplorerFolder", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Motors", " " } }));
        }

        [Fact]
        public void GetSoftwareExplorerBlock_NeedsNumberAndName()
        {
            var pid = Bridge.Attach();
            // The lookup needs both values to match: Conveyor is block 10, so asking for 11 with
            // the right name fails, and the message echoes the number given.
            var block = Bridge.Call("getSoftwareExplorerBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 10, blockName = "Conveyor" });
            Assert.Equal("GRAPH", (string)block["ProgrammingLanguage"]);
            Assert.True((bool)block["IsOptimized"]);
            Assert.Contains("Block 'Conveyor' (#11) not found in 'PLC_1'.",
                Bridge.Failure("getSoftwareExplorerBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 11, blockName = "Conveyor" }));
        }

        [Fact]
        public void GetSoftwareTagTables_ReadsTablesTagsAndFolders()
        {
            var tables = Plc1(Bridge.Call("getSoftwareTagTables", new { processId = Bridge.Attach() }))["TagTables"];
            Assert.True((bool)tables["TagTables"][0]["IsDefault"]);
            // Tags[2] is Speed, the third tag in the order that the PLC-only call below reads.
            Assert.Equal("%MW10", (string)tables["TagTables"][0]["Tags"][2]["LogicalAddress"]);
            Assert.Equal("Motors", (string)tables["Groups"][0]["TagTables"][0]["Name"]);
        }

        [Fact]
        public void GetSoftwareTagTablesPlc_ReadsOnePlc()
        {
            var plc = Bridge.Call("getSoftwareTagTablesPlc", new { processId = Bridge.Attach(), plcName = "PLC_1" });
            Assert.Equal(new[] { "Start", "Stop", "Speed", "Temperature" }, Names(plc["TagTables"]["TagTables"][0]["Tags"]));
            // The tag table call leaves the block section present but empty.
            Assert.Empty(plc["Blocks"]["Blocks"]);
        }

        [Fact]
        public void GetSoftwareTypes_ReadsTypesWithConsistency()
        {
            var types = Plc1(Bridge.Call("getSoftwareTypes", new { processId = Bridge.Attach() }))["Types"];
            var common = types["Groups"].Single(g => (string)g["Name"] == "Common");
            // UDT_Valve comes before UDT_Point, so types keep their stored order rather than being
            // sorted.
            Assert.Equal(new[] { "UDT_Valve", "UDT_Point" }, Names(common["Types"]));
        }

        [Fact]
        public void GetSoftwareTypesFolder_ReadsOneFolder()
        {
            var folder = Bridge.Call("getSoftwareTypesFolder", new { processId = Bridge.Attach(), plcName = "PLC_1", folderPath = new[] { "common" } });
            Assert.Equal("Common", (string)folder["Name"]);
            // The folder's first type is UDT_Valve, the same type that the compile tests report as
            // failing.
            Assert.False((bool)folder["Types"][0]["IsConsistent"]);
        }

        [Fact]
        public void GetSoftwareWatchTables_ReadsTablesAndFolders()
        {
            var tables = Plc1(Bridge.Call("getSoftwareWatchTables", new { processId = Bridge.Attach() }))["WatchTables"];
            Assert.Equal("Watch and force tables", (string)tables["Name"]);
            Assert.Equal("Tests", (string)tables["Groups"][0]["Name"]);
        }

        [Fact]
        public void GetSoftwareWatchTablesFolder_ReadsOneFolder()
        {
            var folder = Bridge.Call("getSoftwareWatchTablesFolder", new { processId = Bridge.Attach(), plcName = "PLC_1", folderPath = new[] { "Tests" } });
            Assert.Contains("Motor test", Names(folder["WatchTables"]));
        }

        [Fact]
        public void UpdatePlcBlock_RenamesRelayoutsAndRenumbers()
        {
            var pid = Bridge.Attach();
            // A whitespace-only name is rejected, and the failure text carries the exception type
            // in front of the message.
            Assert.Contains("ArgumentException: Block name must not be empty.",
                Bridge.Failure("updatePlcBlock", new { processId = pid, plcName = "PLC_1", blockName = "Scale", blockNumber = 2, name = "  " }));
            // The new name is given with spaces around it, yet the lookup below finds "Scale_New",
            // so the name is trimmed. The same call renumbers the block from 2 to 5 and sets it
            // optimized.
            Assert.True((bool)Bridge.Call("updatePlcBlock", new { processId = pid, plcName = "PLC_1", blockName = "Scale", blockNumber = 2, name = " Scale_New ", newNumber = 5, optimized = true })["ok"]);
            // The finally block renames the block back to Scale, renumbers it to 2 and clears
            // optimized, so the other tests see it unchanged even when the assert fails; the check
            // after it confirms the undo.
            try
            {
                var block = Bridge.Call("getSoftwareExplorerBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 5, blockName = "Scale_New" });
                Assert.True((bool)block["IsOptimized"]);
            }
            finally { Bridge.Call("updatePlcBlock", new { processId = pid, plcName = "PLC_1", blockName = "Scale_New", blockNumber = 5, name = "Scale", newNumber = 2, optimized = false }); }
            Assert.False((bool)Bridge.Call("getSoftwareExplorerBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 2, blockName = "Scale" })["IsOptimized"]);
        }

        [Fact]
        public void Compile_ReportsEachPlcWithTheMarkedErrors()
        {
            var result = Bridge.Call("compile", new { processId = Bridge.Attach() });
            // Both project-wide errors come from PLC_1, one from the block Conveyor and one from
            // the type UDT_Valve, which is why PLC_2 still reports Success.
            Assert.Equal(2, (int)result["ErrorCount"]);
            var plc = result["Plcs"].Single(p => (string)p["Name"] == "PLC_1");
            Assert.Equal("Error", (string)plc["State"]);
            // Each message is the object name, a colon and the error text, listed block first,
            // then type.
            Assert.Equal(new[] { "Conveyor: Tag 'Speed_Setpoint' is not defined.", "UDT_Valve: Data type 'ValveState' is not defined." }, plc["Messages"].Values<string>());
            Assert.Equal("Success", (string)result["Plcs"].Single(p => (string)p["Name"] == "PLC_2")["State"]);
        }

        [Fact]
        public void CompilePlcSoftware_CompilesOnePlc()
        {
            var pid = Bridge.Attach();
            // PLC_1 fails on its own for the same two marked objects.
            Assert.Equal("Error", (string)Bridge.Call("compilePlcSoftware", new { processId = pid, plcName = "PLC_1" })["State"]);
            var plc2 = Bridge.Call("compilePlcSoftware", new { processId = pid, plcName = "PLC_2" });
            Assert.Equal("Success", (string)plc2["State"]);
            Assert.Equal(0, (int)plc2["ErrorCount"]);
        }

        [Fact]
        public void CompilePlcBlock_FailsOnlyForTheMarkedBlock()
        {
            var pid = Bridge.Attach();
            var conveyor = Bridge.Call("compilePlcBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 10, blockName = "Conveyor" });
            // A block result is named "<plc> / <block>".
            Assert.Equal("PLC_1 / Conveyor", (string)conveyor["Name"]);
            Assert.Equal("Error", (string)conveyor["State"]);
            Assert.Equal(new[] { "Conveyor: Tag 'Speed_Setpoint' is not defined." }, conveyor["Messages"].Values<string>());
            // Only the marked block fails, so Main in the same PLC compiles with Success.
            Assert.Equal("Success", (string)Bridge.Call("compilePlcBlock", new { processId = pid, plcName = "PLC_1", blockNumber = 1, blockName = "Main" })["State"]);
        }

        [Fact]
        public void CompilePlcType_FindsTheTypeIgnoringCase()
        {
            var pid = Bridge.Attach();
            // The type name is matched ignoring case, so "udt_valve" finds UDT_Valve and
            // "UDT_POINT" finds UDT_Point, whose result Name keeps the stored casing.
            Assert.Equal("Error", (string)Bridge.Call("compilePlcType", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Common" }, typeName = "udt_valve" })["State"]);
            var point = Bridge.Call("compilePlcType", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Common" }, typeName = "UDT_POINT" });
            Assert.Equal("PLC_1 / UDT_Point", (string)point["Name"]);
            Assert.Equal("Success", (string)point["State"]);
        }

        [Fact]
        public void Compile_KeepsAtMostAHundredMessages()
        {
            var folder = Bridge.TempDir();
            // Builds 120 FBs numbered 1 to 120, each carrying its own CompileError text, so 120
            // errors are expected.
            var blocks = string.Concat(Enumerable.Range(1, 120).Select(i =>
                "<FB Name=\"Broken" + i + "\" Number=\"" + i + "\" ProgrammingLanguage=\"SCL\" CompileError=\"Error " + i + "\" />"));
            // The project has one PLC named "CPU" and empty tag, type and watch sections around
            // the broken blocks.
            File.WriteAllText(Path.Combine(folder, "Broken.xml"),
                "<Project Name=\"Broken\"><Device Name=\"S\"><DeviceItem Name=\"CPU\"><PlcSoftware Name=\"CPU\"><Blocks Name=\"Program blocks\">" + blocks +
                "</Blocks><TagTables /><Types /><WatchTables /></PlcSoftware></DeviceItem></Device></Project>");
            // Switches the project folder for the Attach below; the finally block restores the
            // stub projects so later tests attach to the usual project.
            Bridge.UseProjects(folder);
            try
            {
                var result = Bridge.Call("compilePlcSoftware", new { processId = Bridge.Attach("Broken.xml"), plcName = "CPU" });
                // ErrorCount counts all 120 errors, but only 100 messages are kept. The last kept
                // message is Broken100's, so the first 100 survive in block order and 101 to 120
                // are dropped.
                Assert.Equal(120, (int)result["ErrorCount"]);
                Assert.Equal(100, result["Messages"].Count());
                Assert.Equal("Broken100: Error 100", (string)result["Messages"].Last());
            }
            finally { Bridge.UseProjects(Path.Combine(Bridge.Root, "stubs", "projects")); }
        }

        [Fact]
        public void ExportPlcBlockSource_ThenImportIntoAnotherFolder()
        {
            var pid = Bridge.Attach();
            // The test never creates the "nested" directory, so the export must succeed into a
            // directory that does not exist yet.
            var file = Path.Combine(Bridge.TempDir(), "nested", "Scale.xml");
            Assert.True((bool)Bridge.Call("exportPlcBlockSource", new { processId = pid, plcName = "PLC_1", blockName = "Scale", blockNumber = 2, filePath = file })["ok"]);
            // Scale is an FC, so the last element under the export root is SW.Blocks.FC.
            Assert.Equal("SW.Blocks.FC", XDocument.Load(file).Root.Elements().Last().Name.LocalName);

            // Importing into "Imported" leaves the original Scale and the block folders counted by
            // other tests untouched.
            var imported = Bridge.Call("importPlcBlockSource", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" }, filePath = file });
            Assert.Equal(1, (int)imported["importedBlockCount"]);
            Assert.Equal("FBD", (string)imported["importedBlocks"][0]["ProgrammingLanguage"]);
            Assert.Contains("Scale", Names(Bridge.Call("getSoftwareExplorerFolder", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" } })["Blocks"]));
        }

        [Fact]
        public void ExportPlcBlockSd_ThenImportTheDocuments()
        {
            var pid = Bridge.Attach();
            var dir = Bridge.TempDir();
            var exported = Bridge.Call("exportPlcBlockSd", new { processId = pid, plcName = "PLC_1", blockName = "Motor", blockNumber = 1, targetDirectory = dir });
            // An SD export writes two files named after the block, the .s7dcl file first and the
            // .s7res file second, both in the target directory.
            Assert.Equal(new[] { Path.Combine(dir, "Motor.s7dcl"), Path.Combine(dir, "Motor.s7res") }, exported["exportedFiles"].Values<string>());

            // The import is given the .s7res path and yields exactly one block, Motor.
            var imported = Bridge.Call("importPlcBlockSd", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" }, filePath = Path.Combine(dir, "Motor.s7res") });
            Assert.Equal("Motor", (string)Assert.Single(imported["importedBlocks"])["Name"]);

            // The .s7dcl file is overwritten with only a block header, so the next import must
            // fail. The message names the block and then the file.
            File.WriteAllText(Path.Combine(dir, "Motor.s7dcl"), "FUNCTION_BLOCK \"Motor\"");
            Assert.Contains("SIMATIC SD import of 'Motor' failed. (Motor.s7dcl:",
                Bridge.Failure("importPlcBlockSd", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" }, filePath = Path.Combine(dir, "Motor.s7dcl") }));
        }

        [Fact]
        public void ExportPlcTagTable_ThenImportReplacesTheSameNamedTable()
        {
            var pid = Bridge.Attach();
            var file = Path.Combine(Bridge.TempDir(), "motors.xml");
            // The table name "MOTORS" is matched ignoring case against the Motors table in Drives,
            // and its export holds two PlcTag elements.
            Assert.True((bool)Bridge.Call("exportPlcTagTable", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Drives" }, tableName = "MOTORS", filePath = file })["ok"]);
            Assert.Equal(2, XDocument.Load(file).Descendants("SW.Tags.PlcTag").Count());

            // Importing back into Drives replaces the table of the same name instead of adding
            // one: afterwards Drives holds only Motors, with the same two tags.
            var imported = Bridge.Call("importPlcTagTableSource", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Drives" }, filePath = file });
            Assert.Equal(1, (int)imported["importedTagTableCount"]);
            var drives = Bridge.Call("getSoftwareTagTablesPlc", new { processId = pid, plcName = "PLC_1" })["TagTables"]["Groups"][0];
            Assert.Equal(new[] { "Motors" }, Names(drives["TagTables"]));
            Assert.Equal(new[] { "Motor1_On", "Motor1_Speed" }, Names(drives["TagTables"][0]["Tags"]));
        }

        [Fact]
        public void ExportPlcType_ThenImportIntoAnotherFolder()
        {
            var pid = Bridge.Attach();
            var file = Path.Combine(Bridge.TempDir(), "point.xml");
            Assert.True((bool)Bridge.Call("exportPlcType", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Common" }, typeName = "udt_point", filePath = file })["ok"]);
            Assert.Equal(1, (int)Bridge.Call("importPlcTypeSource", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" }, filePath = file })["importedTypeCount"]);
            Assert.Contains("UDT_Point", Names(Bridge.Call("getSoftwareTypesFolder", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Imported" } })["Types"]));
        }

        [Fact]
        public void ExportPlcWatchTable_ThenImportItFromXmlAndFromCsv()
        {
            var pid = Bridge.Attach();
            var dir = Bridge.TempDir();
            var xml = Path.Combine(dir, "commissioning.xml");
            // An empty folder path means the root watch table folder, and "commissioning" is
            // matched ignoring case.
            Assert.True((bool)Bridge.Call("exportPlcWatchTable", new { processId = pid, plcName = "PLC_1", folderPath = new string[0], tableName = "commissioning", filePath = xml })["ok"]);
            Assert.Equal(1, (int)Bridge.Call("importPlcWatchTableSource", new { processId = pid, plcName = "PLC_1", folderPath = new string[0], filePath = xml })["importedWatchTableCount"]);

            var csv = Path.Combine(dir, "Line_Check.csv");
            // Each CSV line is name, address, type and comment, and a line starting with "#" is a
            // comment line; the file name Line_Check becomes the table name.
            File.WriteAllText(csv, "Start,%I0.0,bool,start button\n#Drives\nSpeed,%MW10,int,\n");
            Assert.Equal(1, (int)Bridge.Call("importPlcWatchTableSource", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Tests" }, filePath = csv })["importedWatchTableCount"]);
            Assert.Contains("Line_Check", Names(Bridge.Call("getSoftwareWatchTablesFolder", new { processId = pid, plcName = "PLC_1", folderPath = new[] { "Tests" } })["WatchTables"]));
            // The root still lists only the Commissioning table and the Tests group, so the XML
            // re-import replaced Commissioning, and the CSV table landed in Tests only.
            Assert.Equal(new[] { "Commissioning", "Tests" }, Names(Bridge.Call("getSoftwareWatchTablesFolder", new { processId = pid, plcName = "PLC_1", folderPath = new string[0] })["WatchTables"])
                .Concat(Names(Bridge.Call("getSoftwareWatchTablesFolder", new { processId = pid, plcName = "PLC_1", folderPath = new string[0] })["Groups"])));
        }

        [Fact]
        public void WatchTableXml_TurnsEachCsvLineIntoOneEntry()
        {
            // The five CSV lines give four entries because the blank line is dropped. "#Note"
            // becomes a comment entry, "too,few" an entry with an empty address, and the type
            // "percent" maps to no known display format.
            var xml = XDocument.Parse(WatchTableXmlWriter.BuildWatchTableXml("V21 SP1", "Mixed",
                "Start,%I0.0,INT,first & only\r\n\r\n#Note\r\ntoo,few\r\nFlow,%MD4,percent,c\r\n"));
            // "V21 SP1" keeps only the major version, giving V21.
            Assert.Equal("V21", (string)xml.Root.Element("Engineering").Attribute("version"));
            var entries = xml.Descendants("ObjectList").First().Elements().ToList();
            // Only the part of each element name after its last dot is compared.
            Assert.Equal(new[] { "PlcWatchTableEntry", "PlcWatchTableEntry", "PlcTableCommentEntry", "PlcWatchTableEntry" },
                entries.Select(e => e.Name.LocalName.Substring(e.Name.LocalName.LastIndexOf('.') + 1)));
            // The type "INT" maps to the display format DEC_signed.
            Assert.Equal("DEC_signed", (string)entries[0].Descendants("DisplayFormat").Single());
            // The "&" in the comment survives the XML round trip and reads back as the literal
            // text.
            Assert.Equal("first & only", (string)entries[0].Descendants("Text").Single());
            Assert.Equal("", (string)entries[1].Descendants("Address").Single());
            Assert.Equal("Note", (string)entries[2].Descendants("Text").Single());
            // An unknown type such as "percent" gives the display format Undef.
            Assert.Equal("Undef", (string)entries[3].Descendants("DisplayFormat").Single());
            // Every ID attribute in the document, in document order, must read 0, 1, 2 and so on
            // up to 12, with no gap or repeat.
            Assert.Equal(Enumerable.Range(0, 13).Select(i => i.ToString()), xml.Descendants().Attributes("ID").Select(a => a.Value));
        }

        [Fact]
        public void WatchTableXml_VersionKeepsTheMajorNumberOrFallsBack()
        {
            // Builds a table from an empty CSV and reads back only the version attribute of the
            // Engineering element.
            string Version(string given) => (string)XDocument.Parse(WatchTableXmlWriter.BuildWatchTableXml(given, "T", "")).Root.Element("Engineering").Attribute("version");
            // A lowercase "v" and a minor part are accepted: "v21.1" and "21 SP1" both give V21.
            Assert.Equal("V21", Version("v21.1"));
            Assert.Equal("V21", Version("21 SP1"));
            // Input with no major number, blank or "Vx", falls back to V18.
            Assert.Equal("V18", Version("  "));
            Assert.Equal("V18", Version("Vx"));
        }
    }
}
