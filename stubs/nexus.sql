-- Stand-in for SQL Server (stubs/ only): the PostgreSQL objects that the service reads at start
-- and on its anonymous routes, and the login of its connection string. Loaded by run.sh into a
-- fresh PostgreSQL; every SQL Server catalog maps to the one database nexus, schema dbo. A name
-- the service writes in brackets keeps its case, a bare one folds to lower case.
CREATE ROLE "YOUR_USER" LOGIN PASSWORD 'YOUR_PASSWORD';
CREATE DATABASE nexus OWNER "YOUR_USER";
\connect nexus
SET ROLE "YOUR_USER";
CREATE SCHEMA dbo;
ALTER ROLE "YOUR_USER" SET search_path = dbo, public;

-- Sql.CommandTimeout: SELECT AdmMain.DWDBTimeout FROM AdmMain
CREATE TABLE dbo.admmain (dwdbtimeout int);
INSERT INTO dbo.admmain VALUES (120);

-- Program.LoadPortsAsync: SELECT * FROM [Nexus].[dbo].[FSDM]
CREATE TABLE dbo."FSDM" ("PortHTTP" int NOT NULL, "PortHTTPS" int NOT NULL);
INSERT INTO dbo."FSDM" VALUES (5080, 5443);

-- Controller.AnonymousRequest: SELECT TOP(1) [id],[procedura] FROM [dbo].[areq] WHERE [id]=@id
CREATE TABLE dbo.areq (id varchar(100) PRIMARY KEY, procedura varchar(100) NOT NULL);

-- The log sink's schema and table checks: IF (NOT) EXISTS over sys.schemas and sys.tables.
CREATE SCHEMA sys;
CREATE VIEW sys.schemas AS SELECT nspname::text AS name, oid AS schema_id FROM pg_namespace;
CREATE VIEW sys.tables AS SELECT relname::text AS name, relnamespace AS schema_id FROM pg_class WHERE relkind IN ('r', 'p');
