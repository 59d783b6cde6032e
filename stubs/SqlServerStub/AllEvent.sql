-- The alarm event table that FactoryTalk2Nimbus polls (SQLTable in FactoryTalk2Nimbus.INI).
-- The SQL Server stand-in creates it in a new database. The declared types tell the stand-in
-- which SQL Server type to send: INT as int, BIT as bit, BIGINT as bigint, the rest as nvarchar.
-- ChangeMask: bit 1 = the active state changed, bit 2 = the acknowledged state changed.
-- TicksTimeStamp: a Windows file time in UTC, (Unix seconds + 11644473600) * 10000000.
CREATE TABLE AllEvent (
    EventID NVARCHAR(36) PRIMARY KEY,
    SourceName NVARCHAR(255),
    ServerName NVARCHAR(255),
    TicksTimeStamp BIGINT NOT NULL,
    ChangeMask INT NOT NULL,
    Active BIT NOT NULL,
    Acked BIT NOT NULL,
    Severity INT,
    Priority INT,
    AlarmClass NVARCHAR(40),
    Message NVARCHAR(255)
);
