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

-- CRM tables that several services read: the employees (the users' CRM_Employee.id is their
-- Sys_LoginUser.id), and the customers' contact people
CREATE TABLE CRM_Employee (
    id varchar(36) NOT NULL PRIMARY KEY,
    code nvarchar(50) NULL,
    name nvarchar(50) NULL,
    idDepartment varchar(36) NULL,
    mobileTeleNumber nvarchar(50) NULL,
    email nvarchar(100) NULL
)
GO
CREATE TABLE CRM_CustomerContactMan (
    id varchar(36) NOT NULL PRIMARY KEY,
    idCustomer varchar(36) NULL,
    name nvarchar(50) NULL,
    contactManCallName nvarchar(50) NULL,
    contactManGender nvarchar(10) NULL,
    contactManBirthDay datetime NULL,
    email nvarchar(100) NULL,
    mobileTeleNumber nvarchar(50) NULL
)
GO

-- Toolbar buttons, roles and rights, navigation, envelopes, attachments, code numbering
CREATE TABLE sys_BoButton (
    id nvarchar(50) NOT NULL,
    object nvarchar(50) NOT NULL,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    lVisible int NULL,
    lListVisible int NULL,
    lCardVisible int NULL,
    lPos int NULL,
    actionclazz nvarchar(200) NULL,
    nextobject nvarchar(50) NULL,
    nextbutton nvarchar(50) NULL,
    style nvarchar(50) NULL,
    PRIMARY KEY (id, object)
)
GO
CREATE TABLE sys_DefaultButton (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    lVisible int NULL,
    lListVisible int NULL,
    lCardVisible int NULL,
    lPos int NULL,
    actionclazz nvarchar(200) NULL,
    nextobject nvarchar(50) NULL,
    nextbutton nvarchar(50) NULL,
    style nvarchar(50) NULL
)
GO
INSERT INTO sys_DefaultButton (id, name, title, lVisible, lListVisible, lCardVisible, lPos, actionclazz, nextobject, nextbutton, style) VALUES ('buttonnew', 'buttonnew', N'新增', 1, 1, 1, 0, '', '', '', '')
INSERT INTO sys_DefaultButton (id, name, title, lVisible, lListVisible, lCardVisible, lPos, actionclazz, nextobject, nextbutton, style) VALUES ('buttonsave', 'buttonsave', N'保存', 1, 0, 1, 1, '', '', '', '')
INSERT INTO sys_DefaultButton (id, name, title, lVisible, lListVisible, lCardVisible, lPos, actionclazz, nextobject, nextbutton, style) VALUES ('buttondel', 'buttondel', N'删除', 1, 1, 1, 2, '', '', '', '')
INSERT INTO sys_DefaultButton (id, name, title, lVisible, lListVisible, lCardVisible, lPos, actionclazz, nextobject, nextbutton, style) VALUES ('buttonprint', 'buttonprint', N'打印', 1, 1, 1, 3, '', '', '', '')
INSERT INTO sys_DefaultButton (id, name, title, lVisible, lListVisible, lCardVisible, lPos, actionclazz, nextobject, nextbutton, style) VALUES ('buttonoutput', 'buttonoutput', N'输出', 1, 1, 0, 4, '', '', '', '')
GO
CREATE TABLE Sys_ShortCutMenu (
    object nvarchar(50) NOT NULL,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    parent nvarchar(50) NULL,
    lLevel int NULL,
    lPos int NULL
)
GO
CREATE TABLE SYS_UserButtons (
    userid nvarchar(50) NOT NULL,
    objectname nvarchar(50) NOT NULL,
    buttons nvarchar(max) NULL
)
GO
CREATE TABLE sys_role (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    name nvarchar(50) NULL
)
GO
CREATE TABLE sys_userdata (
    userid nvarchar(50) NOT NULL,
    data int NULL
)
GO
CREATE TABLE sys_usermenuitems (
    userid nvarchar(50) NOT NULL,
    menuitemid nvarchar(50) NOT NULL
)
GO
CREATE TABLE Sys_TopMenu (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    parent nvarchar(50) NULL,
    lLevel int NULL,
    lPos int NULL,
    shortcutkey nvarchar(50) NULL,
    dll nvarchar(200) NULL,
    class nvarchar(200) NULL
)
GO
CREATE TABLE sys_usertoolbar (
    idemployee nvarchar(50) NOT NULL,
    buttonname nvarchar(100) NULL,
    toolbar nvarchar(100) NULL,
    menuname nvarchar(100) NULL,
    lpos int NULL,
    visible int NULL
)
GO
CREATE TABLE Sys_Nav (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    ldefault int NULL,
    classname nvarchar(200) NULL,
    dll nvarchar(200) NULL,
    lPos int NULL
)
GO
CREATE TABLE Sys_NavItem (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    name nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    gettitle AS (title),
    ldefault int NULL,
    idMenu nvarchar(50) NULL,
    lPopup int NULL,
    lVisible int NULL,
    classname nvarchar(200) NULL,
    dll nvarchar(200) NULL,
    lPos int NULL
)
GO
CREATE TABLE Sys_Plug (
    name nvarchar(50) NOT NULL
)
GO
CREATE TABLE Sys_Link (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    title nvarchar(100) NULL,
    gettitle AS (title),
    address nvarchar(500) NULL,
    icon nvarchar(200) NULL,
    username nvarchar(50) NULL,
    lPos int NULL
)
GO
CREATE TABLE sys_statici18n (
    ID nvarchar(50) NOT NULL PRIMARY KEY,
    resourceID nvarchar(200) NOT NULL,
    sourceUI nvarchar(200) NULL
)
GO
CREATE TABLE sys_baseword (
    fromword nvarchar(200) NOT NULL,
    toword nvarchar(200) NULL,
    language nvarchar(50) NOT NULL
)
GO
CREATE TABLE CRM_Envelop (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    title nvarchar(100) NULL,
    fileName nvarchar(200) NULL,
    userid nvarchar(50) NULL,
    sys int NULL,
    hasTemplate int NULL
)
GO
CREATE TABLE sys_userfile (
    id nvarchar(50) NOT NULL PRIMARY KEY,
    objectid nvarchar(50) NULL,
    filename nvarchar(200) NULL,
    filetitle nvarchar(200) NULL,
    filetype nvarchar(50) NULL,
    userid nvarchar(50) NULL,
    createdate datetime NULL,
    updatedate datetime NULL,
    filesize bigint NULL,
    filecontent image NULL
)
GO
CREATE TABLE code_rule (
    id nvarchar(32) NOT NULL PRIMARY KEY,
    name nvarchar(50) NULL,
    title nvarchar(100) NULL,
    rulecodex nvarchar(20) NULL,
    prefix nvarchar(20) NULL
)
GO
CREATE TABLE code_recorder (
    id nvarchar(32) NOT NULL PRIMARY KEY,
    idcode_rule nvarchar(32) NOT NULL,
    fathercode nvarchar(100) NULL,
    maxvalue bigint NOT NULL
)
GO
CREATE TABLE CRM_ParameterConfig (
    paraCode nvarchar(20) NOT NULL PRIMARY KEY,
    paraValue nvarchar(500) NULL
)
GO
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM011', N'祝您生日快乐！')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM019', 'crm@localhost')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM063', 'EMAIL')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM065', '0')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM066', N'生日祝福')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM067', 'localhost')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM068', '25')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM069', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM070', '22B7715AC000')
GO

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

