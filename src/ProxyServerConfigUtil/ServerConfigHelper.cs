/*
 * Wraps three back ends behind small helper classes: the farm database through FarmDbInfo, local
 * certificate lookup through CertificateUtils, and IIS configuration through ServerManager and
 * IISCfg. DatabaseHelper reads and writes component rows, PIM and gateway settings, the gateway
 * protocol and the gateway certificate; several of its reads catch failures, log them and return
 * null, empty or partial results instead of throwing. IISConfigHelper turns an IIS site into a
 * WebSiteModel with its root and /pim applications and its bindings, asking CertificateHelper for
 * details of each https certificate, and changes https port bindings through IISCfg. Thumbprints
 * move between the database and IIS sides as lowercase hex strings and byte arrays via the two
 * static converters. LoggingHelper lets IISCfg write into the shared PrxLog while answering its
 * property and dialog calls with fixed values.
 */
#region Include Namespaces

using System.Collections.Generic;

// Proxy Classes
using PrxCertificateLib;
using ProxyHelperManaged;
using Microsoft.Web.Administration;
using ProxyDbHelper;
using System.Text;
using System.Linq;
using System;
using Proxy.Log;




#endregion


namespace ProxyServerConfigUtil

{
    /// <summary>
    /// Adapter handed to IISCfg.CreateInstance: the two Log overloads and ReportDiagnostic forward
    /// to PrxLog, while the property, diagnostic-value and dialog members return fixed results (the
    /// given default, an empty string, true, 0) and keep no state.
    /// </summary>
    public class LoggingHelper : IMsi
    {
        public string FormatString(string LineToWrite)
        {
            return LineToWrite;
        }

        public uint GetInstallDiagnosticValue(string Name, uint DefaultValue)
        {
            return DefaultValue;
        }

        public string GetProperty(string PropertyName, bool Format = false)
        {
            return "";
        }

        public void Log(Exception exc)
        {
            LogManager.PrxLog.WriteException(exc);
        }

        public void Log(string Format, params object[] Arguments)
        {
            LogManager.PrxLog.WriteInfo(Format, Arguments);
        }

        /// <summary>
        /// The caption is dropped; only the formatted message reaches the info log.
        /// </summary>
        public void ReportDiagnostic(string Caption, string MessageFmt, params object[] Arguments)
        {
            LogManager.PrxLog.WriteInfo(MessageFmt, Arguments);
        }

        public bool SetProperty(string PropertyName, string PropertyValue)
        {
            return true;
        }

        /// <summary>
        /// No dialog is shown; every call returns 0.
        /// </summary>
        public uint ShowErrorDialog(MessageBoxFlags MBFlags, string Format, params object[] Arguments)
        {
            return 0;
        }
    }

    /// <summary>
    /// Keeps one CertificateUtils for repeated lookups, which ReadWebSiteInfo makes once per https
    /// binding that has a certificate.
    /// </summary>
    public class CertificateHelper
    {

        private CertificateUtils _certUtils;

        public CertificateHelper()
        {
            _certUtils = new CertificateUtils();
        }

        public CertificateInfo GetCertificateInfo(string thumbprint, String FQDN)
        {
            return _certUtils.GetCertificateInfo(thumbprint, FQDN);
        }
    }

    /// <summary>
    /// Every method goes through the single FarmDbInfo built in the constructor; the constructor
    /// has no catch, so an exception while building the connection info reaches whoever creates the
    /// helper.
    /// </summary>
    public class DatabaseHelper
    {

        private FarmDbInfo _farmDbInfo;

        public DatabaseHelper()
        {
            PrxDbConnectionInfo info = new PrxDbConnectionInfo(true);
            _farmDbInfo = new FarmDbInfo(info);

        }

        public List<PrxComponent> ReadComponents()
        {
            return _farmDbInfo.GetComponentTable(-1);
        }


        /// <summary>
        /// IdentityManagerRoot is read outside any try block, so its failure aborts the whole call;
        /// the other three settings each sit in their own try, and a failure there just leaves that
        /// field null. Only those three optional values are logged.
        /// </summary>
        public PIMSettingsModel ReadPIMSettingUrls()
        {
            PIMSettingsModel result = new PIMSettingsModel();
            result.IdentityManagerRoot = _farmDbInfo.GetPIMSetting("IdentityManagerRoot");
            try
            {
                result.WebConsoleRootInternal = _farmDbInfo.GetPIMSetting("WebConsoleRootInternal");
            }
            catch (Exception) { }
            try
            {
                result.WebConsoleRootExternal = _farmDbInfo.GetPIMSetting("WebConsoleRootExternal");
            }
            catch (Exception) { }

            try
            {
                result.TrustedDeviceList = _farmDbInfo.GetGatewaySetting("TrustedDeviceList");
            }
            catch (Exception) { }

            LogManager.PrxLog.WriteInfo("ReadPIMSettingUrls WebConsoleRootInternal = {0}", result.WebConsoleRootInternal);
            LogManager.PrxLog.WriteInfo("ReadPIMSettingUrls WebConsoleRootExternal = {0}", result.WebConsoleRootExternal);
            LogManager.PrxLog.WriteInfo("ReadPIMSettingUrls TrustedDeviceList = {0}", result.TrustedDeviceList);

            return result;
        }


