/*
 * Command-line tool that puts one certificate, given by thumbprint or imported from a PFX file,
 * into the web site's https bindings and into the gateway service's database entry. Main validates
 * the arguments and the certificate, then calls ReadIISConfiguration, which fills the static
 * webBindings, actualWebSite and applicationPoolWCIdentity fields that every later step reads, so
 * it must run first. Main then grants private-key read access to the app pool identity and the
 * gateway service account, rebinds each https binding, updates the gateway certificate through
 * DatabaseHelper unless that step is skipped, and restarts the gateway Windows service when the
 * flags and SSL state allow it. Argument and certificate problems end with exit code 99; failures
 * in the later steps only add to a warning count that becomes the exit code.
 */
using PrxCertificateLib;
using Proxy.Log;
using ProxyServerConfigUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace SelectCertificate
{
    /// <summary>
    /// One https binding as read from IIS: port stays a string because the IIS helper methods parse
    /// it, and cert is null when the binding had no certificate.
    /// </summary>
    class IISBindings
    {
        public String protocol;
        public String port;
        public CertificateInfo cert;

        public IISBindings(String _protocol, String _port, CertificateInfo _cert)
        {
            protocol = _protocol;
            port = _port;
            cert = _cert;
        }

        /// <summary>
        /// MemberwiseClone copies the three fields, so the copy shares the same CertificateInfo
        /// object.
        /// </summary>
        public IISBindings ShallowCopy()
        {
            return (IISBindings)this.MemberwiseClone();
        }
    }


    internal class Program
    {
        /// <summary>
        /// All three statics stay null until ReadIISConfiguration runs; Main reads them only after
        /// that call.
        /// </summary>
        public static List<IISBindings> webBindings;
        static string actualWebSite;
        static string applicationPoolWCIdentity;

        /// <summary>
        /// Reads the ObjectName value under
        /// HKLM\SYSTEM\CurrentControlSet\Services\&lt;serviceName&gt;, where Windows stores a
        /// service's logon account. A missing key or a missing value gives null.
        /// </summary>
        public static string GetServiceAccountName(string serviceName)
        {
            string result = null; // returns null for String type... 
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName);
            if (rk != null)
            {
                result = rk.GetValue("ObjectName")?.ToString();
            }
            return result;
        }

        /// <summary>
        /// Logs and rethrows any IIS read error; a site that does not exist comes back as null,
        /// which ReadIISConfiguration uses to try the next name.
        /// </summary>
        public static WebSiteModel LoadIISConfiguration(string webSiteName)
        {
            IISConfigHelper helper = new IISConfigHelper();
            CertificateHelper certHelper = new CertificateHelper();
            WebSiteModel result = null;

            try
            {
                result = helper.ReadWebSiteInfo(webSiteName, certHelper);
            }
            catch (Exception e)
            {
                LogManager.PrxLog.WriteError("LoadIISConfiguration error:");
                LogManager.PrxLog.WriteException(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same log-and-rethrow wrapper around ReadAppPoolIdentity; a missing pool or an unmapped
        /// identity type gives null rather than an exception.
        /// </summary>
        public static string LoadIISApplicationPoolIdentity(string poolName)
        {
            IISConfigHelper helper = new IISConfigHelper();
            string result = null;

            try
            {
                result = helper.ReadAppPoolIdentity(poolName);
            }
            catch (Exception e)
            {
                LogManager.PrxLog.WriteError("LoadIISApplicationPoolIdentity error:");
                LogManager.PrxLog.WriteException(e);
                throw;
            }

            return result;
        }

        public static void ReadIISConfiguration()
        {
            webBindings = new List<IISBindings>();

            // check for named web site "PROXY Pro Server Web Site"
            actualWebSite = "PROXY Pro Server Web Site";
            // The first site name is tried before the second; actualWebSite keeps whichever name
            // was found, and when neither exists it holds the second name, which appears in the
            // thrown message.
            WebSiteModel webSite = LoadIISConfiguration(actualWebSite);
            if (webSite == null)
            {
                // check for named web site "PROXY Pro Gateway Web Site"
                actualWebSite = "PROXY Pro Gateway Web Site";
                webSite = LoadIISConfiguration(actualWebSite);
                if (webSite == null)
                {
                    throw new Exception(string.Format("Internet Information Services (IIS) Web Site '{0}' configuration could not be read", actualWebSite));
                }
            }

            // Only https bindings are kept, including those with no certificate; they are stored
            // with a null cert and still get rebound in Main.
            foreach (WebSiteBindingModel binding in webSite.SiteBindings)
            {
                if (binding.Protocol.Equals("https"))
                {
                    if (binding.certInfo != null)
                        webBindings.Add(new IISBindings(binding.Protocol, binding.Port.ToString(), binding.certInfo));
                    else
                        webBindings.Add(new IISBindings(binding.Protocol, binding.Port.ToString(), null));
                }
            }

            // read identities too ...
            string poolName = webSite.SiteApplicationRoot?.ApplicationPoolName;
            // The identity comes from the root application's pool; with no root application
            // applicationPoolWCIdentity stays null and Main skips the app pool grant.
            if (poolName != null)
                applicationPoolWCIdentity = Program.LoadIISApplicationPoolIdentity(poolName);
        }

        /// <summary>
        /// Stops the service if it is running, then polls its status every 500 ms for up to five
        /// minutes until it reports Stopped. The start step runs whenever the stop step did not
        /// throw, including when the five-minute wait ends with the service still not stopped. An
        /// exception during stop skips the start, and failures in either step are logged and
        /// printed but never thrown to the caller.
        /// </summary>
        private static void Internal_RestartWindowsService(string svcName)
        {
            bool success = false;
            ServiceController svc = null;

            // stop the service
            try
            {
                svc = new ServiceController(svcName);
                if (svc.Status.Equals(ServiceControllerStatus.Running))
                {
                    svc.Stop();
                }
                DateTime waitStart = DateTime.Now;

                // The first sleep gives the stop request time before the first check, and Refresh
                // is needed because ServiceController caches Status until refreshed.
                Thread.Sleep(500);
                svc.Refresh();
                while (((DateTime.Now < waitStart.AddMinutes(5)) && !svc.Status.Equals(ServiceControllerStatus.Stopped)))
                {
                    LogManager.PrxLog.WriteInfo("{0} status = {1}, waiting for Stopped", svcName, svc.Status);
                    Thread.Sleep(500);
                    svc.Refresh();
                }
                success = true;
            }
            catch (Exception ex)
            {
                LogManager.PrxLog.WriteError("BackgroundProcess/ExecuteChangesPage: trying to stop {0} threw execption:", svcName);
                LogManager.PrxLog.WriteException(ex);
            }
            if (success)
                try
                {
                    // start it ...
                    svc.Start();
                    // Start returns without waiting for the Running state, so this message means
                    // only that the start request went through.
                    Console.WriteLine(string.Format("{0} restarted.", svcName));
                }
                catch (Exception ex)
                {
                    LogManager.PrxLog.WriteError("BackgroundProcess/ExecuteChangesPage: trying to start {0} threw execption:", svcName);
                    LogManager.PrxLog.WriteException(ex);
                    Console.WriteLine(string.Format("**** Exception occurred starting {0} ****", svcName));
                    Console.WriteLine(ex.Message);
                }
        }

        /// <summary>
        /// Exit code is 99 for any usage, argument or certificate error; otherwise it is the number
        /// of later steps that failed with a warning, so 0 means every step succeeded.
        /// </summary>
        static int Main(string[] args)
        {
            LogManager.InitializeFileLogger("SelectCertificateWizard");
            int returnCode = 0;
            bool forceSelectGws = false;
            bool noRestart = false;
            bool forceRestart = false;
            string version = BrandInfoManaged.Class.VersionUIString;

            Console.WriteLine(string.Format("{0} Select Certificate Utility {1}", BrandInfoManaged.Resource1.ProductName, version));

            // Any argument at all skips the usage text; a missing thumbprint is only caught after
            // parsing.
            if (args.Length == 0)
            {
                Console.WriteLine("");
                Console.WriteLine("usage: selectcertificate [ -force ] [ -norestart ] [ -forcerestart ] [ -pfx filepath -password p@ssword ] [ thumbprint ]");
                Console.WriteLine("");
                Console.WriteLine("where:");
                Console.WriteLine("  either -pfx and -password, or thumbprint, is required to specify the certificate to select.");
                Console.WriteLine("  if -pfx and -password is given, the certificate is imported into the Local Computer\\Personal store.");
                Console.WriteLine("  otherwise, the thumbprint must be a hexadecimal thumbprint of an existing certificate.");
                Console.WriteLine("");
                Console.WriteLine("  -force option selects the certificate into GWS if that step would otherwise be skipped");
                Console.WriteLine("  -norestart option prevents the GWS from being restarted when certificate is updated");
                Console.WriteLine("  -forcerestart forces the GWS to restart when certificate is updated");
                Console.WriteLine("");
                Console.WriteLine("  The certificate is selected into the IIS Web Console application binding(s) and Gateway Server.");
                Console.WriteLine("  Gateway Server will be restarted (disrupting current usage) unless there is no change in the");
                Console.WriteLine("  certificate selection, the GWS is set to synchronize from IIS Web Console configuration, or");
                Console.WriteLine("  the -norestart option is specified.");
                return 99; // return non-zero to indicate error
            }

            string thumbprint = null;
            string pfxFileArgument = null;
            string pfxPassword = null;
            // Flags match case-insensitively, and -pfx and -password consume the next argument.
            // Every other token is taken as the thumbprint, so an unknown option or a second
            // thumbprint replaces the earlier one: "abc -foo" leaves thumbprint set to "-foo".
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-pfx", StringComparison.OrdinalIgnoreCase))
                {
                    if ((i + 1) < args.Length)
                        pfxFileArgument = args[++i];
                    else
                    {
                        Console.WriteLine("Fatal Error: -pfx requires a file path argument");
                        return 99;
                    }
                }
                else if (args[i].Equals("-password", StringComparison.OrdinalIgnoreCase))
                {
                    if ((i + 1) < args.Length)
                        pfxPassword = args[++i];
                    else
                    {
                        Console.WriteLine("Fatal Error: -password requires a password argument");
                        return 99;
                    }
                }
                else if (args[i].Equals("-force", StringComparison.OrdinalIgnoreCase))
                {
                    forceSelectGws = true;
                }
                else if (args[i].Equals("-norestart", StringComparison.OrdinalIgnoreCase))
                {
                    noRestart = true;
                }
                else if (args[i].Equals("-forcerestart", StringComparison.OrdinalIgnoreCase))
                {
                    forceRestart = true;
                }
                else
                {
                    thumbprint = args[i];
                }
            }

            // The checks run in this order, so with both -pfx and a thumbprint and no -password,
            // the mutual-exclusion error is reported rather than the missing password.
            if (noRestart && forceRestart)
            {
                Console.WriteLine("Fatal Error: -forcerestart and -norestart arguments are mutually exclusive");
                return 99;
            }

            if ((pfxFileArgument != null) && (thumbprint != null))
            {
                Console.WriteLine("Fatal Error: -pfx and a thumbprint argument are mutually exclusive");
                return 99;
            }

            if ((pfxFileArgument != null) && (pfxPassword == null))
            {
                Console.WriteLine("Fatal Error: -password is required when -pfx is specified");
                return 99;
            }

            if ((pfxFileArgument == null) && (thumbprint == null))
            {
                Console.WriteLine("Fatal Error: Either a thumbprint or -pfx <file> -password <pwd> must be provided");
                return 99;
            }

            // get a cert util started
            CertificateUtils certUtility = new CertificateUtils();

            // if pfx file use to get thumprint
            if (pfxFileArgument != null)
            {
                // The file must exist before ImportPFX is tried; on success the thumbprint it
                // returns drives every later step, exactly as a thumbprint argument would.
                if (!File.Exists(pfxFileArgument))
                {
                    LogManager.PrxLog.WriteInfo("Fatal Error: PFX file not found: '{0}'", pfxFileArgument);
                    Console.WriteLine("Fatal Error: PFX file not found: '{0}'", pfxFileArgument);
                    return 99; // return non-zero to indicate error
                }
                try
                {
                    Console.WriteLine("Importing PFX certificate from '{0}'...", pfxFileArgument);
                    LogManager.PrxLog.WriteInfo("ImportPFX({0})", pfxFileArgument);
                    thumbprint = certUtility.ImportPFX(pfxFileArgument, pfxPassword, false);
                    LogManager.PrxLog.WriteInfo("ImportPFX returned thumbprint '{0}'", thumbprint);
                }
                catch (Exception exc)
                {
                    LogManager.PrxLog.WriteInfo("Fatal Error: Failed to import PFX file '{0}'", pfxFileArgument);
                    LogManager.PrxLog.WriteException(exc);
                    Console.WriteLine("Fatal Error: Failed to import PFX file '{0}': {1}", pfxFileArgument, exc.Message);
                    return 99; // return non-zero to indicate error
                }
            }

            // The self-signed test runs before the lookup below, so it sees the thumbprint before
            // its existence is confirmed.
            if (certUtility.IsCertificateSelfSigned(thumbprint))
            {
                LogManager.PrxLog.WriteInfo("Unusable certificate: Certificate thumbprint '{0}' is self-signed", thumbprint);
                Console.WriteLine();
                Console.WriteLine("Fatal Error: Certificate thumbprint '{0}' is a self-signed certificate.", thumbprint);
                Console.WriteLine();
                Console.WriteLine("   Self-signed certificates are not generally supported, as certificates must evaluate");
                Console.WriteLine("   to being trusted on the server, and on all clients.  Please use the ServerConfigCheck ");
                Console.WriteLine("   utility if you really want to use a self-signed certificate, or get an");
                Console.WriteLine("   Active Directory domain-issued certificate, or third-party trusted certificate.");
                Console.WriteLine();
                return 99; // return non-zero to indicate error
            }

            // Looked up with an empty FQDN; a missing certificate or one without a private key is
            // fatal, because the https bindings and the gateway need the key to serve TLS.
            CertificateInfo cert = certUtility.GetCertificateInfo(thumbprint, "");
            if (cert == null)
            {
                LogManager.PrxLog.WriteInfo("Fatal Error: Certificate thumbprint '{0}' not found", thumbprint);
                Console.WriteLine("Fatal Error: Certificate thumbprint '{0}' not found", thumbprint);
                return 99; // return non-zero to indicate error
            }
            if (!cert.HasPrivateKey)
            {
                LogManager.PrxLog.WriteInfo("Fatal Error: Certificate thumbprint '{0}' does not have private key", thumbprint);
                Console.WriteLine("Fatal Error: Certificate thumbprint '{0}' does not have private key", thumbprint);
                return 99; // return non-zero to indicate error
            }

            // get what we're going to do ...
            Console.WriteLine("Reading configuration...");
            // Failures while reading configuration are fatal, unlike every step after this;
            // gwsServiceAccount is null when the gateway service has no registry key.
            String gwsServiceAccount = null;
            String gwsAppPoolIdentity = null;
            try
            {
                ReadIISConfiguration();
                gwsServiceAccount = GetServiceAccountName("ProxyGatewayService");
                gwsAppPoolIdentity = applicationPoolWCIdentity;
            }
            catch (Exception e)
            {
                LogManager.PrxLog.WriteInfo("ReadIISConfiguration etc: FATAL ERROR reading configuration information");
                LogManager.PrxLog.WriteException(e);
                Console.WriteLine("Fatal Error: unable to read PROXY Pro Server configuraiton information");
                return 99;
            }

            // grant read rights on selected cert to the right accounts
            Console.WriteLine("Granting access rights...");
            // The IIS grant and the app pool identity grant share one try, so a failure in the IIS
            // grant skips the identity grant and counts a single warning.
            if (!string.IsNullOrEmpty(gwsAppPoolIdentity))
            {
                try
                {
                    LogManager.PrxLog.WriteInfo("SetPrivateKeyAccessRightReadForIIS({0}, {1})", cert.Thumbprint, gwsAppPoolIdentity);
                    certUtility.SetPrivateKeyAccessRightReadForTheIIS(cert.Thumbprint);
                    certUtility.SetPrivateKeyAccessRightReadForTheUser(cert.Thumbprint, gwsAppPoolIdentity);
                }
                catch (Exception exc)
                {
                    LogManager.PrxLog.WriteInfo("ChangeRequest_ChangeIISCertificate: ERROR granting access rights");
                    LogManager.PrxLog.WriteException(exc);
                    Console.WriteLine("  WARNING: error granting access rights to IIS or service account = {0}", gwsAppPoolIdentity);
                    returnCode++;
                }
            }

            // The gateway service account is checked only for null, not empty, and its failure
            // counts as its own warning.
            if (gwsServiceAccount != null)
            {
                try
                {
                    LogManager.PrxLog.WriteInfo("SetPrivateKeyAccessRightReadForTheUser({0}, {1})", cert.Thumbprint, gwsServiceAccount);
                    certUtility.SetPrivateKeyAccessRightReadForTheUser(cert.Thumbprint, gwsServiceAccount);
                }
                catch (Exception exc)
                {
                    LogManager.PrxLog.WriteInfo("ChangeRequest_ChangeGWSCertificate: ERROR granting access rights");
                    LogManager.PrxLog.WriteException(exc);
                    Console.WriteLine("  WARNING: error granting access rights to GWS service account = {0}", gwsServiceAccount);
                    returnCode++;
                }
            }

            // update IIS / Web Console bindings
            IISConfigHelper iisConfigHelper = new IISConfigHelper();
            // Each stored https binding is rebound to the new certificate on its own port; a
            // failure on one port counts a warning and moves on to the next. With no https
            // bindings IIS is left unchanged.
            foreach (IISBindings binding in webBindings)
            {
                try
                {
                    Console.WriteLine("Updating bindings for web site='{0}', port={1}...", actualWebSite, binding.port);
                    LogManager.PrxLog.WriteInfo("AlterWebSiteBinding({0}, {1}, {2})", actualWebSite, binding.port, cert);
                    iisConfigHelper.AlterWebSiteBinding(actualWebSite, binding.port, cert.Thumbprint);
                }
                catch (Exception exc)
                {
                    LogManager.PrxLog.WriteInfo("AlterWebSiteBinding: ERROR attempting binding update");
                    LogManager.PrxLog.WriteException(exc);
                    Console.WriteLine("  WARNING: error updating binding on '{0}' port {1}", actualWebSite, binding.port);
                    returnCode++;
                }
            }

            // update GWS in PrxFarm ...
            Boolean gwsUpdated = false;
            // SSL state and port are read before the skip decision, so the restart logic below has
            // them even when the update is skipped; if a database call throws earlier, they stay
            // false and 0.
            Boolean gwsSslEnabled = false;
            int gwsPort = 0;
            DatabaseHelper databaseHelper = new DatabaseHelper();
            try
            {
                Console.WriteLine("Updating bindings for Gateway Server...");
                // Only the exact string "1" turns on synchronization with the web console
                // certificate; null, empty or any other value leaves it off.
                string useWcCertificate = databaseHelper.GetGatewaySetting("UseWebConsoleCertificate");
                Boolean useWcCert = false;
                if (!string.IsNullOrEmpty(useWcCertificate))
                {
                    if (useWcCertificate == "1")
                    {
                        useWcCert = true;
                    }
                }
                // On a read failure this returns an empty string, which does not equal the new
                // thumbprint, so that case falls through to the update.
                string oldCertThumbprint = databaseHelper.GetGatewaySSLThumbprint();
                GatewayProtocol currGwsConfig = databaseHelper.ReadGatewayProtocol("SSL");
                gwsSslEnabled = (currGwsConfig != null ? currGwsConfig.Enabled : false);
                gwsPort = (currGwsConfig != null ? currGwsConfig.Port : 0);
                // -force overrides both skips. A stored thumbprint differing only in letter case,
                // e.g. "0AFF…" against "0aff…", still counts as already selected because the
                // comparison ignores case.
                if (!forceSelectGws && cert.Thumbprint.Equals(oldCertThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("... skipping update because certificate already selected into Gateway Server");
                }
                else if (!forceSelectGws && useWcCert)
                {
                    Console.WriteLine("... skipping update because Gateway Server synchronizes with IIS/Web Console");
                }
                else
                {
                    LogManager.PrxLog.WriteInfo("UpdateGwsCertficiateSelection({0})", cert.Thumbprint);
                    databaseHelper.UpdateGwsCertficiateSelection(cert);
                    gwsUpdated = true;
                }

            }
            catch (Exception exc)
            {
                LogManager.PrxLog.WriteInfo("UpdateGwsCertficiateSelection: ERROR attempting database update");
                LogManager.PrxLog.WriteException(exc);
                Console.WriteLine("  WARNING: error updating database for Gateway Server certificate selection");
                returnCode++;
            }


            try
            {
                // A stored port of 0 is shown as 443.
                if (gwsSslEnabled)
                    Console.WriteLine("INFO: PROXY Pro Gateway Service has SSL protocol enabled on port={0}.", (gwsPort != 0 ? gwsPort : 443));
                else
                    Console.WriteLine("INFO: PROXY Pro Gateway Service does not have SSL protocol enabled.");

                // The checks run in this order: no gateway update means no restart, even with
                // -forcerestart; -forcerestart then restarts even when SSL is disabled; after that
                // a disabled SSL protocol or -norestart prevents the restart, and any remaining
                // case restarts.
                Boolean restartGws = false;
                if (!gwsUpdated)
                {
                    Console.WriteLine("Note: NOT restarting PROXY Pro Gateway Service because certificate was not updated there.");
                }
                else
                if (forceRestart)
                {
                    Console.WriteLine("Note: forcing restart of PROXY Pro Gateway Service because -forcerestart was specified.");
                    restartGws = true;
                }
                else
                if (!gwsSslEnabled)
                {
                    Console.WriteLine("Note: NOT restarting PROXY Pro Gateway Service because it's SSL protocol is not enabled.");
                }
                else
                if (noRestart)
                {
                    Console.WriteLine("Note: NOT restarting PROXY Pro Gateway Service because -norestart was specified");
                }
                else
                {
                    restartGws = true;
                }

                // Internal_RestartWindowsService catches and logs its own stop and start failures,
                // so a failed restart does not add to returnCode.
                if (restartGws)
                {
                    Console.WriteLine("Restarting PROXY Pro Gateway Service...");
                    Internal_RestartWindowsService("ProxyGatewayService");
                }

            }
            catch (Exception exc)
            {
                LogManager.PrxLog.WriteInfo("Internal_RestartWindowsService: ERROR attempting GWS bounce");
                LogManager.PrxLog.WriteException(exc);
                Console.WriteLine("  WARNING: error restarting the ProxyGatewayService service");
                returnCode++;
            }

            // For example, one failed binding update plus one failed access grant gives return
            // code 2.
            Console.WriteLine("Certificate selection is complete ... return code {0}", returnCode);
            return returnCode;
        }
    }



}