-- Records, bills and lists
-- What refers to a table's records, for the checks before a delete.
CREATE TABLE SYS_RefRule (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    TableName nvarchar(100) NOT NULL,
    TableFieldName nvarchar(50) NULL,
    RefTableName nvarchar(100) NOT NULL,
    RefTableFieldName nvarchar(50) NOT NULL,
    title nvarchar(100) NULL,
    getTitle AS (title)
)
GO
CREATE TABLE crm_customerGroup (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL,
    pathID nvarchar(400) NULL
)
GO
CREATE TABLE crm_customerGroupAssign (
    idcustomer uniqueidentifier NOT NULL,
    idcustomergroup uniqueidentifier NOT NULL
)
GO
CREATE TABLE CRM_Department (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL
)
GO
-- The heads of the departments.
CREATE TABLE CRM_Principal (
    idEmployee uniqueidentifier NOT NULL,
    idDepartment uniqueidentifier NOT NULL
)
GO
-- The objects that the standard fields of every business object refer to (CreatedBy,
-- UpdatedBy: LoginUser; idDep: Department).
INSERT INTO sys_Object (name, title, MainTable, type, lMain) VALUES ('LoginUser', N'用户', 'Sys_LoginUser', 'Base', 0)
INSERT INTO sys_Object (name, title, MainTable, type, lMain) VALUES ('Department', N'部门', 'CRM_Department', 'Base', 0)
GO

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
-- The activities of the calendar: RemindSchedulingService reads CRM_Activity.* by position in
-- this column order. Dates and times are text (yyyy-MM-dd, HH:mm:ss); remindTime is
-- "unit-amount" (unit 01 minutes, 02 hours, 03 days); status 'Y' is done.
CREATE TABLE CRM_Activity (
    id varchar(36) NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL,
    code nvarchar(50) NULL,
    type nvarchar(50) NULL,
    startDate varchar(10) NULL,
    startTime varchar(8) NULL,
    duration nvarchar(50) NULL,
    endDate varchar(10) NULL,
    endTime varchar(8) NULL,
    adress nvarchar(200) NULL,
    PRI nvarchar(50) NULL,
    IsRemind int NULL,
    remindTime varchar(20) NULL,
    IsFullDay int NULL,
    description nvarchar(500) NULL,
    status nvarchar(10) NULL,
    fixedMode nvarchar(10) NULL,
    fixedEndDate varchar(10) NULL,
    IsEmail int NULL,
    IsHistory int NULL,
    ParentID varchar(36) NULL,
    Created datetime NULL,
    CreatedBy varchar(36) NULL,
    Updated datetime NULL,
    UpdatedBy varchar(36) NULL,
    idDep varchar(36) NULL
)
GO
CREATE TABLE CRM_Customer (
    id varchar(36) NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL
)
GO
CREATE TABLE CRM_ActivityCustomer (
    idactivity varchar(36) NOT NULL,
    idcustomer varchar(36) NOT NULL
)
GO
CREATE TABLE CRM_ActivityContact (
    idactivity varchar(36) NOT NULL,
    idCustomerContactMan varchar(36) NOT NULL
)
GO
CREATE TABLE CRM_ActivityEmployee (
    idActivity varchar(36) NOT NULL,
    idEmployee varchar(36) NOT NULL
)
GO

