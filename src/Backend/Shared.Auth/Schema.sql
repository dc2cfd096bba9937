-- Shared.Auth schema: the tables that SharedAuthService reads and writes.
-- Plain T-SQL that runs unchanged on SQL Server and on the SQLite stand-in in stubs/SqlServer.

CREATE TABLE dbo.Users (
    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Email NVARCHAR(256) NOT NULL,
    FirstName NVARCHAR(100) NOT NULL,
    LastName NVARCHAR(100) NOT NULL,
    PasswordHash NVARCHAR(200) NULL,
    IsActive BIT NOT NULL,
    IsAdmin BIT NOT NULL,
    IsBlocked BIT NOT NULL,
    BlockedReason NVARCHAR(500) NULL,
    RequirePasswordChange BIT NOT NULL,
    TwoFactorEnabled BIT NOT NULL,
    TwoFactorBypassOnce BIT NOT NULL,
    EmailNotificationsEnabled BIT NOT NULL,
    TelegramNotificationsEnabled BIT NOT NULL,
    SelectedCompanyId UNIQUEIDENTIFIER NULL,
    SelectedYear INT NULL,
    SelectedPohodaDatabase NVARCHAR(128) NULL,
    CreatedAt DATETIME2 NOT NULL,
    LastLoginAt DATETIME2 NULL
);

CREATE TABLE dbo.Session (
    Token NVARCHAR(128) NOT NULL PRIMARY KEY,
    UserId UNIQUEIDENTIFIER NOT NULL,
    AppCode NVARCHAR(50) NOT NULL,
    IpAddress NVARCHAR(64) NULL,
    UserAgent NVARCHAR(500) NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    LastActivityAt DATETIME2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    ExpiresAt DATETIME2 NOT NULL,
    IsRevoked BIT NOT NULL DEFAULT (0),
    RevokedAt DATETIME2 NULL,
    RevokedReason NVARCHAR(200) NULL
);

CREATE TABLE dbo.AppRegistry (
    AppCode NVARCHAR(50) NOT NULL PRIMARY KEY,
    IsEnabled BIT NOT NULL
);

CREATE TABLE dbo.UserAppAccess (
    UserId UNIQUEIDENTIFIER NOT NULL,
    AppCode NVARCHAR(50) NOT NULL,
    IsEnabled BIT NOT NULL,
    PRIMARY KEY (UserId, AppCode)
);

CREATE TABLE dbo.UserPermissions (
    UserId UNIQUEIDENTIFIER NOT NULL,
    CompanyId UNIQUEIDENTIFIER NOT NULL,
    Year INT NOT NULL,
    CanRead BIT NOT NULL,
    CanWrite BIT NOT NULL,
    CanDelete BIT NOT NULL,
    CanExport BIT NOT NULL,
    IsBlocked BIT NOT NULL,
    ExpiresAt DATETIME2 NULL,
    PRIMARY KEY (UserId, CompanyId, Year)
);
