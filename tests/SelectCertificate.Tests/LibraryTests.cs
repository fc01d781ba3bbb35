/*
 * xUnit tests that drive the ProxyServerConfigUtil helpers against the database, IIS config file
 * and certificate exposed by the Machine base class through Sql, IisConfig and Signed. Several
 * tests set up their case by editing the config file's text before calling the helpers, then check
 * what the helpers read back.
 */
using System;
using System.Linq;
using ProxyServerConfigUtil;
using Xunit;

namespace SelectCertificate.Tests
{
    public class LibraryTests : Machine
    {
        private const string Site = "PROXY Pro Server Web Site";

        [Fact]
        public void DatabaseHelperReadsWhatItWrites()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            // Two type-2 rows plus a type-3 row that shares the first workstation id, so the
            // update below must match on both id and type to leave OLD3 alone.
            Sql(string.Format("INSERT INTO prx_component VALUES ('{0}', 2, 'OLD1', 'acct1'), ('{1}', 2, 'OLD2', 'acct2'), ('{0}', 3, 'OLD3', 'acct3')", first, second));
            DatabaseHelper db = new DatabaseHelper();
            db.UpdatePrxComponent("2", first, "NEW", @"DOMAIN\gws");
            // Both sides are sorted because the database returns rows in no fixed order.
            Assert.Equal(new[] { "OLD2 acct2", "NEW DOMAIN\\gws", "OLD3 acct3" }.OrderBy(s => s),
                db.ReadComponents().Select(c => c.ServerName + " " + c.RunAs).OrderBy(s => s));

            db.UpdatePIMSetting("IdentityManagerRoot", "https://pim.test/");
            db.UpdatePIMSetting("WebConsoleRootInternal", "https://console.test/");
            PIMSettingsModel pim = db.ReadPIMSettingUrls();
            Assert.Equal("https://pim.test/", pim.IdentityManagerRoot);
            Assert.Equal("https://console.test/", pim.WebConsoleRootInternal);
            // This URL was never written, so it is expected to read as null.
            Assert.Null(pim.WebConsoleRootExternal);

            db.UpdateGwsPortBinding("SSL", "8443");
            GatewayProtocol ssl = db.ReadGatewayProtocol("SSL");
            // Only the port was updated, so Enabled being true comes from the row as it stood
            // before the test.
            Assert.True(ssl.Enabled);
            Assert.Equal(8443, ssl.Port);

            // Before any certificate is stored, the test expects an empty string rather than null.
            Assert.Equal("", db.GetGatewaySSLThumbprint());
            db.UpdateGwsCertficiateSelection(new CertificateHelper().GetCertificateInfo(Signed, ""));
            Assert.Equal(Signed, db.GetGatewaySSLThumbprint());
            Assert.Equal("selectcert.test", db.ReadGatewayCertificate("").CommonName);

            Assert.Equal("0", db.GetGatewaySetting("UseWebConsoleCertificate"));
            Assert.Null(db.GetGatewaySetting("NoSuchSetting"));
        }

        [Fact]
        public void ReadWebSiteInfoShowsBindingsAndTheirCertificates()
        {
            new IISConfigHelper().AlterWebSiteBinding(Site, "8443", Signed.ToLower());
            // The net.tcp binding is put at the front of <bindings>, so it is listed first; it has
            // no IP end point, so its Port reads as 0.
            System.IO.File.WriteAllText(IisConfig, System.IO.File.ReadAllText(IisConfig).Replace("<bindings>", "<bindings><binding protocol=\"net.tcp\" bindingInformation=\"808:*\" />"));
            WebSiteModel site = new IISConfigHelper().ReadWebSiteInfo(Site, new CertificateHelper());
            Assert.Equal(2, site.SiteId);
            Assert.Equal("ProxyWebConsole", site.SiteApplicationRoot.ApplicationPoolName);
            Assert.Equal("/var/www/proxy", site.SiteApplicationRoot.PhysicalPath);
            Assert.Null(site.SiteApplicationPIM);
            Assert.Equal(new[] { "net.tcp 0 ", "http 80 ", "https 443 ", "https 8443 " + Signed.ToLower() },
                site.SiteBindings.Select(b => b.Protocol + " " + b.Port + " " + b.CertificateThumbPrint));
            Assert.Equal(Signed, site.SiteBindings[3].certInfo.Thumbprint);
            // A site that is not in the config file gives null rather than throwing.
            Assert.Null(new IISConfigHelper().ReadWebSiteInfo("PROXY Pro Gateway Web Site", new CertificateHelper()));
            Assert.Null(new IISConfigHelper().ReadAppPoolIdentity("NoSuchPool"));
        }

        [Fact]
        public void AddAndRemoveWebSiteBinding()
        {
            new IISConfigHelper().AddWebSiteBinding(Site, "9443", Signed);
            // An empty thumbprint leaves the 443 binding without a certificate, so the expectation
            // shows nothing after "*:443:".
            new IISConfigHelper().AddWebSiteBinding(Site, "443", "");
            new IISConfigHelper().RemoveWebSiteBinding(Site, "8443");
            // The new 9443 binding is appended, so it comes last, after 8443 has been removed.
            Assert.Equal(new[] { "*:80:", "*:443:", "*:9443:" + Signed.ToLower() },
                new IISConfigHelper().ReadWebSiteInfo(Site, new CertificateHelper()).SiteBindings.Select(b => b.BindingInformation + b.CertificateThumbPrint));
            Assert.Throws<ArgumentException>(() => new IISConfigHelper().AlterWebSiteBinding("No Such Site", "443", Signed));
        }

        [Theory]
        [InlineData("identityType=\"ApplicationPoolIdentity\"", @"IIS AppPool\ProxyWebConsole")]
        [InlineData("identityType=\"LocalService\"", @"NT AUTHORITY\LocalService")]
        [InlineData("identityType=\"LocalSystem\"", @".\LocalSystem")]
        [InlineData("identityType=\"NetworkService\"", @"NT AUTHORITY\NetworkService")]
        [InlineData("identityType=\"SpecificUser\" userName=\"DOMAIN\\web\"", @"DOMAIN\web")]
        public void ReadAppPoolIdentityNamesTheAccount(string processModel, string account)
        {
            // Rewrites the pool's identityType attribute text; each InlineData pairs an identity
            // setting with the account name it should produce.
            System.IO.File.WriteAllText(IisConfig, System.IO.File.ReadAllText(IisConfig).Replace("identityType=\"ApplicationPoolIdentity\"", processModel));
            Assert.Equal(account, new IISConfigHelper().ReadAppPoolIdentity("ProxyWebConsole"));
        }

        [Fact]
        public void ThumbprintConversionsRoundTrip()
        {
            // Parsing accepts mixed-case hex ("0aFF" gives 0x0A, 0xFF), and converting back always
            // yields lower case, so the round trip compares against Signed.ToLower().
            Assert.Equal(new byte[] { 0x0A, 0xFF }, IISConfigHelper.ThumbprintStringToByteArray("0aFF"));
            Assert.Equal(Signed.ToLower(), IISConfigHelper.ByteArrayToThumbPrintString(IISConfigHelper.ThumbprintStringToByteArray(Signed)));
        }
    }
}
