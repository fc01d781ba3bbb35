#!/bin/sh
# Prepares this machine for SelectCertificate and its tests: installs Debian's mono-complete and
# postgresql when missing, starts PostgreSQL, creates the farm database (user and password
# prxfarm) from src/ProxyDbHelper/schema.sql, registers the ProxyGatewayService account in
# Mono's registry, and builds everything.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete postgresql
fi
version=$(ls /etc/postgresql | sort -n | tail -n 1)
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE prxfarm LOGIN PASSWORD ''prxfarm''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'prxfarm')\gexec
SELECT 'CREATE DATABASE prxfarm OWNER prxfarm' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'prxfarm')\gexec
SQL
PGPASSWORD=prxfarm PGOPTIONS='-c client_min_messages=warning' psql -q -h localhost -U prxfarm -d prxfarm -v ON_ERROR_STOP=1 -f src/ProxyDbHelper/schema.sql
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ProxyGatewayService", "ObjectName", @"NT AUTHORITY\NetworkService");'
dotnet build SelectCertificate.slnx
