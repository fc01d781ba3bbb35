using System;
using System.Security.Cryptography.X509Certificates;

namespace PrxCertificateLib
{
    /// <summary>
    /// What the product keeps of a certificate: its identity, validity and encoded form.
    /// </summary>
    public class CertificateInfo
    {
        public string Thumbprint;
        public string CommonName;
        public DateTime NotBefore;
        public DateTime ExpirationDate;
        public bool HasPrivateKey;
        public byte[] RawData;
        public X509ContentType EncodingType;
    }
}
