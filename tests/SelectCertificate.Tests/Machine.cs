/*
 * Sets up a fresh machine state for each test and runs the program's Main in-process, capturing
 * what it prints. The static constructor runs once per test run: it puts the stubs first on PATH
 * and adds the self-signed and key-less certificates to the LocalMachine My store. The instance
 * constructor runs before every test, because xUnit creates a new instance for each one. It resets
 * the IIS config copy, the grants file, both environment variables, the registry value and the
 * database, and it makes sure the signed certificate with its key is present. Tests share the
 * environment, the console, the store and the database, so the assembly turns off parallel test
 * runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Npgsql;
using PrxCertificateLib;
using ProxyDbHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelectCertificate.Tests
{
    /// <summary>
    /// Lays the machine out as setup.sh and selectcertificate.sh do, afresh for each test: a copy of
    /// the sample IIS configuration, an empty grants file, the farm database from its schema, the
    /// gateway service key and the test certificates in Local Computer\Personal.
    /// </summary>
    public abstract class Machine
    {
        public const string Signed = "A0532584CD4B126638D4E2DBDDF840A735CC6B3E";
        public const string SelfSigned = "714E113FA659D903E8F64D5DEA58202D66384BB9";
        public const string NoKey = "345B926C849A1CC0A0C83588E2B775520CE61D46";
        public const string ServiceAccount = @"NT AUTHORITY\NetworkService";
        /// <summary>
        /// Folder of test data beside the test binaries. Tests pass paths under it to the program.
        /// </summary>
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        /// <summary>
        /// Path.GetTempFileName creates an empty file, so each instance gets its own fresh config
        /// and grants paths.
        /// </summary>
        public readonly string IisConfig = Path.GetTempFileName();
        public readonly string Grants = Path.GetTempFileName();

        static Machine()
        {
            // Walks five levels up from the build output to the repository's stubs/bin folder. It
            // is put first on PATH so commands the program starts are found there before the real
            // ones.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(Path.Combine(Data, "selfsigned.pfx"), "test"));
            store.Add(new X509Certificate2(Path.Combine(Data, "nokey.cer")));
            store.Close();
        }

        protected Machine()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config"), IisConfig, true);
            // The grants file is deleted rather than emptied, so GrantsText returns "" until the
            // program writes it.
            File.Delete(Grants);
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", IisConfig);
            Environment.SetEnvironmentVariable("WINHTTPCERTCFG_GRANTS", Grants);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ProxyGatewayService", "ObjectName", ServiceAccount);
            // Both statements go in a single command: the truncate clears the tables, then the
            // schema script runs again to restore its starting rows.
            Sql("TRUNCATE prx_component, pim_setting, gateway_setting, gateway_protocol, gateway_certificate;" +
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            // ?. yields null when the certificate is missing, and != true treats that the same as
            // a certificate without a key. The PFX is then imported again, which restores what
            // ImportsAndSelectsPfx removes.
            if (new CertificateUtils().GetCertificateInfo(Signed, "")?.HasPrivateKey != true)
                new CertificateUtils().ImportPFX(Path.Combine(Data, "server.pfx"), "test", false);
        }

        public static void Sql(string sql)
        {
            // Each call opens and disposes its own connection, so no connection is shared between
            // tests.
            using (NpgsqlConnection connection = new NpgsqlConnection(new PrxDbConnectionInfo(false).ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the program's Main as its process would, and returns what it printed.
        /// </summary>
        public static string Run(out int returnCode, params string[] args)
        {
            // Main is private and static, and it is found by its assembly-qualified type name.
            MethodInfo main = Type.GetType("SelectCertificate.Program, SelectCertificate").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main's int result comes back boxed. If Main throws, Invoke wraps the exception
                // in TargetInvocationException, and the finally block still restores the console.
                returnCode = (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public string GrantsText()
        {
            // A missing file reads as empty, which matches the state the constructor leaves.
            return File.Exists(Grants) ? File.ReadAllText(Grants) : "";
        }
    }
}
