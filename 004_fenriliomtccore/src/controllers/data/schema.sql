-- SQLite schema of the MTC core's database, Data/mtc.db under Utils.ConfigurationPath.
-- DataBaseLite runs it when it first opens a machine that has no database yet.
CREATE TABLE IF NOT EXISTS Register (
    RegId INTEGER PRIMARY KEY AUTOINCREMENT,
    PersonId INTEGER,
    PersonName TEXT,
    RegDate TEXT,
    RegType INTEGER,
    Temperature TEXT,
    EnvTemperature TEXT,
    CondType INTEGER,
    Document TEXT,
    VisitReason TEXT
);
CREATE TABLE IF NOT EXISTS Person (
    Rfid INTEGER PRIMARY KEY,
    Name TEXT,
    EmpId INTEGER
);
CREATE TABLE IF NOT EXISTS Device (
    SerialNum INTEGER PRIMARY KEY,
    Description TEXT,
    TempMin TEXT,
    TempMax TEXT
);
CREATE TABLE IF NOT EXISTS Buffer (
    BufferId INTEGER PRIMARY KEY AUTOINCREMENT,
    RequestType INTEGER,
    Name TEXT,
    Address INTEGER,
    State INTEGER,
    Body TEXT,
    CRC TEXT,
    StateCrc INTEGER,
    Frame TEXT
);
CREATE TABLE IF NOT EXISTS LocalStatus (
    LocStId INTEGER PRIMARY KEY AUTOINCREMENT,
    LocServSt INTEGER,
    LocDevPortSt INTEGER
);
