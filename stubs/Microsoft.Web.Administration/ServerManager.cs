// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which IIS alone provides.
// It holds only the members this product calls, over an applicationHost.config-style XML file
// named by the environment variable APPLICATIONHOST_CONFIG. The certificate of an https binding
// is kept in its certificateHash and certificateStoreName attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public class ServerManager
    {
        private readonly string _path;
        private readonly XDocument _document;
        private readonly XElement _host;

        public ServerManager()
        {
            _path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");
            if (string.IsNullOrEmpty(_path))
                throw new InvalidOperationException("APPLICATIONHOST_CONFIG does not name the applicationHost.config file");
            _document = XDocument.Load(_path);
            _host = _document.Root.Element("system.applicationHost");
        }

        public IEnumerable<Site> Sites
        {
            get { return _host.Element("sites").Elements("site").Select(e => new Site(e)); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(_host.Element("applicationPools")); }
        }

        public void CommitChanges()
        {
            _document.Save(_path);
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement _element;

        internal ApplicationPoolCollection(XElement element)
        {
            _element = element;
        }

        public ApplicationPool this[string name]
        {
            get
            {
                XElement pool = _element.Elements("add").FirstOrDefault(e => (string)e.Attribute("name") == name);
                return pool == null ? null : new ApplicationPool(pool);
            }
        }
    }

    public class ApplicationPool
    {
        internal ApplicationPool(XElement element)
        {
            ProcessModel = new ProcessModel(element.Element("processModel") ?? new XElement("processModel"));
        }

        public ProcessModel ProcessModel { get; private set; }
    }

    public class ProcessModel
    {
        private readonly XElement _element;

        internal ProcessModel(XElement element)
        {
            _element = element;
        }

        public ProcessModelIdentityType IdentityType
        {
            get
            {
                string type = (string)_element.Attribute("identityType");
                return type == null ? ProcessModelIdentityType.ApplicationPoolIdentity : (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), type);
            }
        }

        public string UserName
        {
            get { return (string)_element.Attribute("userName"); }
        }
    }

    public class Site
    {
        private readonly XElement _element;

        internal Site(XElement element)
        {
            _element = element;
        }

        public string Name
        {
            get { return (string)_element.Attribute("name"); }
        }

        public long Id
        {
            get { return (long)_element.Attribute("id"); }
        }

        public IEnumerable<Application> Applications
        {
            get { return _element.Elements("application").Select(e => new Application(e)); }
        }

        public BindingCollection Bindings
        {
            get
            {
                XElement bindings = _element.Element("bindings");
                if (bindings == null)
                    _element.Add(bindings = new XElement("bindings"));
                return new BindingCollection(bindings);
            }
        }
    }

    public class Application
    {
        private readonly XElement _element;

        internal Application(XElement element)
        {
            _element = element;
        }

        public string Path
        {
            get { return (string)_element.Attribute("path"); }
        }

        public string ApplicationPoolName
        {
            get { return (string)_element.Attribute("applicationPool"); }
        }

        public string EnabledProtocols
        {
            get { return (string)_element.Attribute("enabledProtocols") ?? "http"; }
        }

        public IList<VirtualDirectory> VirtualDirectories
        {
            get { return _element.Elements("virtualDirectory").Select(e => new VirtualDirectory((string)e.Attribute("physicalPath"))).ToList(); }
        }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(string physicalPath)
        {
            PhysicalPath = physicalPath;
        }

        public string PhysicalPath { get; private set; }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement _element;

        internal BindingCollection(XElement element)
        {
            _element = element;
        }

        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            XElement binding = new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation));
            _element.Add(binding);
            return new Binding(binding);
        }

        public void Remove(Binding binding)
        {
            binding.Element.Remove();
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return _element.Elements("binding").Select(e => new Binding(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// bindingInformation is "address:port:host", the address "*" standing for any. Other protocols'
    /// information, such as net.tcp's "808:*", gives no EndPoint or Host (null).
    /// </summary>
    public class Binding
    {
        internal readonly XElement Element;

        internal Binding(XElement element)
        {
            Element = element;
        }

        public string Protocol
        {
            get { return (string)Element.Attribute("protocol"); }
        }

        public string BindingInformation
        {
            get { return (string)Element.Attribute("bindingInformation"); }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                // An IPv6 address such as "[::1]:443:" splits into more than three parts, so this
                // stub gives null for it, while IIS parses such bindings.
                string[] parts = BindingInformation.Split(':');
                if (parts.Length != 3)
                    return null;
                return new IPEndPoint(parts[0] == "*" ? IPAddress.Any : IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            }
        }

        public string Host
        {
            get { string[] parts = BindingInformation.Split(':'); return parts.Length == 3 ? parts[2] : null; }
        }

        public byte[] CertificateHash
        {
            get
            {
                string hash = (string)Element.Attribute("certificateHash");
                if (hash == null)
                    return null;
                return Enumerable.Range(0, hash.Length / 2).Select(i => byte.Parse(hash.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
            }
            // This stub stores the hash as upper-case hex in the config file and parses it back
            // when read; IIS does not keep it in applicationHost.config but registers the
            // certificate with HTTP.sys when changes are committed.
            set { Element.SetAttributeValue("certificateHash", value == null ? null : BitConverter.ToString(value).Replace("-", "")); }
        }

        public string CertificateStoreName
        {
            get { return (string)Element.Attribute("certificateStoreName"); }
            set { Element.SetAttributeValue("certificateStoreName", value); }
        }
    }
}
