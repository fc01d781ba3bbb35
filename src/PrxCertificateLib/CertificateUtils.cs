/*
 * Finds certificates in the LocalMachine Personal store through FindCertificate, which opens the
 * store read-only for each lookup and closes it again. GetCertificateInfo, IsCertificateSelfSigned
 * and the private key grant methods all locate the certificate this way. Imports and key grants
 * change the machine by running winhttpcertcfg through RunWinHttpCertCfg, which quotes every
 * argument, waits for the tool to exit and throws with its output when the exit code is not zero.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PrxCertificateLib
{
    /// <summary>
    /// Certificates of the Local Computer\Personal store. Imports and private key grants go through
    /// the Windows tool winhttpcertcfg, found on the PATH.
    /// </summary>
    public class CertificateUtils
    {
        private const string StoreArgument = @"LOCAL_MACHINE\My";

        /// <summary>
        /// Returns null when the store holds no certificate with this thumbprint, in any letter case.
        /// </summary>
        public CertificateInfo GetCertificateInfo(string thumbprint, string fqdn)
        {
            X509Certificate2 cert = FindCertificate(thumbprint);
            if (cert == null)
                return null;
            return new CertificateInfo
            {
                Thumbprint = cert.Thumbprint,
                CommonName = cert.GetNameInfo(X509NameType.SimpleName, false),
                NotBefore = cert.NotBefore,
                ExpirationDate = cert.NotAfter,
                HasPrivateKey = cert.HasPrivateKey,
                RawData = cert.RawData,
                EncodingType = X509Certificate2.GetCertContentType(cert.RawData)
            };
        }

        /// <summary>
        /// False when the certificate is not in the store.
        /// </summary>
        public bool IsCertificateSelfSigned(string thumbprint)
        {
            X509Certificate2 cert = FindCertificate(thumbprint);
            return cert != null && cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        /// <summary>
        /// Imports the PFX file with its private key and returns the certificate's thumbprint. A
        /// wrong password throws before anything is imported.
        /// </summary>
        public string ImportPFX(string fileName, string password, bool exportable)
        {
            // The thumbprint is read from the file itself and not from the store, so it is known
            // before the tool runs and is the value returned on success.
            string thumbprint = new X509Certificate2(fileName, password).Thumbprint;
            RunWinHttpCertCfg("-i", fileName, "-c", StoreArgument, "-p", password);
            return thumbprint;
        }

        public void SetPrivateKeyAccessRightReadForTheIIS(string thumbprint)
        {
            SetPrivateKeyAccessRightReadForTheUser(thumbprint, "IIS_IUSRS");
        }

        public void SetPrivateKeyAccessRightReadForTheUser(string thumbprint, string account)
        {
            X509Certificate2 cert = FindCertificate(thumbprint);
            if (cert == null)
                throw new ArgumentException(string.Format("Certificate '{0}' not found", thumbprint), "thumbprint");
            // The tool finds the certificate by its simple name (-s), not by its thumbprint; the
            // lookup above only proves the thumbprint is in the store and supplies that name.
            RunWinHttpCertCfg("-g", "-c", StoreArgument, "-s", cert.GetNameInfo(X509NameType.SimpleName, false), "-a", account);
        }

        private static X509Certificate2 FindCertificate(string thumbprint)
        {
            // A null or empty thumbprint yields null at once, so callers report it as not found.
            if (string.IsNullOrEmpty(thumbprint))
                return null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are still found.
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        private static void RunWinHttpCertCfg(params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so a store path such as LOCAL_MACHINE\My
            // is passed as a single argument.
            ProcessStartInfo start = new ProcessStartInfo("winhttpcertcfg", string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, and the combined text of both
                // streams goes into the exception message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // arguments[0] is the operation switch, such as "-i" or "-g", which names the
                // failed step in the message.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.Format("winhttpcertcfg {0} failed ({1}): {2}", arguments[0], process.ExitCode, output.Trim()));
            }
        }
    }
}
