/*
 * Reads and writes the farm's PostgreSQL database through Npgsql. Each public method builds its
 * SQL, wraps its arguments with P and passes both to Read, which opens a fresh connection, runs
 * the text and copies every returned row into an object array. The setters call Read too and
 * ignore its empty result. The getters cast the columns by position, so the order of columns in
 * each SELECT must match the indexes used on its rows. The only shared state is the connection
 * string taken at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace ProxyDbHelper
{
    /// <summary>
    /// Reads and writes the farm database. A setting that is not stored reads as null; a failed
    /// read or write throws.
    /// </summary>
    public class FarmDbInfo
    {
        private readonly string _connectionString;

        public FarmDbInfo(PrxDbConnectionInfo info)
        {
            _connectionString = info.ConnectionString;
        }

        /// <summary>
        /// The components of one type, or of every type for -1.
        /// </summary>
        public List<PrxComponent> GetComponentTable(int componentType)
        {
            // The "@type = -1" test lets one statement serve both cases: GetComponentTable(-1)
            // matches every row, while GetComponentTable(2) matches only rows whose component_type
            // is 2.
            return Read("SELECT workstation_id, component_type, server_name, run_as FROM prx_component WHERE @type = -1 OR component_type = @type",
                    P("type", componentType))
                .Select(row => new PrxComponent { WorkstationId = (Guid)row[0], ComponentType = (int)row[1], ServerName = (string)row[2], RunAs = (string)row[3] })
                .ToList();
        }

        public void SetComponentTable(PrxComponent component)
        {
            // A plain UPDATE that matches both workstation and type, so a component with no stored
            // row changes nothing and raises no error.
            Read("UPDATE prx_component SET server_name = @name, run_as = @runas WHERE workstation_id = @id AND component_type = @type",
                P("name", component.ServerName), P("runas", component.RunAs), P("id", component.WorkstationId), P("type", component.ComponentType));
        }

        public string GetPIMSetting(string name)
        {
            // FirstOrDefault gives null both when no row matches and when the stored value is
            // NULL, because Read has already turned DBNull into null.
            return (string)Read("SELECT value FROM pim_setting WHERE name = @name", P("name", name)).Select(row => row[0]).FirstOrDefault();
        }

        public void SetPIMSetting(string name, string value)
        {
            // Inserts a new setting or overwrites the existing value; PostgreSQL accepts ON
            // CONFLICT (name) only when name has a unique index or constraint.
            Read("INSERT INTO pim_setting (name, value) VALUES (@name, @value) ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value",
                P("name", name), P("value", value));
        }

        public string GetGatewaySetting(string name)
        {
            return (string)Read("SELECT value FROM gateway_setting WHERE name = @name", P("name", name)).Select(row => row[0]).FirstOrDefault();
        }

        /// <summary>
        /// A protocol that is not stored reads as disabled on port 0.
        /// </summary>
        public void GetGatewayProtocolSetting(string protocol, out bool enabled, out ushort port, out int serverAccessMode, out int serverAccessModeHost, out string serverRestrictions, out string serverRestrictionsHost)
        {
            object[] row = Read("SELECT enabled, port, server_access_mode, server_access_mode_host, server_restrictions, server_restrictions_host FROM gateway_protocol WHERE protocol = @protocol",
                P("protocol", protocol)).FirstOrDefault() ?? new object[] { false, 0, 0, 0, null, null };
            enabled = (bool)row[0];
            // Unboxing must name the exact boxed type, so the value is unboxed as int and only
            // then narrowed; unboxing straight to ushort would throw.
            port = (ushort)(int)row[1];
            serverAccessMode = (int)row[2];
            serverAccessModeHost = (int)row[3];
            serverRestrictions = (string)row[4];
            serverRestrictionsHost = (string)row[5];
        }

        public void SetGatewayProtocolPort(string protocol, int port)
        {
            Read("UPDATE gateway_protocol SET port = @port WHERE protocol = @protocol", P("port", port), P("protocol", protocol));
        }

        /// <summary>
        /// The thumbprint comes back as upper-case hex, the certificate as base64. With none
        /// stored, the strings are null and the dates DateTime.MinValue.
        /// </summary>
        public void GetGatewayCertificate(out string name, out string thumbprint, out DateTime effectiveDate, out DateTime expiryDate, out string encodingType, out string certificate)
        {
            // With no stored certificate, every slot of the six-element array is null, so each
            // branch below takes its null case.
            object[] row = Read("SELECT name, thumbprint, effective_date, expiry_date, encoding_type, certificate FROM gateway_certificate").FirstOrDefault()
                ?? new object[6];
            name = (string)row[0];
            // Example: the bytes 0x0A and 0xFF become "0A-FF" from BitConverter, then "0AFF" once
            // the dashes are removed.
            thumbprint = row[1] == null ? null : BitConverter.ToString((byte[])row[1]).Replace("-", "");
            // Unboxing null to DateTime? gives null, which ?? then replaces with MinValue.
            effectiveDate = (DateTime?)row[2] ?? DateTime.MinValue;
            expiryDate = (DateTime?)row[3] ?? DateTime.MinValue;
            // Returns the stored value's text, for example "1" for the integer 1 that
            // SetGatewayCertificate writes.
            encodingType = row[4]?.ToString();
            certificate = row[5] == null ? null : Convert.ToBase64String((byte[])row[5]);
        }

        /// <summary>
        /// Replaces the stored gateway certificate.
        /// </summary>
        public void SetGatewayCertificate(byte[] certificate, int encodingType, string name, byte[] thumbprint, DateTime effectiveDate, DateTime expiryDate)
        {
            // The unfiltered DELETE clears every row first, so afterwards the table holds only
            // this certificate, which is the row GetGatewayCertificate's FirstOrDefault reads.
            Read("DELETE FROM gateway_certificate; " +
                "INSERT INTO gateway_certificate (name, thumbprint, effective_date, expiry_date, encoding_type, certificate) VALUES (@name, @thumbprint, @effective, @expiry, @encoding, @certificate)",
                P("name", name), P("thumbprint", thumbprint), P("effective", effectiveDate), P("expiry", expiryDate), P("encoding", encodingType), P("certificate", certificate));
        }

        private static NpgsqlParameter P(string name, object value)
        {
            // An ADO.NET parameter whose Value is null counts as unset, so a null argument is sent
            // as DBNull.Value, which stores SQL NULL.
            return new NpgsqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Runs the statements in one transaction and returns the rows they read, DBNull as null.
        /// </summary>
        private List<object[]> Read(string sql, params NpgsqlParameter[] parameters)
        {
            List<object[]> rows = new List<object[]>();
            // Each call opens and disposes its own connection; whether Npgsql reuses a pooled one
            // depends on the Pooling flag set by PrxDbConnectionInfo.
            using (NpgsqlConnection connection = new NpgsqlConnection(_connectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first result set is read, which is enough for these callers
                        // because each sends at most one SELECT.
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            // Mapping DBNull to null lets callers use ?? and reference casts
                            // directly on the values.
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                }
            }
            return rows;
        }
    }
}
