-- Catalog of the SQL Server stand-in, which SQLite runs when the stand-in starts.
-- [database.]schema.object names lose their database and schema: sys.master_files reads master_files.
-- SERVERPROPERTY('p') and @@p read column p of server; DATABASEPROPERTYEX(db, 'p') reads column p of databases;
-- DB_ID() and DB_NAME() are the session's database: the login's initial catalog, or the last use.
-- Sizes are in 8 KB pages.

CREATE TABLE server (VERSION TEXT, IsClustered INTEGER, ProductVersion TEXT, Edition TEXT);
INSERT INTO server VALUES ('Microsoft SQL Server 2008 (SP1) - 10.0.2531.0 (X64)' || char(10) || char(9) || 'Mar 29 2009 10:11:52' || char(10) || char(9)
    || 'Copyright (c) 1988-2008 Microsoft Corporation' || char(10) || char(9) || 'Enterprise Edition (64-bit) on Windows NT 6.0 <X64> (Build 6002: Service Pack 2)' || char(10),
    0, '10.0.2531.0', 'Enterprise Edition (64-bit)');

CREATE TABLE databases (database_id INTEGER PRIMARY KEY, name TEXT UNIQUE, Recovery TEXT, Status TEXT, UserAccess TEXT, encryption_state INTEGER);
INSERT INTO databases VALUES
    (5, 'WSS_Content_Portal', 'FULL', 'ONLINE', 'MULTI_USER', 3),
    (6, 'WSS_Content_MySite', 'SIMPLE', 'ONLINE', 'RESTRICTED_USER', 0);
CREATE VIEW sysdatabases AS SELECT name, database_id AS dbid FROM databases;
CREATE VIEW dm_database_encryption_keys AS SELECT database_id, encryption_state FROM databases WHERE encryption_state > 0;

CREATE TABLE master_files (database_id INTEGER, file_id INTEGER, name TEXT, physical_name TEXT, type_desc TEXT, data_space_id INTEGER, size INTEGER);
INSERT INTO master_files VALUES
    (5, 1, 'WSS_Content_Portal', 'C:\Program Files\Microsoft SQL Server\MSSQL10.MSSQLSERVER\MSSQL\DATA\WSS_Content_Portal.mdf', 'ROWS', 1, 3200),
    (5, 2, 'WSS_Content_Portal_log', 'L:\SQLLogs\WSS_Content_Portal_log.LDF', 'LOG', 0, 128),
    (6, 1, 'WSS_Content_MySite', 'D:\SQLData\WSS_Content_MySite.mdf', 'ROWS', 1, 1280),
    (6, 2, 'WSS_Content_MySite_log', 'D:\SQLData\WSS_Content_MySite_log.LDF', 'LOG', 0, 64);
CREATE VIEW database_files AS SELECT file_id, name, physical_name, type_desc, data_space_id, size FROM master_files WHERE database_id = DB_ID();

CREATE TABLE data_spaces (database_id INTEGER, data_space_id INTEGER, name TEXT);
INSERT INTO data_spaces VALUES (5, 1, 'PRIMARY'), (6, 1, 'PRIMARY');
CREATE VIEW filegroups AS SELECT data_space_id, name FROM data_spaces WHERE database_id = DB_ID();

CREATE TABLE all_partitions (database_id INTEGER, partition_id INTEGER, object_id INTEGER, rows INTEGER, data_compression INTEGER);
INSERT INTO all_partitions VALUES
    (5, 72057594038321152, 69575286, 1204, 2),
    (5, 72057594038386688, 85575343, 310, 0),
    (6, 72057594038321152, 69575286, 57, 0);
CREATE VIEW partitions AS SELECT partition_id, object_id, rows, data_compression FROM all_partitions WHERE database_id = DB_ID();

-- Stored procedures: exec NAME a, b runs the body with ?1, ?2 standing for a, b (NULL where not given).
CREATE TABLE procedures (name TEXT PRIMARY KEY, body TEXT);
INSERT INTO procedures VALUES ('sp_helpdb', '
SELECT d.name, printf(''%13.2f MB'', SUM(f.size) * 8 / 1024.0) AS db_size, d.database_id AS dbid, d.Status AS status
    FROM databases d JOIN master_files f ON f.database_id = d.database_id
    WHERE ?1 IS NULL OR d.name = ?1 GROUP BY d.database_id;
SELECT f.name, f.file_id AS fileid, f.physical_name AS filename, s.name AS filegroup, (f.size * 8) || '' KB'' AS size,
    CASE f.type_desc WHEN ''LOG'' THEN ''log only'' ELSE ''data only'' END AS usage
    FROM master_files f LEFT JOIN data_spaces s ON s.database_id = f.database_id AND s.data_space_id = f.data_space_id
    WHERE f.database_id = DB_ID(?1) ORDER BY f.file_id;');
