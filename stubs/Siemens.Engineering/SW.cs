// Stand-in for the TIA Portal Openness API (Siemens.Engineering.SW and .Compiler): PLC software
// with its block, tag table, type and watch table folders, compiling, and XML export and import,
// all on the loaded project file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;

namespace Siemens.Engineering.SW
{
    public abstract class Software : EngineeringObject
    {
        internal Software(XElement element) : base(element) { }
    }

    public sealed class PlcSoftware : Software
    {
        internal PlcSoftware(XElement element) : base(element) { }

        public Blocks.PlcBlockGroup BlockGroup => Child<Blocks.PlcBlockGroup>("Blocks");
        public Tags.PlcTagTableGroup TagTableGroup => Child<Tags.PlcTagTableGroup>("TagTables");
        public Types.PlcTypeGroup TypeGroup => Child<Types.PlcTypeGroup>("Types");
        public WatchAndForceTables.PlcWatchAndForceTableGroup WatchAndForceTableGroup => Child<WatchAndForceTables.PlcWatchAndForceTableGroup>("WatchTables");

        internal override object FindService(Type type) =>
            type == typeof(ICompilable) ? new Compilable(Name, Element.Descendants().Select(Wrap).OfType<CompiledObject>()) : null;
    }

    public enum DocumentResultState { Success, Failed }

    [Flags]
    public enum ImportDocumentOptions { None = 0, Override = 1 }

    public sealed class DocumentResultMessage
    {
        internal DocumentResultMessage(string message) { Message = message; }

        public string Message { get; }
    }

    public sealed class DocumentResultMessageComposition : Composition<DocumentResultMessage>
    {
        internal DocumentResultMessageComposition(IList<DocumentResultMessage> messages) : base(() => messages) { }
    }

    public sealed class DocumentExportResult
    {
        internal DocumentExportResult(DocumentResultState state, params string[] messages)
        {
            State = state;
            Messages = new DocumentResultMessageComposition(messages.Select(m => new DocumentResultMessage(m)).ToList());
        }

        public DocumentResultState State { get; }
        public DocumentResultMessageComposition Messages { get; }
    }

    public sealed class DocumentImportResult
    {
        internal DocumentImportResult(DocumentResultState state, IList<Blocks.PlcBlock> blocks, params string[] messages)
        {
            State = state;
            ImportedPlcBlocks = blocks;
            Messages = new DocumentResultMessageComposition(messages.Select(m => new DocumentResultMessage(m)).ToList());
        }

        public DocumentResultState State { get; }
        public DocumentResultMessageComposition Messages { get; }
        public IList<Blocks.PlcBlock> ImportedPlcBlocks { get; }
    }

    /// <summary>
    /// A block or type: "IsConsistent" is its state until it is compiled, and "CompileError" marks
    /// one whose compile fails with that text.
    /// </summary>
    public abstract class CompiledObject : EngineeringObject
    {
        internal CompiledObject(XElement element) : base(element) { }

        internal override string[] Wiring => new[] { "CompileError" };

        public bool IsConsistent => Element.Attribute("IsConsistent") == null || Bool("IsConsistent");

        internal override object FindService(Type type) => type == typeof(ICompilable) ? new Compilable(Name, new[] { this }) : null;

        /// <summary>
        /// The options argument is ignored here and the file is simply saved, overwriting any file
        /// at that path. In the Openness API the export options decide whether default values and
        /// read-only attributes are written.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => Document.Export(Element, path.FullName);
    }

    /// <summary>
    /// The Openness XML document shape: Document > element named for the object's kind (e.g.
    /// SW.Blocks.FB) > AttributeList and ObjectList. Import turns it back into project elements.
    /// </summary>
    internal static class Document
    {
        static readonly string[] Hidden = { "readonly", "CompileError", "CompositionName" };

        static string KindName(string element)
        {
            switch (element)
            {
                case "OB": case "FB": case "FC": case "GlobalDB": case "InstanceDB": return "SW.Blocks." + element;
                case "PlcTagTable": case "PlcTag": return "SW.Tags." + element;
                case "PlcStruct": return "SW.Types." + element;
                case "PlcWatchTable": case "PlcWatchTableEntry": case "PlcTableCommentEntry": return "SW.WatchAndForceTables." + element;
                default: return element;
            }
        }

