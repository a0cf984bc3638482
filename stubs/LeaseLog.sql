-- Stand-in for the LeaseLog table that the license server writes, as SQLite, with the columns LicenseStatsAPI reads.
-- TimeStamp holds 'yyyy-MM-dd HH:mm:ss' text; License is 'NA' where none was leased.
CREATE TABLE LeaseLog (
    Id INTEGER PRIMARY KEY,
    TimeStamp DATETIME NOT NULL,
    Action NVARCHAR(20) NOT NULL,
    License NVARCHAR(100) NOT NULL,
    LicenseType NVARCHAR(50) NOT NULL,
    LeasedCount INT NOT NULL,
    MaxLeases INT NOT NULL,
    UserName NVARCHAR(100),
    ComputerName NVARCHAR(100)
);
