using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace ProxyHelperManaged
{
    /// <summary>
    /// Changes the IIS configuration of the product's web sites. Each call commits its change and
    /// logs through the IMsi it was created with.
    /// </summary>
    public class IISCfg
    {
        private readonly IMsi _msi;

        private IISCfg(IMsi msi)
        {
            _msi = msi;
        }

        public static IISCfg CreateInstance(IMsi msi)
        {
            return new IISCfg(msi);
        }

        /// <summary>
        /// Sets the certificate of the site's binding of this protocol and port, adding a binding
        /// "*:port:" when there is none. A null hash leaves the binding without a certificate.
        /// </summary>
        public void AddWebSitePortBinding(string siteName, string protocol, int port, byte[] certificateHash)
        {
            ServerManager server = new ServerManager();
            Site site = FindSite(server, siteName);
            Binding binding = FindBinding(site, protocol, port);
            if (binding == null)
            {
                binding = site.Bindings.Add(string.Format("*:{0}:", port), protocol);
                _msi.Log("AddWebSitePortBinding: added {0} binding on port {1} to '{2}'", protocol, port, siteName);
            }
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateHash == null ? null : "My";
            server.CommitChanges();
            _msi.Log("AddWebSitePortBinding: '{0}' {1} port {2} certificate = {3}", siteName, protocol, port,
                certificateHash == null ? "(none)" : BitConverter.ToString(certificateHash).Replace("-", ""));
        }

        public void RemoveWebSitePortBinding(string siteName, string protocol, int port)
        {
            ServerManager server = new ServerManager();
            Site site = FindSite(server, siteName);
            Binding binding = FindBinding(site, protocol, port);
            if (binding == null)
            {
                _msi.Log("RemoveWebSitePortBinding: '{0}' has no {1} binding on port {2}", siteName, protocol, port);
                return;
            }
            site.Bindings.Remove(binding);
            server.CommitChanges();
            _msi.Log("RemoveWebSitePortBinding: removed {0} binding on port {1} from '{2}'", protocol, port, siteName);
        }

        private Site FindSite(ServerManager server, string siteName)
        {
            Site site = server.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site == null)
            {
                _msi.Log("IISCfg: web site '{0}' not found", siteName);
                throw new ArgumentException(string.Format("Web site '{0}' not found", siteName), "siteName");
            }
            return site;
        }

        private static Binding FindBinding(Site site, string protocol, int port)
        {
            return site.Bindings.FirstOrDefault(b => b.Protocol == protocol && b.EndPoint.Port == port);
        }
    }
}
