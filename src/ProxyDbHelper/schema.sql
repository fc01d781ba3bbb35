-- The farm database, as ProxyDbHelper reads and writes it, with the rows a first run needs.
-- Running it again keeps what is stored.
CREATE TABLE IF NOT EXISTS prx_component (
    workstation_id uuid NOT NULL,
    component_type integer NOT NULL,
    server_name text,
    run_as text,
    PRIMARY KEY (workstation_id, component_type)
);

CREATE TABLE IF NOT EXISTS pim_setting (
    name text PRIMARY KEY,
    value text
);

CREATE TABLE IF NOT EXISTS gateway_setting (
    name text PRIMARY KEY,
    value text
);

CREATE TABLE IF NOT EXISTS gateway_protocol (
    protocol text PRIMARY KEY,
    enabled boolean NOT NULL DEFAULT false,
    port integer NOT NULL DEFAULT 0,
    server_access_mode integer NOT NULL DEFAULT 0,
    server_access_mode_host integer NOT NULL DEFAULT 0,
    server_restrictions text,
    server_restrictions_host text
);

-- At most one row: the certificate the gateway uses for SSL.
CREATE TABLE IF NOT EXISTS gateway_certificate (
    name text,
    thumbprint bytea NOT NULL,
    effective_date timestamp,
    expiry_date timestamp,
    encoding_type integer,
    certificate bytea
);

INSERT INTO gateway_protocol (protocol, enabled, port) VALUES ('SSL', true, 443) ON CONFLICT DO NOTHING;
INSERT INTO gateway_setting (name, value) VALUES ('UseWebConsoleCertificate', '0') ON CONFLICT DO NOTHING;