        internal static XDocument Build(XElement element)
        {
            int id = 0;
            return new XDocument(new XElement("Document",
                new XElement("Engineering", new XAttribute("version", "V21")),
                ToDocument(element, ref id)));
        }

        internal static void Export(XElement element, string path) => Build(element).Save(path);

        static XElement ToDocument(XElement element, ref int id)
        {
            var result = new XElement(KindName(element.Name.LocalName), new XAttribute("ID", id++));
            var composition = (string)element.Attribute("CompositionName");
            if (composition != null) result.Add(new XAttribute("CompositionName", composition));
            result.Add(new XElement("AttributeList", element.Attributes()
                .Where(a => !Hidden.Contains(a.Name.LocalName))
                .Select(a => new XElement(a.Name.LocalName, a.Value))));
            if (element.HasElements)
            {
                var objects = new XElement("ObjectList");
                foreach (var child in element.Elements()) objects.Add(ToDocument(child, ref id));
                result.Add(objects);
            }
            return result;
        }

        /// <summary>The objects of a document file, as project elements; throws on a file that is not one.</summary>
        internal static List<XElement> Read(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "Document") throw new XmlException("'" + path + "' is not an Openness document.");
            var objects = root.Elements().Where(e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo").Select(FromDocument).ToList();
            if (objects.Count == 0) throw new XmlException("'" + path + "' holds no object.");
            return objects;
        }

        static XElement FromDocument(XElement element)
        {
            var name = element.Name.LocalName;
            var result = new XElement(name.Substring(name.LastIndexOf('.') + 1));
            var composition = (string)element.Attribute("CompositionName");
            if (composition != null) result.SetAttributeValue("CompositionName", composition);
            foreach (var attribute in element.Elements("AttributeList").Elements())
                result.SetAttributeValue(attribute.Name.LocalName, attribute.Value);
            foreach (var child in element.Elements("ObjectList").Elements())
                result.Add(FromDocument(child));
            return result;
        }

        /// <summary>Adds the file's objects to the folder element, replacing same-named ones on Override.</summary>
        internal static List<T> Import<T>(XElement folder, string path, bool overrideExisting, params string[] kinds) where T : EngineeringObject
        {
            var objects = Read(path);
            var wrong = objects.FirstOrDefault(o => !kinds.Contains(o.Name.LocalName));
            if (wrong != null) throw new EngineeringTargetInvocationException("'" + path + "' holds a " + wrong.Name.LocalName + ", which does not belong in this folder.");
            var result = new List<T>();
            foreach (var element in objects)
            {
                var name = (string)element.Attribute("Name");
                var existing = folder.Elements().FirstOrDefault(e => kinds.Contains(e.Name.LocalName) && (string)e.Attribute("Name") == name);
                if (existing != null && !overrideExisting)
                    throw new EngineeringTargetInvocationException("An object named '" + name + "' already exists.");
                existing?.Remove();
                folder.Add(element);
                result.Add((T)EngineeringObject.Wrap(element));
            }
            return result;
        }
    }
}

namespace Siemens.Engineering.SW
{
    /// <summary>The objects of one kind in a folder, which an import adds to.</summary>
    public class ImportableComposition<T> : Composition<T> where T : EngineeringObject
    {
        readonly XElement _folder;
        readonly string[] _kinds;

        internal ImportableComposition(XElement folder, params string[] kinds)
            : base(() => folder.Elements().Where(e => kinds.Contains(e.Name.LocalName)).Select(e => (T)EngineeringObject.Wrap(e)))
        {
            _folder = folder;
            _kinds = kinds;
        }

        public IList<T> Import(FileInfo path, ImportOptions options) => Import(path.FullName, options.HasFlag(ImportOptions.Override));

        internal IList<T> Import(string path, bool overrideExisting) => Document.Import<T>(_folder, path, overrideExisting, _kinds);
    }
}

namespace Siemens.Engineering.Compiler
{
    public interface ICompilable
    {
        CompilerResult Compile();
    }

    public enum CompilerResultState { Success, Information, Warning, Error }