        /// <summary>
        /// Copies the six out values of the protocol lookup into a GatewayProtocol. Unlike the
        /// certificate reads below, any exception from the lookup is not caught and reaches the
        /// caller.
        /// </summary>
        public GatewayProtocol ReadGatewayProtocol(String protocol)
        {
            Boolean enabled;
            ushort Port;
            int serverAccessMode;
            int serverAccessModeHost;
            String serverRestrictions;
            String serverRestrictionsHost;

            _farmDbInfo.GetGatewayProtocolSetting(protocol, out enabled, out Port, out serverAccessMode, out serverAccessModeHost, out serverRestrictions, out serverRestrictionsHost);

            return new GatewayProtocol
            {
                Enabled = enabled,
                Port = Port,
                ServerAccessMode = serverAccessMode,
                ServerAccessModeHost = serverAccessModeHost,
                ServerRestrictions = serverRestrictions,
                ServerRestrictionsHost = serverRestrictionsHost
            };
        }

        /// <summary>
        /// Returns null when the database read throws. Otherwise the stored thumbprint is looked up
        /// in the local store for the given FQDN; when that lookup gives null, a CertificateInfo
        /// holding only the database thumbprint is returned, so the result is non-null whenever the
        /// database read worked.
        /// </summary>
        public CertificateInfo ReadGatewayCertificate(string fqdn)
        {
            string dbCertificateName;
            string dbCertificateThumbprint;
            DateTime cert_dbEffectiveDate;
            DateTime cert_dbExpiryDate;
            string dbCertificateEncodeType;
            string dbCertificateBlob;

            try
            {
                _farmDbInfo.GetGatewayCertificate(out dbCertificateName, out dbCertificateThumbprint, out cert_dbEffectiveDate, out cert_dbExpiryDate, out  dbCertificateEncodeType, out  dbCertificateBlob);
            }
            catch (Exception e)
            {
                LogManager.PrxLog.WriteError("ReadGatewayCertificate error:");
                LogManager.PrxLog.WriteException(e);
                return null;
            }

            CertificateUtils certUtility = new CertificateUtils();
            CertificateInfo result = certUtility.GetCertificateInfo(dbCertificateThumbprint, fqdn);
            if (result == null)
            {
                result = new CertificateInfo
                {
                    Thumbprint = dbCertificateThumbprint
                };
            }

            return result;
        }


        #region Write Actions

        /// <summary>
        /// component goes through int.Parse, so a non-numeric string throws FormatException before
        /// any row is read. For each row whose WorkstationId matches, a non-null machine name and a
        /// non-null service account are each saved with their own SetComponentTable call, so a row
        /// given both is written twice, the second write carrying both changes.
        /// </summary>
        public void UpdatePrxComponent(string component, Guid worksationID, string machinename, string serviceaccount)
        {
            foreach (PrxComponent pc in _farmDbInfo.GetComponentTable(int.Parse(component)))
            {
                if ((pc.WorkstationId == worksationID) && (machinename != null))
                {
                    pc.ServerName = machinename;
                    _farmDbInfo.SetComponentTable(pc);
                }

                if ((pc.WorkstationId == worksationID) && (serviceaccount != null))
                {
                    pc.RunAs = serviceaccount;
                    _farmDbInfo.SetComponentTable(pc);
                }
            }
        }

        public void UpdatePIMSetting(string name, string value)
        {
            _farmDbInfo.SetPIMSetting(name, value);
        }

        /// <summary>
        /// port goes through int.Parse; a non-numeric string throws before the database is touched.
        /// </summary>
        public void UpdateGwsPortBinding(String protocol, String port)
        {
            _farmDbInfo.SetGatewayProtocolPort(protocol, int.Parse(port));
        }

        /// <summary>
        /// The database gets the thumbprint as bytes, e.g. "0aff" becomes {0x0A, 0xFF}, together
        /// with the raw certificate data, the encoding type cast to int, the common name and the
        /// validity dates.
        /// </summary>
        public void UpdateGwsCertficiateSelection(CertificateInfo certificate)
        {
            byte[] thumbprintBlob = IISConfigHelper.ThumbprintStringToByteArray(certificate.Thumbprint);
            _farmDbInfo.SetGatewayCertificate(certificate.RawData, (int)certificate.EncodingType, certificate.CommonName, thumbprintBlob, certificate.NotBefore, certificate.ExpirationDate);
        }

