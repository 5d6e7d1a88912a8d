// Stand-in for IIS's Microsoft.Web.Administration, which no package registry serves and which
// needs IIS itself. It keeps IIS's configuration store as an applicationHost.config file under
// %WINDIR%/System32/inetsrv/config (a remote server's in a folder of its name there) and edits the
// applications' web.config files, with only the members that Quavador.Utils calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Integrated, Classic }

    public class ServerManager : IDisposable
    {
        private readonly string _fileName;
        private readonly XDocument _document;
        private readonly List<Configuration> _webConfigurations = new List<Configuration>();

        public ServerManager() : this(null) { }

        private ServerManager(string serverName)
        {
            var windows = Environment.GetEnvironmentVariable("WINDIR") ?? string.Empty;
            var folder = Path.Combine(windows, "System32", "inetsrv", "config");
            if (serverName != null)
                folder = Path.Combine(folder, serverName);
            _fileName = Path.Combine(folder, "applicationHost.config");
            _document = File.Exists(_fileName)
                ? Configuration.Load(_fileName)
                : new XDocument(new XElement("configuration", new XElement("system.applicationHost",
                    new XElement("applicationPools"), new XElement("sites"))));
            var host = _document.Root.Element("system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(host.Element("applicationPools"));
            Sites = new SiteCollection(host.Element("sites"), this);
        }

        public static ServerManager OpenRemote(string serverName)
        {
            return new ServerManager(serverName);
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public SiteCollection Sites { get; private set; }

        internal Configuration OpenWebConfiguration(string folder)
        {
            var configuration = new Configuration(Path.Combine(folder, "web.config"));
            _webConfigurations.Add(configuration);
            return configuration;
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            _document.Save(_fileName);
            foreach (var configuration in _webConfigurations)
                configuration.Save();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The elements of one XML parent as a collection of wrappers.
    /// </summary>
    public abstract class ElementCollection<T> : IEnumerable<T>
    {
        protected readonly XElement Parent;
        private readonly string _elementName;

        protected ElementCollection(XElement parent, string elementName)
        {
            Parent = parent;
            _elementName = elementName;
        }

        protected abstract T Wrap(XElement element);

        protected T Find(string attribute, string value)
        {
            var element = Parent.Elements(_elementName).FirstOrDefault(e => (string)e.Attribute(attribute) == value);
            return element == null ? default(T) : Wrap(element);
        }

        protected T AddElement(XElement element)
        {
            Parent.Add(element);
            return Wrap(element);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Parent.Elements(_elementName).Select(Wrap).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ApplicationPoolCollection : ElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add") { }

        protected override ApplicationPool Wrap(XElement element) { return new ApplicationPool(element); }

        public ApplicationPool this[string name] { get { return Find("name", name); } }

        public ApplicationPool Add(string name)
        {
            return AddElement(new XElement("add", new XAttribute("name", name)));
        }
    }

    public class ApplicationPool
    {
        private readonly XElement _element;

        internal ApplicationPool(XElement element) { _element = element; }

        public string Name { get { return (string)_element.Attribute("name"); } }

        public string ManagedRuntimeVersion
        {
            get { return (string)_element.Attribute("managedRuntimeVersion"); }
            set { _element.SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), (string)_element.Attribute("managedPipelineMode") ?? "Integrated"); }
            set { _element.SetAttributeValue("managedPipelineMode", value); }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return (bool?)_element.Attribute("enable32BitAppOnWin64") ?? false; }
            set { _element.SetAttributeValue("enable32BitAppOnWin64", value ? "true" : "false"); }
        }
    }

    public class SiteCollection : ElementCollection<Site>
    {
        private readonly ServerManager _manager;

        internal SiteCollection(XElement parent, ServerManager manager) : base(parent, "site") { _manager = manager; }

        protected override Site Wrap(XElement element) { return new Site(element, _manager); }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            var id = this.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
            var site = AddElement(new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("bindings"), new XElement("applicationDefaults")));
            site.Applications.Add("/", physicalPath);
            site.Bindings.Add(bindingInformation, certificateHash, "My");
            return site;
        }
    }

    public class Site
    {
        private readonly XElement _element;

        internal Site(XElement element, ServerManager manager)
        {
            _element = element;
            Applications = new ApplicationCollection(element, manager);
            Bindings = new BindingCollection(element.Element("bindings"));
            ApplicationDefaults = new ApplicationDefaults(element.Element("applicationDefaults"));
        }

        public string Name { get { return (string)_element.Attribute("name"); } }

        internal long Id { get { return (long)_element.Attribute("id"); } }

        public ApplicationCollection Applications { get; private set; }

        public BindingCollection Bindings { get; private set; }

        public ApplicationDefaults ApplicationDefaults { get; private set; }
    }

    public class ApplicationDefaults
    {
        private readonly XElement _element;

        internal ApplicationDefaults(XElement element) { _element = element; }

        public string ApplicationPoolName
        {
            get { return (string)_element.Attribute("applicationPool"); }
            set { _element.SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationCollection : ElementCollection<Application>
    {
        private readonly ServerManager _manager;

        internal ApplicationCollection(XElement parent, ServerManager manager) : base(parent, "application") { _manager = manager; }

        protected override Application Wrap(XElement element) { return new Application(element, _manager); }

        public Application this[string path] { get { return Find("path", path); } }

        public Application Add(string path, string physicalPath)
        {
            return AddElement(new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))));
        }
    }

    public class Application
    {
        private readonly XElement _element;
        private readonly ServerManager _manager;

        internal Application(XElement element, ServerManager manager)
        {
            _element = element;
            _manager = manager;
            VirtualDirectories = new VirtualDirectoryCollection(element);
        }

        public string ApplicationPoolName
        {
            get { return (string)_element.Attribute("applicationPool"); }
            set { _element.SetAttributeValue("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories { get; private set; }

        /// <summary>
        /// The web.config in the physical folder of the application's root directory.
        /// </summary>
        public Configuration GetWebConfiguration()
        {
            return _manager.OpenWebConfiguration(VirtualDirectories["/"].PhysicalPath);
        }
    }

    public class VirtualDirectoryCollection : ElementCollection<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement parent) : base(parent, "virtualDirectory") { }

        protected override VirtualDirectory Wrap(XElement element) { return new VirtualDirectory(element); }

        public VirtualDirectory this[string path] { get { return Find("path", path); } }
    }

    public class VirtualDirectory
    {
        private readonly XElement _element;

        internal VirtualDirectory(XElement element) { _element = element; }

        public string PhysicalPath
        {
            get { return (string)_element.Attribute("physicalPath"); }
            set { _element.SetAttributeValue("physicalPath", value); }
        }
    }

    public class BindingCollection : ElementCollection<Binding>
    {
        internal BindingCollection(XElement parent) : base(parent, "binding") { }

        protected override Binding Wrap(XElement element) { return new Binding(element); }

        /// <summary>
        /// Adds an https binding with its certificate.
        /// </summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            var binding = AddElement(new XElement("binding", new XAttribute("protocol", "https"),
                new XAttribute("bindingInformation", bindingInformation),
                new XAttribute("certificateStoreName", certificateStoreName)));
            binding.CertificateHash = certificateHash;
            return binding;
        }
    }

    public class Binding
    {
        private readonly XElement _element;

        internal Binding(XElement element) { _element = element; }

        public string Protocol { get { return (string)_element.Attribute("protocol"); } }

        public string BindingInformation { get { return (string)_element.Attribute("bindingInformation"); } }

        public byte[] CertificateHash
        {
            get
            {
                var hex = (string)_element.Attribute("certificateHash") ?? string.Empty;
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            set { _element.SetAttributeValue("certificateHash", value == null ? null : BitConverter.ToString(value).Replace("-", string.Empty)); }
        }
    }

    /// <summary>
    /// One web.config file; CommitChanges of its ServerManager writes its changes back.
    /// </summary>
    public class Configuration
    {
        private readonly string _fileName;
        private readonly XDocument _document;
        private bool _changed;

        internal Configuration(string fileName)
        {
            _fileName = fileName;
            _document = Load(fileName);
            _document.Changed += (sender, e) => _changed = true;
        }

        internal static XDocument Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return XDocument.Load(stream);
        }

        /// <summary>
        /// Writes the file only when something changed since it was read or last written.
        /// </summary>
        internal void Save()
        {
            if (!_changed)
                return;
            using (var stream = File.Create(_fileName))
                _document.Save(stream);
            _changed = false;
        }

        /// <summary>
        /// A section path such as "system.webServer/httpProtocol"; an absent section throws as IIS
        /// does for a section it has no declaration of.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            var element = _document.Root;
            foreach (var name in sectionPath.Split('/'))
            {
                element = element == null ? null : element.Element(name);
            }
            // IIS returns a declared section even when this file holds no element for it, with
            // inherited or default values. Here any section missing from the file throws.
            if (element == null)
                throw new COMException("The configuration section '" + sectionPath + "' cannot be read because it is missing a section declaration");
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        private readonly XElement _element;

        internal ConfigurationElement(XElement element)
        {
            _element = element;
            Attributes = new ConfigurationAttributeCollection(element);
        }

        public ConfigurationAttributeCollection Attributes { get; private set; }

        /// <summary>
        /// The child element of that name, added when the file has none.
        /// </summary>
        public ConfigurationElement GetChildElement(string elementName)
        {
            var child = _element.Element(elementName);
            if (child == null)
            {
                child = new XElement(elementName);
                _element.Add(child);
            }
            return new ConfigurationElement(child);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        internal ConfigurationAttributeCollection(XElement element) { _element = element; }

        public ConfigurationAttribute this[string name] { get { return new ConfigurationAttribute(_element, name); } }
    }

    public class ConfigurationAttribute
    {
        private readonly XElement _element;
        private readonly string _name;

        internal ConfigurationAttribute(XElement element, string name)
        {
            _element = element;
            _name = name;
        }

        /// <summary>
        /// An attribute the file does not hold reads as an empty string.
        /// </summary>
        public object Value
        {
            // Reads always give a string here. IIS gives the value in the type its schema
            // declares, and the schema default when the file lacks the attribute.
            get { return (string)_element.Attribute(_name) ?? string.Empty; }
            set { _element.SetAttributeValue(_name, value); }
        }
    }
}