    public sealed class CompilerResultMessage
    {
        internal CompilerResultMessage(string path, string description, IList<CompilerResultMessage> children)
        {
            Path = path;
            Description = description;
            Messages = new CompilerResultMessageComposition(children);
        }

        public string Path { get; }
        public string Description { get; }
        public CompilerResultMessageComposition Messages { get; }
    }

    public sealed class CompilerResultMessageComposition : Composition<CompilerResultMessage>
    {
        internal CompilerResultMessageComposition(IList<CompilerResultMessage> messages) : base(() => messages) { }
    }

    public sealed class CompilerResult
    {
        internal CompilerResult(CompilerResultState state, int errorCount, CompilerResultMessage message)
        {
            State = state;
            ErrorCount = errorCount;
            Messages = new CompilerResultMessageComposition(new[] { message });
        }

        public CompilerResultState State { get; }
        public int ErrorCount { get; }
        /// <summary>
        /// This is always 0 in this stub, because compiling here only reports the CompileError
        /// marks as errors. The Openness compiler result counts the warnings it actually produced.
        /// </summary>
        public int WarningCount => 0;
        public CompilerResultMessageComposition Messages { get; }
    }

    /// <summary>Compiles blocks and types: a marked one fails with its text, the others become consistent.</summary>
    internal sealed class Compilable : ICompilable
    {
        readonly string _name;
        readonly IEnumerable<SW.CompiledObject> _objects;

        internal Compilable(string name, IEnumerable<SW.CompiledObject> objects)
        {
            _name = name;
            _objects = objects;
        }

        public CompilerResult Compile()
        {
            var errors = new List<CompilerResultMessage>();
            foreach (var compiled in _objects.ToList())
            {
                var error = compiled.Text("CompileError");
                compiled.SetRaw("IsConsistent", error == null);
                if (error != null) errors.Add(new CompilerResultMessage(compiled.Name, error, new CompilerResultMessage[0]));
            }
            var summary = new CompilerResultMessage(_name, "Compiling finished (errors: " + errors.Count + "; warnings: 0)", errors);
            return new CompilerResult(errors.Count > 0 ? CompilerResultState.Error : CompilerResultState.Success, errors.Count, summary);
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public enum ProgrammingLanguage { Undef, LAD, FBD, STL, SCL, GRAPH, DB, F_LAD, F_FBD, F_DB, CEM }

    public enum MemoryLayout { Standard, Optimized }

    public class PlcBlockGroup : EngineeringObject
    {
        internal PlcBlockGroup(XElement element) : base(element) { }

        public PlcBlockComposition Blocks => new PlcBlockComposition(Element);
        public Composition<PlcBlockUserGroup> Groups => new Composition<PlcBlockUserGroup>(() => Wrapped<PlcBlockUserGroup>("BlockGroup"));
    }

    public sealed class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup(XElement element) : base(element) { }
    }

    public sealed class PlcBlockComposition : ImportableComposition<PlcBlock>
    {
        internal PlcBlockComposition(XElement folder) : base(folder, "OB", "FB", "FC", "GlobalDB", "InstanceDB") { }

        public DocumentImportResult ImportFromDocuments(DirectoryInfo directory, string name, ImportDocumentOptions options)
        {
            try
            {
                // Only the .s7dcl file is read here, and the .s7res file beside it is ignored. The
                // Openness import also takes the block's texts from that .s7res file.
                var blocks = Import(Path.Combine(directory.FullName, name + ".s7dcl"), options.HasFlag(ImportDocumentOptions.Override));
                return new DocumentImportResult(DocumentResultState.Success, blocks);
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException || ex is EngineeringException)
            {
                return new DocumentImportResult(DocumentResultState.Failed, new List<PlcBlock>(), name + ".s7dcl: " + ex.Message);
            }
        }
    }

    public abstract class PlcBlock : CompiledObject
    {
        internal PlcBlock(XElement element) : base(element) { }

        public int Number
        {
            get => Int("Number");
            set
            {
                if (AutoNumber) throw new EngineeringTargetInvocationException("Block '" + Name + "' numbers itself; switch AutoNumber off first.");
                SetAttribute("Number", value);
            }
        }