        /// <summary>
        /// Exceptions from the lookup are not caught here, unlike GetGatewaySSLThumbprint.
        /// </summary>
        public string GetGatewaySetting(string settingname)
        {
            return _farmDbInfo.GetGatewaySetting(settingname);
        }

        /// <summary>
        /// Callers never get null: an empty string comes back both when the certificate read throws
        /// and when the stored thumbprint is null or empty.
        /// </summary>
        public string GetGatewaySSLThumbprint()
        {

            string dbCertificateThumbprint = null;

            try
            {
                string dbCertificateName;
                DateTime cert_dbEffectiveDate;
                DateTime cert_dbExpiryDate;
                string dbCertificateEncodeType;
                string dbCertificateBlob;

                _farmDbInfo.GetGatewayCertificate(out dbCertificateName, out dbCertificateThumbprint, out cert_dbEffectiveDate, out cert_dbExpiryDate, out  dbCertificateEncodeType, out  dbCertificateBlob);
            }
            catch (Exception e)
            {
                LogManager.PrxLog.WriteError("GetGatewaySSLThumbprint::GetGatewayCertificate error:");
                LogManager.PrxLog.WriteException(e);
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(dbCertificateThumbprint))
            {
                return dbCertificateThumbprint;
            }
            return string.Empty;
        }

        #endregion
    }


    /// <summary>
    /// Data Name, Value, Category Model class
    /// </summary>
    public class ServerData
    {
        public String Name;
        public String Value;
        public String Category;
    }

    /// <summary>
    /// IIS Configuration Helper class
    /// </summary>
    public class IISConfigHelper
    {

        /// <summary>
        /// _server is opened once per helper and serves the reads in ReadWebSiteInfo; binding
        /// changes go through _iisCfg instead.
        /// </summary>
        private IISCfg _iisCfg;
        private ServerManager _server;

        public IISConfigHelper()
        {
            _server = new ServerManager();
            // IISCfg logs through LoggingHelper, so its messages land in the same PrxLog as the
            // rest of the tool.
            _iisCfg = IISCfg.CreateInstance(new LoggingHelper());
        }

        /// <summary>
        /// Returns null when no site name matches exactly (string.Equals is case-sensitive).
        /// Otherwise the root "/" and "/pim" application models are filled only when those
        /// applications exist, leaving the property null otherwise, and every binding is listed.
        /// </summary>
        public WebSiteModel ReadWebSiteInfo(string _webSiteName, CertificateHelper _certHelper)
        {
            WebSiteModel result = null;
            Site site = _server.Sites.Where(p => p.Name.Equals(_webSiteName)).FirstOrDefault();
            if (site != null)
            {
                result = new WebSiteModel();
                result.SiteName = site.Name;
                result.SiteId = site.Id;
                var app = site.Applications.Where(p => p.Path.Equals("/")).FirstOrDefault();
                if (app != null)
                {
                    WebApplicationModel appRoot = new WebApplicationModel();
                    appRoot.Path = app.Path;
                    // PhysicalPath is taken from the first virtual directory, so the application
                    // needs at least one for this indexer to succeed.
                    appRoot.PhysicalPath = app.VirtualDirectories[0].PhysicalPath;
                    appRoot.ApplicationPoolName = app.ApplicationPoolName;
                    appRoot.EnabledProtocols = app.EnabledProtocols;
                    result.SiteApplicationRoot = appRoot;
                }
                app = site.Applications.Where(p => p.Path.Equals("/pim")).FirstOrDefault();
                if (app != null)
                {
                    WebApplicationModel appRoot = new WebApplicationModel();
                    appRoot.Path = app.Path;
                    appRoot.PhysicalPath = app.VirtualDirectories[0].PhysicalPath;
                    appRoot.ApplicationPoolName = app.ApplicationPoolName;
                    appRoot.EnabledProtocols = app.EnabledProtocols;
                    result.SiteApplicationPIM = appRoot;
                }



                List<WebSiteBindingModel> siteBindings = new List<WebSiteBindingModel>();
                foreach (var _binding in site.Bindings)
                {
                    WebSiteBindingModel siteBinding = new WebSiteBindingModel();
                    siteBinding.BindingInformation = _binding.BindingInformation;
                    // A binding with no EndPoint is given port 0.
                    siteBinding.Port = _binding.EndPoint != null ? _binding.EndPoint.Port : 0;
                    siteBinding.Host = _binding.Host;
                    siteBinding.Protocol = _binding.Protocol;
                    // Only bindings whose protocol is exactly "https" and that carry a certificate
                    // hash get a thumbprint, store name and certificate details; the certificate
                    // lookup passes a null FQDN.
                    if (_binding.Protocol.Equals("https"))
                    {
                        if (_binding.CertificateHash != null)
                        {
                            siteBinding.CertificateThumbPrint = ByteArrayToThumbPrintString(_binding.CertificateHash);
                            siteBinding.CertificateStoreName = _binding.CertificateStoreName;
                            siteBinding.certInfo = _certHelper.GetCertificateInfo(siteBinding.CertificateThumbPrint, null);
                        }
                    }


                    siteBindings.Add(siteBinding);
                }
                result.SiteBindings = siteBindings;
            }
            return result;
        }

