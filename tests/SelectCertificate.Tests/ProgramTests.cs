/*
 * Drives the selectcertificate program through Run on the machine that Machine sets up. The tests
 * check its exit code, the messages it prints, and its effects on the IIS config copy, the grants
 * file and the gateway certificate in the database. Usage and fatal errors end with 99 and success
 * with 0. The restart line in the output shows whether the gateway service was restarted.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ProxyServerConfigUtil;
using Xunit;

namespace SelectCertificate.Tests
{
    public class ProgramTests : Machine
    {
        private const string Restarted = "ProxyGatewayService restarted.";

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            int code;
            Assert.Contains("usage: selectcertificate", Run(out code));
            Assert.Equal(99, code);
        }

        [Theory]
        [InlineData("-pfx requires a file path", "-pfx")]
        [InlineData("-password requires a password", "-pfx", "a.pfx", "-password")]
        [InlineData("-forcerestart and -norestart arguments are mutually exclusive", "-norestart", "-forcerestart", Signed)]
        [InlineData("-pfx and a thumbprint argument are mutually exclusive", "-pfx", "a.pfx", "-password", "p", Signed)]
        [InlineData("-password is required when -pfx is specified", "-pfx", "a.pfx")]
        [InlineData("Either a thumbprint or -pfx <file> -password <pwd> must be provided", "-force")]
        public void BadArgumentsAreFatal(string error, params string[] args)
        {
            int code;
            Assert.Contains("Fatal Error: " + error, Run(out code, args));
            Assert.Equal(99, code);
        }

        [Theory]
        [InlineData("is a self-signed certificate", SelfSigned)]
        [InlineData("not found", "00112233445566778899AABBCCDDEEFF00112233")]
        [InlineData("does not have private key", NoKey)]
        [InlineData("Failed to import PFX file", "-pfx", "data/server.pfx", "-password", "wrong")]
        [InlineData("PFX file not found", "-pfx", "data/missing.pfx", "-password", "test")]
        public void UnusableCertificateStopsBeforeAnyChange(string error, params string[] args)
        {
            int code;
            // Arguments starting with "data/" are rewritten to absolute paths under Data. For
            // example, "data/server.pfx" becomes Path.Combine(Data, "server.pfx").
            Assert.Contains(error, Run(out code, args.Select(a => a.StartsWith("data/") ? Path.Combine(Data, a.Substring(5)) : a).ToArray()));
            Assert.Equal(99, code);
            // These three checks show that nothing was written: no grants, an IIS config equal to
            // the sample it was copied from, and an empty gateway thumbprint after the schema
            // reload.
            Assert.Equal("", GrantsText());
            Assert.Equal(File.ReadAllText(Path.Combine(Data, "../applicationHost.config")), File.ReadAllText(IisConfig));
            Assert.Equal("", new DatabaseHelper().GetGatewaySSLThumbprint());
        }

        [Fact]
        public void SelectsByThumbprint()
        {
            int code;
            // The thumbprint is passed in lower case to show that matching ignores case.
            string output = Run(out code, Signed.ToLower());
            Assert.Equal(0, code);
            AssertSelected(output);
        }

        [Fact]
        public void ImportsAndSelectsPfx()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Removes the signed certificate so the program can only get it by importing the PFX.
            // The next test's constructor imports it again.
            store.Remove(store.Certificates.Find(X509FindType.FindByThumbprint, Signed, false)[0]);
            store.Close();

            int code;
            string output = Run(out code, "-pfx", Path.Combine(Data, "server.pfx"), "-password", "test");
            Assert.Equal(0, code);
            Assert.True(new CertificateHelper().GetCertificateInfo(Signed, "").HasPrivateKey);
            AssertSelected(output);
        }

        [Fact]
        public void FallsBackToTheGatewayWebSiteAndStopsWithoutEither()
        {
            string config = File.ReadAllText(IisConfig);
            // Renaming the server site to the gateway name makes the program fall back to that
            // site. Renaming it to "Other Web Site" then leaves neither site, which is fatal.
            File.WriteAllText(IisConfig, config.Replace("Server Web Site", "Gateway Web Site"));
            int code;
            Assert.Contains("web site='PROXY Pro Gateway Web Site', port=8443", Run(out code, Signed));
            Assert.Equal(0, code);
            File.WriteAllText(IisConfig, config.Replace("Server Web Site", "Other Web Site"));
            Assert.Contains("Fatal Error: unable to read", Run(out code, Signed));
            Assert.Equal(99, code);
        }

        [Fact]
        public void FailedGrantsAreCountedAsWarnings()
        {
            // A grants path inside a missing folder makes every grant fail. Both failures are
            // printed as warnings, and the exit code 2 matches the two warnings.
            System.Environment.SetEnvironmentVariable("WINHTTPCERTCFG_GRANTS", "/nonexistent/grants");
            int code;
            string output = Run(out code, Signed);
            Assert.Contains("WARNING: error granting access rights to IIS", output);
            Assert.Contains("WARNING: error granting access rights to GWS service account", output);
            Assert.Equal(2, code);
        }

        private void AssertSelected(string output)
        {
            WebSiteModel site = new IISConfigHelper().ReadWebSiteInfo("PROXY Pro Server Web Site", new CertificateHelper());
            // Both https bindings of the server site must now carry the signed thumbprint.
            Assert.Equal(new[] { Signed, Signed }, site.SiteBindings.Where(b => b.Protocol == "https").Select(b => b.certInfo.Thumbprint));
            Assert.Equal(Signed, new DatabaseHelper().GetGatewaySSLThumbprint());
            // Each grant is one line of host, a tab, then the account.
            string[] grants = GrantsText().Split('\n');
            Assert.Contains("selectcert.test\tIIS AppPool\\ProxyWebConsole", grants);
            Assert.Contains("selectcert.test\tIIS_IUSRS", grants);
            Assert.Contains("selectcert.test\t" + ServiceAccount, grants);
            Assert.Contains(Restarted, output);
        }

        [Theory]
        [InlineData("INSERT INTO gateway_certificate (thumbprint) VALUES ('\\x" + Signed + "')", "", "skipping update because certificate already selected", false)]
        [InlineData("UPDATE gateway_setting SET value = '1'", "", "skipping update because Gateway Server synchronizes", false)]
        [InlineData("UPDATE gateway_setting SET value = '1'", "-force", "SSL protocol enabled on port=443", true)]
        [InlineData("", "-norestart", "NOT restarting PROXY Pro Gateway Service because -norestart was specified", false)]
        [InlineData("UPDATE gateway_protocol SET enabled = false", "-forcerestart", "forcing restart", true)]
        [InlineData("UPDATE gateway_protocol SET enabled = false", "", "NOT restarting PROXY Pro Gateway Service because it's SSL protocol is not enabled", false)]
        public void GatewayUpdateAndRestartRules(string sql, string option, string expected, bool restarted)
        {
            if (sql != "")
                Sql(sql);
            int code;
            string output = Run(out code, option == "" ? new[] { Signed } : new[] { option, Signed });
            Assert.Equal(0, code);
            Assert.Contains(expected, output);
            Assert.Equal(restarted, output.Contains(Restarted));
        }
    }
}
