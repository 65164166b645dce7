-- Stand-in for the library database. The library program owns this database and its full
-- schema; DataImporter only writes into it. This holds just the tables and columns that
-- DataImporter uses. Make a database with: sqlite3 data/library.db < stubs/library.sql
CREATE TABLE tblobjects (
	objID INTEGER PRIMARY KEY,
	name TEXT,
	path TEXT,
	objType INTEGER,
	image TEXT,
	status INTEGER,
	info TEXT,
	titleDE TEXT,
	titleEN TEXT,
	srcParamValues TEXT,
	srcDimValues TEXT,
	srcValues TEXT
);
CREATE TABLE tblparamvalues (objID INTEGER, name TEXT, value TEXT, UNIQUE (objID, name));
CREATE TABLE tbldimvalues (objID INTEGER, name TEXT, value TEXT, UNIQUE (objID, name));
CREATE TABLE tbltree (tID INTEGER PRIMARY KEY, pID INTEGER, cID INTEGER);
-- The version DbVerChecker compares with the one the importer writes for.
CREATE TABLE tblversion (version TEXT);
-- Parameters the library does not search; they are left out of srcParamValues.
CREATE TABLE tblnonesearchableparameters (name TEXT);

INSERT INTO tblversion (version) VALUES ('1.9');
-- The root of the library tree. New objects take MAX(objID)+1 and tree links MAX(tID)+1.
INSERT INTO tblobjects (objID, name) VALUES (1, 'root');
INSERT INTO tbltree (tID, pID, cID) VALUES (1, 0, 1);
