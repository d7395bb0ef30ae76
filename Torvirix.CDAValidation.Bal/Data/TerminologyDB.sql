-- Schema of Data\TerminologyDB.sdf, the terminology and settings database. TerminologyDB.sdf is
-- this script run on an empty SQLite file (the SQL Server Compact stand-in in stubs/ opens .sdf
-- files as SQLite):  sqlite3 TerminologyDB.sdf < TerminologyDB.sql
CREATE TABLE tbl_codeSystems (CodeSystemName nvarchar(255), CodeSystemVersion nvarchar(255), CodeSystem nvarchar(255));
CREATE TABLE tbl_conceptqry (code nvarchar(255), codesystem nvarchar(255), codesystemname nvarchar(255), codesystemversion nvarchar(255), displayName nvarchar(4000), referenceSet nvarchar(255), caseSensitive nvarchar(5), mapGroup nvarchar(255), mapTarget nvarchar(255), mapAdvice nvarchar(255));
CREATE INDEX iConceptqry1 ON tbl_conceptqry (code, codesystem);
CREATE TABLE tbl_templates (product nvarchar(255), conformance_level nvarchar(255), path nvarchar(4000));
CREATE TABLE tbl_userconfig (tempDir nvarchar(4000), acceptTC nvarchar(5), clientId nvarchar(255), clientSecret nvarchar(255), clientDownloadDir nvarchar(4000));
INSERT INTO tbl_userconfig (tempDir, acceptTC, clientId, clientSecret, clientDownloadDir) VALUES ('', '0', '', '', '');
CREATE TABLE TestDataResolution (id INTEGER PRIMARY KEY, RootId nvarchar(255), xpath nvarchar(4000), value nvarchar(4000), test_set nvarchar(255), conf_level nvarchar(255), message_type nvarchar(255), ref nvarchar(4000), actual_result nvarchar(255), runDateTime datetime, override_result nvarchar(255), assessment_comments nvarchar(4000));
CREATE TABLE TermDataResolution (id INTEGER PRIMARY KEY, RootId nvarchar(255), actual_result nvarchar(255), runDateTime datetime, override_result nvarchar(255), assessment_comments nvarchar(4000));