-- SMS
-- The orders of messages to send at willSendTime; the send box (issended 0 unsent, 1 sent), the
-- receive box (senderType 0 contact, 1 employee, 2 unknown), each employee's extension serial
-- (the data source's id of SMSConfig.xml and three digits), the sent counts, the templates.
-- The services insert by position: the column order counts.
CREATE TABLE Sys_SmsUserOrder (
    id varchar(36) NOT NULL PRIMARY KEY,
    receiver1 nvarchar(1000) NULL,
    content nvarchar(1000) NULL,
    receiver2 nvarchar(1000) NULL,
    orderEmployee varchar(36) NULL,
    willSendTime datetime NULL,
    ordertime datetime NULL,
    CustomerContactMan nvarchar(1000) NULL,
    OtherContactManNOs nvarchar(1000) NULL,
    isSended int NOT NULL DEFAULT 0
)
GO
CREATE TABLE Sys_SmsSendBox (
    id varchar(36) NOT NULL PRIMARY KEY,
    CustomerContactMan nvarchar(1000) NULL,
    OtherContactManNOs nvarchar(1000) NULL,
    idEmployee varchar(36) NULL,
    smsContents nvarchar(1000) NULL,
    sendDatetime datetime NULL,
    issended int NULL,
    smsSerial nvarchar(50) NULL,
    smsMsgID nvarchar(50) NULL
)
GO
CREATE TABLE Sys_SmsReceiveBox (
    id varchar(36) NOT NULL PRIMARY KEY,
    idCustomerContactMan nvarchar(50) NULL,
    idEmployee varchar(36) NULL,
    receiveDataTime datetime NULL,
    smsContents nvarchar(1000) NULL,
    isReaded int NULL,
    smsMsgID nvarchar(50) NULL,
    senderType int NULL
)
GO
CREATE TABLE Sys_SmsSerialNumber_Employee (
    idEmployee varchar(36) NOT NULL,
    smsSerialNumber nvarchar(20) NOT NULL
)
GO
CREATE TABLE Sys_SmsEmployeeSendDetail (
    employeeid varchar(36) NULL,
    senddate datetime NULL,
    sendcount int NULL
)
GO
CREATE TABLE sys_SmsTemplate (
    id varchar(36) NOT NULL PRIMARY KEY,
    content nvarchar(1000) NULL
)
GO
-- The SMS gateway: CRM040 the company id (Base64, 22B7715AC000 for none), CRM041 the password,
-- CRM042 "proxy" to go through a proxy, CRM043 the gateway's URL, CRM044-CRM047 the proxy's
-- server, port, user and password (Base64), CRM048 the clients' receive interval. No gateway is
-- set up at first.
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM040', '22B7715AC000')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM041', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM042', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM043', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM044', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM045', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM046', '')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM047', '22B7715AC000')
INSERT INTO CRM_ParameterConfig (paraCode, paraValue) VALUES ('CRM048', '5')
GO
