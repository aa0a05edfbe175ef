-- The example census: schema and sample data of the census stand-in (one SQLite file).

-- The import rules (project MC_EMPLOYEES): one column per FLD_ constant of ImportRule.
CREATE TABLE MC_EMPLOYEES (nID INTEGER PRIMARY KEY, tName TEXT, mFilter TEXT, bAddNew INTEGER, bSynch INTEGER,
    nMailExt TEXT, nImportAuthType INTEGER, nImportType INTEGER, nProjectID INTEGER, tUniqueFields TEXT,
    nImportSrc INTEGER, dLastRun TEXT, nInterval INTEGER, TenantID TEXT, ClientID TEXT, ADInstance TEXT,
    SecretKey TEXT, TotalImported INTEGER, TotalAdded INTEGER, TotalSynchronized INTEGER, Errors INTEGER,
    Enabled INTEGER);
CREATE TABLE tblImp_MappingField (nID INTEGER, tInternalFieldName TEXT, tInternalTableName TEXT, nInternalDSID INTEGER,
    tExternalFieldName TEXT, nValueTableID INTEGER, tExternalFieldFormat TEXT, bForeignKey INTEGER,
    bSyncOnlyNewRecord INTEGER, nCVLookupMode INTEGER, nFieldID INTEGER);
CREATE TABLE tblImp_DefaultValue (nID INTEGER, tInternalFieldName TEXT, tInternalTableName TEXT, nInternalDSID INTEGER,
    tDefaultValue TEXT, tConditionField TEXT, tConditionValue TEXT, nFieldID INTEGER, nConditionIndex INTEGER,
    nCVLookupMode INTEGER);
CREATE TABLE tblImp_UserGroup (nID INTEGER, nGroupID INTEGER, tExternalName TEXT);
CREATE TABLE tblGroup (nID INTEGER PRIMARY KEY, tName TEXT);
-- The users project.
CREATE TABLE Users (nID INTEGER PRIMARY KEY, tSID TEXT, tName TEXT, tEmail TEXT, tJobTitle TEXT, tStatus TEXT,
    nGroupID INTEGER, Location TEXT);
-- Field nID is column tName of record table tTable; tblChoice holds a field's choices.
CREATE TABLE tblField (nID INTEGER PRIMARY KEY, tTable TEXT, tName TEXT);
CREATE TABLE tblChoice (nID INTEGER PRIMARY KEY, nFieldID INTEGER, Short_Name TEXT);

INSERT INTO tblField VALUES (1, 'MC_EMPLOYEES', 'dLastRun'), (2, 'MC_EMPLOYEES', 'TotalAdded'),
    (3, 'MC_EMPLOYEES', 'TotalSynchronized'), (4, 'MC_EMPLOYEES', 'TotalImported'), (5, 'MC_EMPLOYEES', 'Errors'),
    (11, 'Users', 'tSID'), (12, 'Users', 'tName'), (13, 'Users', 'tEmail'), (14, 'Users', 'tJobTitle'),
    (15, 'Users', 'tStatus'), (16, 'Users', 'nGroupID'), (17, 'Users', 'Location');
INSERT INTO tblChoice VALUES (1, 17, 'Library'), (2, 17, 'Room 101'), (3, 17, 'Gym');
INSERT INTO tblGroup VALUES (1, 'Teachers'), (2, 'Office Staff'), (3, 'Students');

-- Rule 1 is due (never run), rule 2 is disabled. nImportSrc 1 is Azure AD, nImportType 1 is people.
INSERT INTO MC_EMPLOYEES (nID, tName, bAddNew, bSynch, nImportType, tUniqueFields, nImportSrc, dLastRun, nInterval,
    TenantID, ClientID, ADInstance, SecretKey, Enabled) VALUES
    (1, 'Azure staff', 1, 1, 1, 'tSID', 1, NULL, 24, 'contoso-tenant', 'importer-client', 'http://127.0.0.1:5480/', 'importer-secret', 1),
    (2, 'Azure students', 1, 1, 1, 'tSID', 1, NULL, 24, 'contoso-tenant', 'importer-client', 'http://127.0.0.1:5480/', 'importer-secret', 0);
INSERT INTO tblImp_MappingField (nID, tInternalFieldName, tInternalTableName, tExternalFieldName, nFieldID) VALUES
    (1, 'tSID', 'Users', 'Id', 11), (1, 'tName', 'Users', 'DisplayName', 12), (1, 'tEmail', 'Users', 'Mail', 13),
    (1, 'tJobTitle', 'Users', 'JobTitle', 14),
    (2, 'tSID', 'Users', 'Id', 11), (2, 'tName', 'Users', 'DisplayName', 12);
INSERT INTO tblImp_DefaultValue (nID, tInternalFieldName, tInternalTableName, tDefaultValue, tConditionField, tConditionValue, nFieldID) VALUES
    (1, 'tStatus', 'Users', 'Active', '', '', 15),
    (1, 'Location', 'Users', '1', 'JobTitle', 'Librarian', 17);
INSERT INTO tblImp_UserGroup VALUES (1, 1, 'Teachers'), (1, 2, 'O''Brien Office'), (2, 3, 'Students');

-- Already in the census: the rule synchronizes her from the Teachers group.
INSERT INTO Users VALUES (1, 'a1f3c2d4-0001', 'Ana Old Name', 'ana.old@contoso.test', 'Teacher', 'Active', 1, '2');
