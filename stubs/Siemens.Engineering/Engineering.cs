// Stand-in for the TIA Portal Openness API (Siemens.Engineering): the portal, its processes and
// the project, read from the plain XML project files in TIA_STUB_PROJECTS. TIA Portal cannot run
// on these machines; this assembly lets the bridge's own code run unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public interface IEngineeringObject
    {
        object GetAttribute(string name);
        void SetAttribute(string name, object value);
        IList<EngineeringAttributeInfo> GetAttributeInfos();
    }

    public interface IEngineeringInstance : IEngineeringObject
    {
        IEngineeringObject Parent { get; }
    }

    public enum EngineeringAttributeAccessMode { None, ReadOnly, ReadWrite, WriteOnly }

    public sealed class EngineeringAttributeInfo
    {
        internal EngineeringAttributeInfo(string name, EngineeringAttributeAccessMode accessMode, Type type)
        {
            Name = name;
            AccessMode = accessMode;
            SupportedTypes = new[] { type };
        }

        public string Name { get; }
        public EngineeringAttributeAccessMode AccessMode { get; }
        public IList<Type> SupportedTypes { get; }
    }

    /// <summary>
    /// Every stand-in object wraps one element of the loaded project file. The element's XML
    /// attributes are the object's Openness attributes (integer and true/false texts read as int
    /// and bool); "readonly" lists those that cannot be set, and each class names the XML
    /// attributes that only hold the stand-in's own wiring.
    /// </summary>
    public abstract class EngineeringObject : IEngineeringInstance
    {
        internal readonly XElement Element;

        protected EngineeringObject(XElement element) { Element = element; }

        internal virtual string[] Wiring => Array.Empty<string>();

        public IEngineeringObject Parent
        {
            get
            {
                for (var e = Element.Parent; e != null; e = e.Parent)
                {
                    var wrapper = Wrap(e);
                    if (wrapper != null) return wrapper;
                }
                return null;
            }
        }

        public T GetService<T>() where T : class => FindService(typeof(T)) as T;

        internal virtual object FindService(Type type) => null;

        bool IsAttribute(XAttribute a) =>
            a.Name.LocalName != "readonly" && a.Name.LocalName != "CompositionName" && !Wiring.Contains(a.Name.LocalName);

        bool IsReadOnly(string name) =>
            ((string)Element.Attribute("readonly") ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(name);

        public object GetAttribute(string name)
        {
            var attribute = Element.Attribute(name);
            if (attribute == null || !IsAttribute(attribute))
                throw new EngineeringNotSupportedException("Attribute '" + name + "' is not supported by " + GetType().Name + ".");
            return ParseValue(attribute.Value);
        }

        public void SetAttribute(string name, object value)
        {
            var current = GetAttribute(name);
            if (IsReadOnly(name))
                throw new EngineeringNotSupportedException("Attribute '" + name + "' of " + GetType().Name + " is read-only.");
            if (current != null && value != null && current.GetType() != value.GetType())
            {
                try { value = Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    throw new EngineeringTargetInvocationException("Value '" + value + "' does not fit attribute '" + name + "'.", ex);
                }
            }
            SetRaw(name, value);
        }

        public IList<EngineeringAttributeInfo> GetAttributeInfos() =>
            Element.Attributes().Where(IsAttribute)
                .Select(a => new EngineeringAttributeInfo(a.Name.LocalName,
                    IsReadOnly(a.Name.LocalName) ? EngineeringAttributeAccessMode.ReadOnly : EngineeringAttributeAccessMode.ReadWrite,
                    ParseValue(a.Value).GetType()))
                .ToList();

        internal void SetRaw(string name, object value) =>
            Element.SetAttributeValue(name, value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));

        internal string Text(string name) => (string)Element.Attribute(name);

        internal int Int(string name) => Element.Attribute(name) != null && GetAttribute(name) is int value ? value : 0;

        internal bool Bool(string name) => Element.Attribute(name) != null && GetAttribute(name) is bool value && value;

        internal TEnum Enum<TEnum>(string name) where TEnum : struct =>
            System.Enum.TryParse(Text(name), out TEnum value) ? value : default(TEnum);

        public string Name
        {
            get => Text("Name") ?? string.Empty;
            set => SetAttribute("Name", value);
        }

        internal static object ParseValue(string text)
        {
            if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)) return number;
            if (text == "true") return true;
            if (text == "false") return false;
            return text;
        }

        internal IEnumerable<XElement> Children(params string[] names) =>
            Element.Elements().Where(e => names.Contains(e.Name.LocalName));

        internal IEnumerable<T> Wrapped<T>(params string[] names) where T : EngineeringObject =>
            Children(names).Select(e => (T)Wrap(e));

        internal T Child<T>(string name) where T : EngineeringObject
        {
            var element = Element.Element(name);
            return element == null ? null : (T)Wrap(element);
        }

        /// <summary>All elements of the project that holds this object, for name references.</summary>
        internal IEnumerable<XElement> ProjectElements(string name) => Element.Document.Descendants(name);

        /// <summary>One wrapper per element, so an object keeps its identity between calls.</summary>
        internal static EngineeringObject Wrap(XElement element)
        {
            var wrapper = element.Annotation<EngineeringObject>();
            if (wrapper != null) return wrapper;
            wrapper = Create(element);
            if (wrapper != null) element.AddAnnotation(wrapper);
            return wrapper;
        }

        static EngineeringObject Create(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "Project": return new Project(e);
                case "Device": return new HW.Device(e);
                case "DeviceGroup": return new HW.DeviceUserGroup(e);
                case "UngroupedDevices": return new HW.DeviceSystemGroup(e);
                case "DeviceItem": return new HW.DeviceItem(e);
                case "Subnet": return new HW.Subnet(e);
                case "NetworkInterface": return new HW.Features.NetworkInterface(e);
                case "Node": return new HW.Node(e);
                case "IoController": return new HW.IoController(e);
                case "IoSystem": return new HW.IoSystem(e);
                case "IoConnector": return new HW.IoConnector(e);
                case "TransferArea": return new HW.TransferArea(e);
                case "Address": return new HW.Address(e);
                case "Channel": return new HW.Channel(e);
                case "HwIdentifier": return new HW.HwIdentifier(e);
                case "Safety": return new Safety.SafetyAdministration(e);
                case "DriveObject": return new MC.Drives.DriveObject(e);
                case "Telegram": return new MC.Drives.Telegram(e);
                case "PlcSoftware": return new SW.PlcSoftware(e);
                case "Blocks": return new SW.Blocks.PlcBlockGroup(e);
                case "BlockGroup": return new SW.Blocks.PlcBlockUserGroup(e);
                case "OB": return new SW.Blocks.OB(e);
                case "FB": return new SW.Blocks.FB(e);
                case "FC": return new SW.Blocks.FC(e);
                case "GlobalDB":
                case "InstanceDB": return new SW.Blocks.DataBlock(e);
                case "TagTables":
                case "TagTableGroup": return new SW.Tags.PlcTagTableGroup(e);
                case "PlcTagTable": return new SW.Tags.PlcTagTable(e);
                case "PlcTag": return new SW.Tags.PlcTag(e);
                case "Types":
                case "TypeGroup": return new SW.Types.PlcTypeGroup(e);
                case "PlcStruct": return new SW.Types.PlcType(e);
                case "WatchTables":
                case "WatchTableGroup": return new SW.WatchAndForceTables.PlcWatchAndForceTableGroup(e);
                case "PlcWatchTable": return new SW.WatchAndForceTables.PlcWatchTable(e);
                default: return null;
            }
        }
    }

    public class EngineeringException : Exception
    {
        public EngineeringException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class EngineeringNotSupportedException : EngineeringException
    {
        public EngineeringNotSupportedException(string message) : base(message) { }
    }

    public class EngineeringTargetInvocationException : EngineeringException
    {
        public EngineeringTargetInvocationException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>A live, read-only view of a list of objects.</summary>
    public class Composition<T> : IEnumerable<T>
    {
        readonly Func<IEnumerable<T>> _items;

        internal Composition(Func<IEnumerable<T>> items) { _items = items; }

        public int Count => _items().Count();
        public T this[int index] => _items().ElementAt(index);
        public IEnumerator<T> GetEnumerator() => _items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Flags]
    public enum ImportOptions { None = 0, Override = 1 }

    [Flags]
    public enum ExportOptions { None = 0, WithDefaults = 1 }

    public enum TiaPortalMode { WithoutUserInterface, WithUserInterface }

    public sealed class TiaPortalProcess
    {
        internal TiaPortalProcess(FileInfo projectFile)
        {
            ProjectPath = projectFile;
            // The same file gives the same id on every call, in every run (FNV-1a of its path).
            uint hash = 2166136261;
            foreach (var ch in projectFile.FullName) hash = (hash ^ ch) * 16777619;
            // The real Id is the operating-system process id; this stub derives it from the
            // project path, so it always falls between 1000 and 60999. For example, a hash of
            // 123456 gives 123456 % 60000 = 3456, and the Id is 4456.
            Id = 1000 + (int)(hash % 60000);
        }

        public int Id { get; }
        public FileInfo Path => new FileInfo(System.IO.Path.Combine(TiaPortal.InstallRoot, "Bin", "Siemens.Automation.Portal.exe"));
        public FileInfo ProjectPath { get; }
        /// <summary>
        /// The real Mode reports how the process was started; this stub always answers
        /// WithUserInterface, whatever the file holds.
        /// </summary>
        public TiaPortalMode Mode => TiaPortalMode.WithUserInterface;

        /// <summary>
        /// The real Attach connects to the running process; here it wraps the cached project for
        /// this path, and every Attach on the same file shares that one project object.
        /// </summary>
        public TiaPortal Attach() => new TiaPortal(TiaPortal.Load(ProjectPath.FullName));
    }

    public sealed class TiaPortal
    {
        /// <summary>Projects are loaded once per run, so changes persist between calls; nothing is written back.</summary>
        static readonly Dictionary<string, Project> Loaded = new Dictionary<string, Project>(StringComparer.Ordinal);

        internal TiaPortal(Project project) { Projects = new Composition<Project>(() => new[] { project }); }

        public Composition<Project> Projects { get; }

        /// <summary>"Portal V21", three folders above this assembly's PublicAPI\V21\net48 folder.</summary>
        internal static string InstallRoot =>
            System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(TiaPortal).Assembly.Location), "..", "..", ".."));

        public static IList<TiaPortalProcess> GetProcesses()
        {
            // The real GetProcesses lists the TIA Portal processes running on the machine; this
            // stub instead returns one process per .xml file in the folder named by
            // TIA_STUB_PROJECTS, ordered by full path. It returns an empty list when the variable
            // is unset or blank, or when the folder does not exist.
            var folder = Environment.GetEnvironmentVariable("TIA_STUB_PROJECTS");
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new List<TiaPortalProcess>();
            return Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new TiaPortalProcess(new FileInfo(f))).ToList();
        }

        internal static Project Load(string path)
        {
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(path, out var project))
                {
                    project = (Project)EngineeringObject.Wrap(XDocument.Load(path).Root);
                    project.Path = new FileInfo(path);
                    Loaded[path] = project;
                }
                return project;
            }
        }
    }

    public sealed class Project : EngineeringObject
    {
        internal Project(XElement element) : base(element) { }

        public FileInfo Path { get; internal set; }
        public bool IsModified => Bool("IsModified");
        public string Author => Text("Author");
        public MultilingualText Comment => new MultilingualText(Text("Comment"));
        public string Copyright => Text("Copyright");
        public string Family => Text("Family");
        public string Version => Text("Version");
        public bool IsPrimary => Bool("IsPrimary");
        public long Size => Int("Size");
        public DateTime CreationTime => Time(Text("CreationTime"));
        public DateTime LastModified => Time(Text("LastModified"));
        public string LastModifiedBy => Text("LastModifiedBy");

        public LanguageSettings LanguageSettings =>
            new LanguageSettings(Children("Language").Select(e => new Language(new CultureInfo((string)e.Attribute("Culture")))).ToList());

        public IList<UsedProduct> UsedProducts =>
            Children("UsedProduct").Select(e => new UsedProduct((string)e.Attribute("Name"), (string)e.Attribute("Version"))).ToList();

        public IList<HistoryEntry> HistoryEntries =>
            Children("HistoryEntry").Select(e => new HistoryEntry(Time((string)e.Attribute("DateTime")), (string)e.Attribute("Text"))).ToList();

        public Composition<HW.Device> Devices => new Composition<HW.Device>(() => Wrapped<HW.Device>("Device"));
        /// <summary>Every project has this folder, also when its file leaves it out.</summary>
        public HW.DeviceSystemGroup UngroupedDevicesGroup
        {
            get
            {
                // The real project always has this group; the stub adds a missing element to the
                // loaded document on first read, so an attribute listing taken after that also
                // shows it.
                if (Element.Element("UngroupedDevices") == null) Element.Add(new XElement("UngroupedDevices", new XAttribute("Name", "Ungrouped devices")));
                return Child<HW.DeviceSystemGroup>("UngroupedDevices");
            }
        }
        public Composition<HW.DeviceUserGroup> DeviceGroups => new Composition<HW.DeviceUserGroup>(() => Wrapped<HW.DeviceUserGroup>("DeviceGroup"));
        public Composition<HW.Subnet> Subnets => new Composition<HW.Subnet>(() => Wrapped<HW.Subnet>("Subnet"));

        static DateTime Time(string text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : default(DateTime);
    }

    public sealed class MultilingualText
    {
        internal MultilingualText(string text)
        {
            Items = new List<MultilingualTextItem> { new MultilingualTextItem(text) };
        }

        public IList<MultilingualTextItem> Items { get; }
    }

    public sealed class MultilingualTextItem
    {
        internal MultilingualTextItem(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class LanguageSettings
    {
        internal LanguageSettings(IList<Language> languages) { Languages = languages; }
        public IList<Language> Languages { get; }
    }

    public sealed class Language
    {
        internal Language(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; }
    }

    public sealed class UsedProduct
    {
        internal UsedProduct(string name, string version) { Name = name; Version = version; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class HistoryEntry
    {
        internal HistoryEntry(DateTime dateTime, string text) { DateTime = dateTime; Text = text; }
        public DateTime DateTime { get; }
        public string Text { get; }
    }
}
