-- Sets PostgreSQL up for the connector and its stand-ins: run as postgres, psql -f stubs/setup.sql
DROP DATABASE IF EXISTS ves WITH (FORCE);
DROP ROLE IF EXISTS ves;
CREATE ROLE ves LOGIN PASSWORD 'ves';
CREATE DATABASE ves OWNER ves;
\c ves
SET ROLE ves;
-- what the Oracle and SQL Server startup tests select
CREATE VIEW dual AS SELECT localtimestamp AS sysdate;
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
