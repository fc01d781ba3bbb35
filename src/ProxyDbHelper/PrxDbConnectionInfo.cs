using System;
using System.Configuration;
using Npgsql;

namespace ProxyDbHelper
{
    /// <summary>
    /// The farm database connection, from the connection string named PrxFarm in the program's
    /// configuration file.
    /// </summary>
    public class PrxDbConnectionInfo
    {
        public PrxDbConnectionInfo(bool pooling)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["PrxFarm"];
            if (settings == null)
                throw new ConfigurationErrorsException("The configuration file has no connection string named PrxFarm");
            ConnectionString = new NpgsqlConnectionStringBuilder(settings.ConnectionString) { Pooling = pooling }.ConnectionString;
        }

        public string ConnectionString { get; private set; }
    }

    /// <summary>
    /// One product component installed on a farm workstation.
    /// </summary>
    public class PrxComponent
    {
        public Guid WorkstationId;
        public int ComponentType;
        public string ServerName;
        public string RunAs;
    }
}