        /// <summary>
        /// Uses its own ServerManager rather than _server. Maps the pool's process identity to an
        /// account name: a pool "Pool1" under ApplicationPoolIdentity gives "IIS AppPool\Pool1",
        /// the three built-in types give fixed account names, and SpecificUser gives the configured
        /// user name. A missing pool, an exception from the indexer, or any other identity type
        /// gives null.
        /// </summary>
        public string ReadAppPoolIdentity(string poolName)
        {
            ServerManager serverManager = new ServerManager();
            ApplicationPool element;
            try
            {
                element = serverManager.ApplicationPools[poolName];
            }
            catch (Exception)
            {
                return null;
            }
            if (element == null)
            {
                return null;
            }
            if (element.ProcessModel.IdentityType == ProcessModelIdentityType.ApplicationPoolIdentity)
            {
                return String.Format("IIS AppPool\\{0}", poolName);
            }
            if (element.ProcessModel.IdentityType == ProcessModelIdentityType.LocalService)
            {
                return @"NT AUTHORITY\LocalService";
            }
            if (element.ProcessModel.IdentityType == ProcessModelIdentityType.LocalSystem)
            {
                return ".\\LocalSystem";
            }
            if (element.ProcessModel.IdentityType == ProcessModelIdentityType.NetworkService)
            {
                return @"NT AUTHORITY\NetworkService";
            }
            if (element.ProcessModel.IdentityType == ProcessModelIdentityType.SpecificUser)
            {
                return element.ProcessModel.UserName;
            }

            return null;
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, e.g. {0x0A, 0xFF} becomes "0aff"; a null
        /// array throws on ba.Length.
        /// </summary>
        public static String ByteArrayToThumbPrintString(byte[] ba)
        {
            StringBuilder builder = new StringBuilder(ba.Length * 2);
            foreach (byte num in ba)
            {
                builder.AppendFormat("{0:x2}", num);
            }
            return builder.ToString();

        }

        /// <summary>
        /// Inverse of ByteArrayToThumbPrintString: parses two hex digits at a time, in either
        /// letter case, e.g. "0AFF" gives {0x0A, 0xFF}. The string must have even length and
        /// contain only hex digits; with an odd length the last Substring throws, and spaces or
        /// separators make byte.Parse throw.
        /// </summary>
        public static byte[] ThumbprintStringToByteArray(string Thumbprint)
        {
            byte[] toHex = new byte[Thumbprint.Length / 2];
            for (int i = 0; i < Thumbprint.Length; i += 2)
            {
                toHex[i / 2] = byte.Parse(Thumbprint.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return toHex;
        }

        /// <summary>
        /// Adds an https binding on the parsed port; a null or empty thumbprint passes a null hash
        /// instead of bytes.
        /// </summary>
        public void AddWebSiteBinding(String _webSiteName, String _port, string thumbprint)
        {
            _iisCfg.AddWebSitePortBinding(_webSiteName, "https", int.Parse(_port), string.IsNullOrEmpty(thumbprint) ? null : ThumbprintStringToByteArray(thumbprint));
        }

        /// <summary>
        /// Removes the https binding on the parsed port; a non-numeric port throws FormatException.
        /// </summary>
        public void RemoveWebSiteBinding(String _webSiteName, String _port)
        {
            _iisCfg.RemoveWebSitePortBinding(_webSiteName, "https", int.Parse(_port));
        }

        /// <summary>
        /// Issues the same AddWebSitePortBinding call as AddWebSiteBinding, with the new
        /// certificate's bytes; a null or empty thumbprint makes the method do nothing.
        /// </summary>
        public void AlterWebSiteBinding(String _webSiteName, String _port, string certThumbprint)
        {
            if (!string.IsNullOrEmpty(certThumbprint))
            {
                _iisCfg.AddWebSitePortBinding(_webSiteName, "https", int.Parse(_port), ThumbprintStringToByteArray(certThumbprint));

            }

        }




    }
}
