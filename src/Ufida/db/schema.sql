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
CREATE TABLE sys_Object (
    id uniqueidentifier NOT NULL DEFAULT newid(),
    name nvarchar(50) NOT NULL PRIMARY KEY,
    title nvarchar(100) NULL,
    title_cn nvarchar(100) NULL,
    title_en nvarchar(100) NULL,
    MainTable nvarchar(100) NULL,
    type nvarchar(50) NULL,
    lMain int NULL,
    BillHead nvarchar(50) NULL,
    BillItem nvarchar(50) NULL,
    billItemRefField nvarchar(50) NULL,
    getTitle AS (isnull(title_cn, title))
)
GO
CREATE TABLE Sys_I18n (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    ResourceId nvarchar(100) NULL,
    title nvarchar(200) NULL,
    SourceTable nvarchar(50) NULL,
    SourceID nvarchar(50) NULL,
    Language nvarchar(20) NULL
)
GO
CREATE TABLE sys_field (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    object nvarchar(50) NOT NULL,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    title_cn nvarchar(100) NULL,
    title_en nvarchar(100) NULL,
    type nvarchar(20) NULL,
    fieldlength int NULL,
    decilength int NULL,
    lSys int NULL,
    lPos int NULL,
    linkObject nvarchar(50) NULL,
    refDispField nvarchar(50) NULL,
    idEnum uniqueidentifier NULL,
    notNull int NULL,
    readOnly int NULL,
    lCustomer int NULL,
    showicon int NULL,
    primarykey int NULL,
    limited nvarchar(500) NULL,
    fun nvarchar(500) NULL,
    mask nvarchar(100) NULL,
    defaultvalue nvarchar(200) NULL,
    MulRefTable nvarchar(100) NULL,
    AssistantField int NULL,
    AllowEditEnum int NULL,
    parentField nvarchar(50) NULL,
    Visible int NULL,
    gettitle AS (title)
)
GO
CREATE TABLE Sys_UI_FieldGroup (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    title nvarchar(100) NULL,
    object nvarchar(50) NULL,
    lVisible int NULL,
    lPos int NULL,
    gettitle AS (title)
)
GO
CREATE TABLE Sys_UI_FieldGroupField (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    idField uniqueidentifier NULL,
    object nvarchar(50) NULL,
    idGroup uniqueidentifier NULL,
    lPos int NULL
)
GO
CREATE TABLE Sys_UI_Template (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    object nvarchar(50) NULL,
    template nvarchar(200) NULL
)
GO
CREATE TABLE Sys_RelationObject (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    object nvarchar(50) NULL,
    RelationObject nvarchar(50) NULL,
    lVisible int NULL DEFAULT 1,
    lPos int NULL
)
GO
CREATE TABLE Sys_ListViewColumn (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    object nvarchar(50) NULL,
    parentobject nvarchar(50) NULL,
    idEmployee nvarchar(50) NULL,
    idField uniqueidentifier NULL,
    columWidth int NULL,
    lPos int NULL
)
GO
CREATE TABLE Sys_ListViewDefault (
    object nvarchar(50) NULL,
    idField uniqueidentifier NULL,
    columWidth int NULL,
    lPos int NULL
)
GO
CREATE TABLE Sys_Enum (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL,
    object nvarchar(50) NULL,
    tip nvarchar(200) NULL,
    parentid uniqueidentifier NULL,
    keyvalue nvarchar(50) NULL,
    gettitle AS (name)
)
GO
CREATE TABLE Sys_EnumItem (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    keyvalue nvarchar(50) NULL,
    name nvarchar(100) NULL,
    idEnum uniqueidentifier NULL,
    tip nvarchar(200) NULL,
    lDefault int NULL,
    parentid nvarchar(50) NULL,
    visible int NULL,
    enumorder int NULL,
    gettitle AS (name)
)
GO
-- The free slot columns (customerDefInput*, customerDefEnum*, customerDefDate*) of the tables
-- CRM_<ObjectName>, which user-defined fields take.
CREATE TABLE Sys_UserDefine (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    ObjectName nvarchar(50) NULL,
    userDefFieldName nvarchar(50) NULL,
    isUse int NULL
)
GO
-- Deleting an object deletes its buttons, and the rights on its relations are menu items: these
-- two belong to the section of buttons and rights, made here only where that section has not.
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'Sys_BoButton')
CREATE TABLE Sys_BoButton (
    id uniqueidentifier NULL,
    object nvarchar(50) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'sys_usermenuitems')
CREATE TABLE sys_usermenuitems (
    userid nvarchar(50) NULL,
    menuitemid nvarchar(50) NULL
)
GO

-- Records, bills and lists

-- Reports

-- Scheduling and database management

-- Mail, birthday greetings, activity reminders

-- SMS
