using System.Collections.Generic;
using PrxCertificateLib;

namespace ProxyServerConfigUtil
{
    /// <summary>
    /// Values filled by ReadWebSiteInfo. The applications stay null when the site has none at
    /// that path.
    /// </summary>
    public class WebSiteModel
    {
        public string SiteName;
        public long SiteId;
        public WebApplicationModel SiteApplicationRoot;
        public WebApplicationModel SiteApplicationPIM;
        public List<WebSiteBindingModel> SiteBindings;
    }

    public class WebApplicationModel
    {
        public string Path;
        public string PhysicalPath;
        public string ApplicationPoolName;
        public string EnabledProtocols;
    }

    /// <summary>
    /// The certificate values are filled only for an https binding that carries a certificate.
    /// Port is 0 for a binding without an IP end point, such as net.tcp or net.pipe.
    /// </summary>
    public class WebSiteBindingModel
    {
        public string BindingInformation;
        public int Port;
        public string Host;
        public string Protocol;
        public string CertificateThumbPrint;
        public string CertificateStoreName;
        public CertificateInfo certInfo;
    }
}
