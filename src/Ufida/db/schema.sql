-- The tables and columns the services use, in SQL Server's own dialect, with a plain seed.
-- The server's start runs it on a database that has no tables, one batch between GO lines at
-- a time.

-- Users and sessions
CREATE TABLE Sys_LoginUser (
    id varchar(36) NOT NULL PRIMARY KEY,
    loginID nvarchar(50) NOT NULL,
    name nvarchar(50) NULL,
    language nvarchar(50) NULL
)
GO
INSERT INTO Sys_LoginUser (id, loginID, name, language) VALUES ('00000000-0000-0000-0000-000000000001', N'admin', N'系统管理员', N'简体中文')
GO

-- Toolbar buttons, roles and rights, navigation, envelopes, attachments, code numbering

-- Business objects, fields and enumerations

-- Records, bills and lists

-- Reports
CREATE TABLE Sys_ReportTemplateIndex (
    id varchar(36) NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL,
    title nvarchar(200) NULL,
    groupcode nvarchar(50) NULL,
    dllname nvarchar(200) NULL,
    classname nvarchar(200) NULL,
    filterdllname nvarchar(200) NULL,
    filterclassname nvarchar(200) NULL
)
GO
CREATE TABLE Sys_ReportQueryIndex (
    id varchar(36) NOT NULL PRIMARY KEY,
    idUser varchar(36) NULL,
    idTemplate varchar(36) NULL,
    title nvarchar(200) NULL,
    isFirstShow char(1) NULL,
    isDefault char(1) NULL
)
GO
CREATE FUNCTION dbo.gettitle(@id varchar(36), @title nvarchar(200)) RETURNS nvarchar(200) AS BEGIN RETURN @title END
GO

-- Scheduling and database management

-- Mail, birthday greetings, activity reminders

-- SMS