        public bool AutoNumber
        {
            get => Bool("AutoNumber");
            set => SetAttribute("AutoNumber", value);
        }

        public ProgrammingLanguage ProgrammingLanguage => Enum<ProgrammingLanguage>("ProgrammingLanguage");

        public MemoryLayout MemoryLayout
        {
            get => Enum<MemoryLayout>("MemoryLayout");
            set => SetAttribute("MemoryLayout", value.ToString());
        }

        /// <summary>Writes the block's declaration to name.s7dcl and its texts to name.s7res.</summary>
        public DocumentExportResult ExportAsDocuments(DirectoryInfo directory, string name)
        {
            try
            {
                Document.Export(Element, Path.Combine(directory.FullName, name + ".s7dcl"));
                // The .s7res written here holds only the block's name and none of its texts. The
                // Openness export puts the block's texts, such as comments and titles, into this
                // file.
                new XDocument(new XElement("Resources", new XAttribute("Block", Name))).Save(Path.Combine(directory.FullName, name + ".s7res"));
                return new DocumentExportResult(DocumentResultState.Success);
            }
            catch (IOException ex)
            {
                return new DocumentExportResult(DocumentResultState.Failed, ex.Message);
            }
        }
    }

    public sealed class OB : PlcBlock
    {
        internal OB(XElement element) : base(element) { }
    }

    public sealed class FB : PlcBlock
    {
        internal FB(XElement element) : base(element) { }
    }

    public sealed class FC : PlcBlock
    {
        internal FC(XElement element) : base(element) { }
    }

    public sealed class DataBlock : PlcBlock
    {
        internal DataBlock(XElement element) : base(element) { }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTagTableGroup : EngineeringObject
    {
        internal PlcTagTableGroup(XElement element) : base(element) { }

        public ImportableComposition<PlcTagTable> TagTables => new ImportableComposition<PlcTagTable>(Element, "PlcTagTable");
        public Composition<PlcTagTableGroup> Groups => new Composition<PlcTagTableGroup>(() => Wrapped<PlcTagTableGroup>("TagTableGroup"));
    }

    public sealed class PlcTagTable : EngineeringObject
    {
        internal PlcTagTable(XElement element) : base(element) { }

        public bool IsDefault => Bool("IsDefault");
        public Composition<PlcTag> Tags => new Composition<PlcTag>(() => Wrapped<PlcTag>("PlcTag"));

        /// <summary>
        /// The options argument is ignored here, as it is for blocks and types, so the saved
        /// document is the same whatever options are passed.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => Document.Export(Element, path.FullName);
    }

    public sealed class PlcTag : EngineeringObject
    {
        internal PlcTag(XElement element) : base(element) { }

        public string DataTypeName => Text("DataTypeName");
        public string LogicalAddress => Text("LogicalAddress");
    }
}

namespace Siemens.Engineering.SW.Types
{
    public sealed class PlcTypeGroup : EngineeringObject
    {
        internal PlcTypeGroup(XElement element) : base(element) { }

        public ImportableComposition<PlcType> Types => new ImportableComposition<PlcType>(Element, "PlcStruct");
        public Composition<PlcTypeGroup> Groups => new Composition<PlcTypeGroup>(() => Wrapped<PlcTypeGroup>("TypeGroup"));
    }

    public sealed class PlcType : CompiledObject
    {
        internal PlcType(XElement element) : base(element) { }
    }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public sealed class PlcWatchAndForceTableGroup : EngineeringObject
    {
        internal PlcWatchAndForceTableGroup(XElement element) : base(element) { }

        public ImportableComposition<PlcWatchTable> WatchTables => new ImportableComposition<PlcWatchTable>(Element, "PlcWatchTable");
        public Composition<PlcWatchAndForceTableGroup> Groups => new Composition<PlcWatchAndForceTableGroup>(() => Wrapped<PlcWatchAndForceTableGroup>("WatchTableGroup"));
    }

    public sealed class PlcWatchTable : EngineeringObject
    {
        internal PlcWatchTable(XElement element) : base(element) { }

        /// <summary>
        /// The options argument is ignored here too, and an existing file at that path is
        /// overwritten.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => Document.Export(Element, path.FullName);
    }
}
