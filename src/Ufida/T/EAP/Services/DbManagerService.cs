/*
 * Manages the SQL Server databases listed in config/DataBaseConfig.xml: backs one up to a .bak
 * file under the Admin folder, restores one from such a file, drops one and removes its
 * configuration and folders, and edits the backup-service entries in
 * config/DataBaseBackupServices.xml. DbBackup, DbRestore and DbDelete each rebuild a fresh
 * dsname-to-DBInfo table through initDBInfos, so no configuration is cached between calls. Backup
 * and restore share a folder layout: files\<folder>\<dsname> on the server side maps to Admin\<bak
 * name without extension>\<folder> beside the .bak file. Before a restore or a drop, every session
 * on the target database is killed through SQL-DMO. Most configuration files are read as GB2312
 * text joined line by line and then parsed.
 */
#region namespace
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Dict;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.Entity;
#endregion

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// Holds no instance state; each public method opens its own SQL-DMO or ADO.NET connection and
    /// closes it in a finally block, or leaves it to a using block.
    /// </summary>
    public class DbManagerService:IDbManager
    {
        #region 成员变量
        /// <summary>
        /// Shared by all instances; it records exceptions that the methods turn into error keys or
        /// default return values.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DbManagerService));
        #endregion

        #region IDbManager 成员

        /// <summary>
        /// 备份数据库
        /// </summary>
        public void DbBackup(string dbName, string fileName, bool isOverWrite)
        {
            // dbName must be a dsname present in DataBaseConfig.xml. For any other name the
            // Hashtable lookup gives null and reading DbServer throws outside the try block, so
            // the error is not turned into DbBackUpError.
            Hashtable DBInfos = new Hashtable();
            this.initDBInfos(DBInfos);

            DBInfo DBInfo = (DBInfo)DBInfos[dbName];
            string dbServer = DBInfo.DbServer;
            string dbInstance = DBInfo.DbInstance;
            string user = DBInfo.User;
            string password = DBInfo.Password;

            string directStr = Application.StartupPath;
            // rootDir is the parent of the startup folder. For example, C:\App\bin gives C:\App.
            string rootDir = directStr.Substring(0, directStr.LastIndexOf(Path.DirectorySeparatorChar));
            // The caller's file name is taken relative to the Admin folder. For example, with a
            // root of C:\App, "my db.bak" becomes C:\App\Admin\my-db.bak once spaces are replaced
            // on the next line.
            fileName = rootDir + "\\Admin\\" + fileName;
            // The replacement runs over the whole joined path, including rootDir, and not only
            // over the caller's part.
            fileName = fileName.Replace(" ", "-");

            // The check runs on the joined path, so a name such as "..\x.bak" resolves outside
            // Admin and is rejected before any server is contacted.
            if (!IsUnderDirectory(fileName, rootDir + "\\Admin"))
            {
                throw new ServiceError("DbBackUpError");
            }

            // With isOverWrite false, an existing file stops the backup; with true, the Initialize
            // setting below overwrites the backup sets already in the file.
            if (!isOverWrite && File.Exists(fileName))
            {
                throw new ServiceError("SameFileName");
            }
            // The SQLServer object is disconnected in the finally block whether the backup
            // succeeds or fails.
            SQLDMO.Backup backup = new SQLDMO.BackupClass();
            SQLDMO.SQLServer sqlserver = new SQLDMO.SQLServerClass();
            try
            {
                // LoginSecure false makes SQL-DMO log in with the configured user name and
                // password instead of Windows authentication.
                sqlserver.LoginSecure = false;
                sqlserver.Connect(dbServer, user, password);
                backup.Action = SQLDMO.SQLDMO_BACKUP_TYPE.SQLDMOBackup_Database;
                backup.Database = dbInstance;
                backup.Files = fileName;                    //备份的路径 
                backup.BackupSetName = dbInstance;                           // 备份集名称  
                backup.BackupSetDescription = "DataBase Backup";    // 备份集描述
                backup.Initialize = true;           //重写现有的备份  
                backup.SQLBackup(sqlserver);

                //数据库脚本文件处理
                fileName = fileName.Remove(0, fileName.LastIndexOf("\\"));
                fileName = "\\Admin" + fileName.Remove(fileName.LastIndexOf('.'));

                String sourceDir = rootDir + "\\files";  //源目录
                String fileDir = rootDir + fileName;    //目标目录

                // billTemplates and envelopTemplates are shared by all databases, so they are
                // copied without a database subfolder. The other folders are copied from
                // files\<folder>\<dbName> into the backup folder without the name. The backup
                // folder is named as the .bak file without its extension, where DbRestore looks.
                DirUtils.CopyDirectory(sourceDir + "\\billTemplates", fileDir + "\\billTemplates");

                DirUtils.CopyDirectory(sourceDir + "\\product\\" + dbName, fileDir + "\\product");

                //查询condition
                DirUtils.CopyDirectory(sourceDir + "\\QueryXML\\" + dbName, fileDir + "\\QueryXML");

                //附件
                DirUtils.CopyDirectory(sourceDir + "\\DocumentTemplate\\" + dbName, fileDir + "\\DocumentTemplate");

                //客户备案
                DirUtils.CopyDirectory(sourceDir + "\\CustomerDocument\\" + dbName, fileDir + "\\CustomerDocument");

                //信封
                DirUtils.CopyDirectory(sourceDir + "\\envelopTemplates", fileDir + "\\envelopTemplates");


                //自定义查询报表
                DirUtils.CopyDirectory(sourceDir + "\\CustomReportTemplate\\" + dbName, fileDir + "\\CustomReportTemplate");
            }
            catch (Exception exp)
            {
                // Any failure inside the try becomes DbBackUpError, including a folder copy that
                // fails after the .bak file was already written, so the .bak file can be left on
                // disk.
                log.Warn(exp.Message);
                throw new ServiceError("DbBackUpError");
            }
            finally
            {
                sqlserver.DisConnect();
            }

        }


        /// <summary>
        /// 还原数据库
        /// </summary>
        public void DbRestore(string dbName, string fileAddr)
        {
            // The configuration is reloaded here; a dbName that is not configured yields null and
            // fails on the next line.
            Hashtable DBInfos = new Hashtable();
            this.initDBInfos(DBInfos);

            DBInfo DBInfo = (DBInfo)DBInfos[dbName];
            string dbServer = DBInfo.DbServer;
            string dbInstance = DBInfo.DbInstance;
            string user = DBInfo.User;
            string password = DBInfo.Password;


            string directStr = Application.StartupPath;
            string rootDir = directStr.Substring(0, directStr.LastIndexOf(Path.DirectorySeparatorChar));
            // fileAddr is relative to the Admin folder, the same place where DbBackup writes and
            // DbRestoreFileList lists files.
            string realFile = rootDir + "\\Admin\\" + fileAddr;

            // Path validation happens before RestoreDB kills any sessions, so a path outside Admin
            // leaves the server untouched.
            if (!IsUnderDirectory(realFile, rootDir + "\\Admin"))
                throw new ServiceError("RestoreServiceError");

            // RestoreDB reports every failure as false, so the caller only ever sees the one error
            // key, RestoreServiceError.
            if (!this.RestoreDB(DBInfo, realFile))
                throw new ServiceError("RestoreServiceError");
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsUnderDirectory(string path, string baseDir)
        {
            // Both paths are made absolute first, so ".." segments and relative parts are resolved
            // before the prefix test. Any exception, for example from invalid path characters, is
            // logged and counts as outside.
            try
            {
                // The trailing separator stops a sibling folder with the same prefix from passing.
                // For example, C:\App\Admin2\x.bak does not start with "C:\App\Admin\".
                string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, as Windows paths do. For example,
                // C:\APP\admin\x.bak passes against C:\App\Admin\.
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exp)
            {
                log.Warn(exp.Message);
                return false;
            }
        }

        /// <summary>
        /// 数据库文件列表
        /// @return [[名称],[备注])
        /// </summary>
        public String[][] DbRestoreFileList()
        {
            // The result has one row per backup file, and both columns hold the file name. It
            // returns null when there are no .bak files or when reading the folder fails, so
            // callers must check for null.
            try
            {
                String directStr = System.Windows.Forms.Application.StartupPath;
                // The Admin folder is found through Constants.getAbsolutePath instead of the
                // startup-folder parent that DbBackup and DbRestore use.
                String contextDir = Constants.getAbsolutePath("");
                String adminDir = contextDir + "\\Admin\\";
                DirectoryInfo dir = new DirectoryInfo(adminDir);
                // GetFiles with a pattern searches only the top level, so the per-backup
                // subfolders of copied files are not searched.
                FileInfo[] files = dir.GetFiles("*.bak");
                if (files.Length > 0)
                {
                    String[][] result = new String[files.Length][];
                    for (int i = 0; i < files.Length; ++i)
                    {
                        result[i] = new String[2];
                        result[i][0] = files[i].Name;
                        result[i][1] = files[i].Name;
                    }
                    return result;
                }
                else
                {
                    return null;
                }
            }
            catch(Exception exp)
            {
                log.Warn(exp.Message);
            }
            return null;
        }

        /// <summary>
        /// 删除指定的数据库
        /// </summary>
        public void DbDelete(string dbName)
        {
            // The drop runs in three stages: sessions are killed through SQL-DMO, the database is
            // dropped over ADO.NET, and then the configuration entries and folders are removed.
            Hashtable DBInfos = new Hashtable();
            this.initDBInfos(DBInfos);
            DBInfo DBInfo = (DBInfo)DBInfos[dbName];
            String checkProcesses = "use master select count(*) from master..sysprocesses where dbid=db_id('"+DBInfo.DbInstance.Replace("'", "''")+"')";
            String dbServer = DBInfo.DbServer;
            String user = DBInfo.User;
            String password = DBInfo.Password;
            // No database is named in the connection string, so the login's default database is
            // used until ChangeDatabase switches to master.
            String connStr = "Data Source=" + dbServer + ";User ID=" + user + ";Password=" + password;
            SqlConnection conn = new SqlConnection(connStr);
            SqlCommand cmd = new SqlCommand(checkProcesses, conn);
            SQLDMO.SQLServer sqlserver = new SQLDMO.SQLServerClass();
            try
            {
                sqlserver.LoginSecure = false;
                sqlserver.Connect(dbServer, user, password);
                // EnumProcesses(-1) lists every process on the server; the code then finds the
                // SPID and DBNAME columns by name instead of by position.
                SQLDMO.QueryResults qr = sqlserver.EnumProcesses(-1);
                int spidIndex = -1;
                int dbnameIndex = -1;
                // QueryResults columns and rows are 1-based, so both loops start at 1 and run up
                // to and including the count.
                for (int i = 1; i <= qr.Columns; i++)
                {
                    string name = qr.get_ColumnName(i);
                    if (name.ToUpper().Trim() == "SPID")
                    {
                        spidIndex = i;
                    }
                    else if (name.ToUpper().Trim() == "DBNAME")
                    {
                        dbnameIndex = i;
                    }
                    if (spidIndex != -1 && dbnameIndex != -1)
                    {
                        break;
                    }
                }

                for (int i = 1; i <= qr.Rows; i++)
                {
                    int spid = qr.GetColumnLong(i, spidIndex);
                    string dbname = qr.GetColumnString(i, dbnameIndex);
                    // The database name comparison ignores case, so a session on "ERP" is killed
                    // when the instance is configured as "erp".
                    if (dbname.ToUpper() == DBInfo.DbInstance.ToUpper())
                    {
                        sqlserver.KillProcess(spid);
                    }
                }

                conn.Open();
                // Switching to master keeps this connection itself off the database that is about
                // to be dropped.
                cmd.Connection.ChangeDatabase("master");
                // The instance name goes into a double-quoted identifier, with embedded double
                // quotes doubled. For example, a"b becomes "a""b".
                cmd.CommandText = "use master drop database \"" + DBInfo.DbInstance.Replace("\"", "\"\"") + "\"";
                cmd.ExecuteNonQuery();
                // Clearing all pools discards pooled connections that still point at the dropped
                // database.
                SqlConnection.ClearAllPools();

                /**
                 * 1. del xml node in config/DataBaseConfig
                 * 2. del dir in document template
                 */
                delXMLNode(dbName);
                // Cleanup runs only after the DROP succeeded. These steps catch their own errors,
                // except SMSConfigDataDel, whose exceptions pass out of this method because only
                // SqlException is caught below.
                delXMLNodeBackupService(dbName);
                DelDocTemplateFolder(DBInfo.DataSource);
                DelMemberCardFolder(DBInfo.DataSource);
                SMSConfigDataDel(DBInfo);
                // The database is removed from DBConnectionFactory last, after its files and
                // settings are gone.
                DBConnectionFactory.removeDBinfo(DBInfo);
                
            }
            catch (SqlException sqlexp)
            {
                log.Warn(sqlexp.Message);
                // Three SQL error numbers are mapped to specific error keys and every other
                // SqlException becomes DbDeleteError. Exceptions of other types, such as SQL-DMO
                // COM errors, pass to the caller unchanged.
                if (sqlexp.Number == 18456)
                {
                    throw new ServiceError("SQLUserNameOrPasswordError");
                }
                else if (sqlexp.Number == 53)
                {
                    throw new ServiceError("SQLServerConnectError");
                }
                else if (sqlexp.Number == 3702)
                {
                    throw new ServiceError("DbAlreadyConnect");
                }
                else
                {
                    throw new ServiceError("DbDeleteError");
                }
            }
            finally
            {
                // Both connections are closed on every path. The SqlConnection may never have been
                // opened if killing the sessions failed.
                if (conn != null)
                    conn.Close();
                sqlserver.DisConnect();
            }


        }

        /// <summary>
        /// 删除数据库时，删除不合格短信
        /// </summary>
        private void SMSConfigDataDel(DBInfo dbInfo)
        {
            // The file is read with GB2312 and the lines are joined without line breaks before
            // parsing, so any whitespace between lines inside text content is lost.
            string strConfigFilePath = Constants.getAbsolutePath("/config/SMSConfig.xml");
            XmlDocument document = new XmlDocument();
            StringBuilder strbuilder = new StringBuilder("");
            using (StreamReader sr = new StreamReader(strConfigFilePath, System.Text.Encoding.GetEncoding("GB2312")))
            {
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    strbuilder.Append(line);
                }
            }
            document.LoadXml(strbuilder.ToString());
            XmlElement root = document.DocumentElement;
            // Only the first db element whose dsname matches is removed, because of the break.
            // RemoveChild requires that element to be a direct child of the root.
            XmlNodeList nodeList = root.GetElementsByTagName("db");
            for (int i = 0; i < nodeList.Count; i++)
            {
                string dsName = nodeList[i].Attributes["dsname"].Value;
                if (dsName.Equals(dbInfo.DataSource))
                {
                    XmlNode node = nodeList[i];
                    root.RemoveChild(node);
                    document.Save(Constants.getAbsolutePath("/config/SMSConfig.xml"));
                    break;
                }
            }
        }
        #endregion

        #region 数据库配置相关
        #region 配置文件的对应方法
        /// <summary>
        /// 初始化服务器上的数据库
        /// </summary>
        /// <param name="DBInfos"></param>
        private void initDBInfos(Hashtable DBInfos)
        {
            // The caller passes in an empty Hashtable, which is filled with one DBInfo per db
            // element, keyed by its dsname attribute. Any failure is logged and stops the loading,
            // so the table may end up partly filled or empty.
            try
            {
                String filename = Constants.getAbsolutePath("/config/DataBaseConfig.xml");
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename,Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line=sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("db");
                for (int i = 0; i < nodeList.Count; i++)
                {
                    // A db element without a dsname attribute throws here, which ends loading for
                    // this and all later elements.
                    string dsName = nodeList[i].Attributes["dsname"].Value;
                    DBInfo info = new DBInfo();
                    info.DataSource = dsName;
                    XmlNodeList childlist = nodeList[i].ChildNodes;
                    foreach (XmlNode childnode in childlist)
                    {
                        // Child elements are matched by exact name. Unknown children are ignored,
                        // and a missing one leaves that DBInfo property at its default value.
                        if (childnode.Name == "type")
                            info.DbType = DBConnectionFactory.getDBTypeByString(childnode.InnerText);
                        else if (childnode.Name == "server")
                            info.DbServer = childnode.InnerText;
                        else if (childnode.Name == "instance")
                            info.DbInstance = childnode.InnerText;
                        else if (childnode.Name == "user")
                            info.User = childnode.InnerText;
                        else if (childnode.Name == "password")
                        {
                            // A password equal to this fixed marker string is stored as empty; any
                            // other value is decoded with EncryptUtils.DecodeBase64.
                            if (childnode.InnerText.Equals("22B7715AC000"))
                                info.Password = "";
                            else
                                info.Password = EncryptUtils.DecodeBase64(childnode.InnerText);
                        }
                        else if (childnode.Name == "maxconnection")
                            info.MaxConnection = StringUtils.object2int(childnode.InnerText);

                    }
                    // Hashtable.Add throws on a repeated dsname, so the outer catch ends loading
                    // at the second entry with that name.
                    DBInfos.Add(dsName, info);
                }
            }
            catch (Exception e)
            {
                log.Warn("从config/DataBaseConfig.xml读取配置错误:" + e.Message);
            }
        }

        /// <summary>
        /// 删除配置文件里面的节点
        /// </summary>
        /// <param name="nodeName"></param>
        private void delXMLNode(String nodeName)
        {
            try
            {
                // document.Load takes the encoding from the file itself instead of the GB2312
                // reader that initDBInfos uses. Every db element whose dsname matches is removed,
                // and the file is saved after each removal.
                String filename = Constants.getAbsolutePath("/config/DataBaseConfig.xml");
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("db");
                for (int i = 0; i < nodeList.Count; i++)
                {
                    string dsName = nodeList[i].Attributes["dsname"].Value;
                    if (dsName.Equals(nodeName))
                    {
                        XmlNode node = nodeList[i];
                        root.RemoveChild(node);
                        document.Save(Constants.getAbsolutePath("/config/DataBaseConfig.xml"));
                    }
                }
            }
            catch (Exception exp)
            {
                // Failures are only logged, so DbDelete goes on even if the configuration entry
                // could not be removed.
                log.Warn("保存config/DataBaseConfig.xml配置错误:" + exp.Message);
            }
        }

        /// <summary>
        /// 删除备份服务的配置文件
        /// </summary>
        /// <param name="nodeName"></param>
        private void delXMLNodeBackupService(String nodeName)
        {
            try
            {
                String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
                XmlDocument document = new XmlDocument();
                document.Load(filename);
                XmlElement root = document.DocumentElement;
                // In this file, entries are service elements matched on the dbName attribute
                // instead of dsname, so DbDelete passes the same dsname string to both helpers.
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string dsName = nodeList[i].Attributes["dbName"].Value;
                    if (dsName.Equals(nodeName))
                    {
                        XmlNode node = nodeList[i];
                        root.RemoveChild(node);
                        document.Save(Constants.getAbsolutePath("/config/DataBaseBackupServices.xml"));
                    }
                }
            }
            catch (Exception exp)
            {
                log.Warn("保存config/DataBaseBackupServices.xml配置错误:" + exp.Message);
            }
        }



        /// <summary>
        /// 还原数据
        /// </summary>
        /// <param name="DBInfo"></param>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        private bool RestoreDB(DBInfo DBInfo, string strFileName)
        {
            string dbServer = DBInfo.DbServer;
            string dbInstance = DBInfo.DbInstance;
            string user = DBInfo.User;
            string password = DBInfo.Password;

            
            // Unlike DbBackup, LoginSecure is not set before Connect, so the SQL-DMO default
            // authentication mode applies.
            SQLDMO.SQLServer sqlserver = new SQLDMO.SQLServerClass();
            try
            {
                sqlserver.Connect(dbServer, user, password);

                // The session search matches DbDelete: SPID and DBNAME columns are found by name,
                // and every session on the instance, ignoring case, is killed so that RESTORE can
                // replace the database.
                SQLDMO.QueryResults qr = sqlserver.EnumProcesses(-1);
                int spidIndex = -1;
                int dbnameIndex = -1;
                for (int i = 1; i <= qr.Columns; i++)
                {
                    string name = qr.get_ColumnName(i);
                    if (name.ToUpper().Trim() == "SPID")
                    {
                        spidIndex = i;
                    }
                    else if (name.ToUpper().Trim() == "DBNAME")
                    {
                        dbnameIndex = i;
                    }
                    if (spidIndex != -1 && dbnameIndex != -1)
                    {
                        break;
                    }
                }

                for (int i = 1; i <= qr.Rows; i++)
                {
                    int spid = qr.GetColumnLong(i, spidIndex);
                    string dbname = qr.GetColumnString(i, dbnameIndex);
                    if (dbname.ToUpper() == dbInstance.ToUpper())
                    {
                        sqlserver.KillProcess(spid);
                    }
                }

                //配置数据库连接
                string strDbConStr = "Data Source=" + dbServer + ";User ID=" + user + ";Password=" + password;

                //变量初始化
                string directStr = System.Windows.Forms.Application.StartupPath;
                string rootDir = directStr.Substring(0, directStr.LastIndexOf(Path.DirectorySeparatorChar));
                // Restored data and log files are placed in the Data folder under the parent of
                // the startup folder.
                string strDataDir = rootDir + "\\Data\\";

                string strLogicalDataFile = null;
                string strLogicalLogFile = null;

                Random r = new Random(System.DateTime.Now.Millisecond);
                // A random number from 0 to 199 is added to the physical file names. For example,
                // instance "erp" with 57 gives ...\Data\erp57_New_Data.mdf and
                // ...\Data\erp57_New_Log.ldf.
                string tsDiv = r.Next(200).ToString();

                string strNewDataFile = strDataDir + dbInstance + tsDiv + "_" + "New" + "_Data" + ".mdf";
                string strNewLogFile = strDataDir + dbInstance + tsDiv + "_" + "New" + "_Log" + ".ldf";
                // RESTORE FILELISTONLY returns one row per file in the backup, with the logical
                // name in the first column. The file path is passed as a parameter instead of
                // being joined into the SQL text.
                string strSql = "RESTORE FILELISTONLY from DISK = @fileName";


                #region 实施还原数据库
                try
                {
                    using (SqlConnection conn = new SqlConnection(strDbConStr))
                    {
                        conn.Open();
                        SqlCommand cmd = conn.CreateCommand();
                        cmd.Connection.ChangeDatabase("master");
                        cmd.CommandText = strSql;
                        cmd.Parameters.AddWithValue("@fileName", strFileName);

                        SqlDataReader dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            // The first row is taken as the data file and the second as the log
                            // file. If the backup lists only one file, the second read finds no
                            // row, dr[0] throws, and the inner catch returns false.
                            dr.Read();
                            strLogicalDataFile = dr[0].ToString();
                            dr.Read();
                            strLogicalLogFile = dr[0].ToString();
                        }
                        dr.Close();

                        // If the file list came back empty, nothing is restored and the method
                        // returns false.
                        if (strLogicalDataFile != null && strLogicalLogFile != null)
                        {
                            // MOVE places the logical files at the new physical paths, and REPLACE
                            // overwrites the existing database of the same name.
                            strSql = "RESTORE DATABASE @dbName FROM DISK = @fileName WITH MOVE @logicalDataFile TO @newDataFile,MOVE @logicalLogFile TO @newLogFile,REPLACE";
                            cmd.CommandText = strSql;
                            cmd.Parameters.AddWithValue("@dbName", dbInstance);
                            cmd.Parameters.AddWithValue("@logicalDataFile", strLogicalDataFile);
                            cmd.Parameters.AddWithValue("@newDataFile", strNewDataFile);
                            cmd.Parameters.AddWithValue("@logicalLogFile", strLogicalLogFile);
                            cmd.Parameters.AddWithValue("@newLogFile", strNewLogFile);
                            // The same command object is reused, so @fileName from the file-list
                            // query is still bound for this statement.
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            return false;
                        }
                    }
                    // After the restore, pooled connections are cleared and
                    // EntityCache.objectFieldsHs is emptied before the folders are copied back.
                    SqlConnection.ClearAllPools();
                    EntityCache.objectFieldsHs.Clear();

                    //文件还原
                    String strFileDir =strFileName;
                    // This finds the folder that DbBackup created beside the .bak file. For
                    // example, C:\App\Admin\db1.bak gives C:\App\Admin\db1. Replace removes every
                    // ".bak" in the name, not only the extension.
                    strFileDir=strFileDir.Remove(0,strFileDir.LastIndexOf("\\")+1);
                    strFileDir = rootDir + "\\Admin\\" + strFileDir.Replace(".bak", "");
                    String strNewFileDir = rootDir + "\\files";

                    // billTemplates and envelopTemplates go into the shared folders. The other
                    // folders go into per-database folders named after the dsname, as DbBackup
                    // takes them.
                    DirUtils.CopyDirectory(strFileDir + "\\billTemplates", strNewFileDir + "\\billTemplates");
                    // Per-database folders are restored under the dsname, DBInfo.DataSource, which
                    // is the key that DbBackup used as dbName.
                    DirUtils.CopyDirectory(strFileDir + "\\product\\", strNewFileDir + "\\product\\" + DBInfo.DataSource);
                    DirUtils.CopyDirectory(strFileDir + "\\QueryXML\\", strNewFileDir + "\\QueryXML\\" + DBInfo.DataSource);
                    DirUtils.CopyDirectory(strFileDir + "\\DocumentTemplate\\", strNewFileDir + "\\DocumentTemplate\\"+DBInfo.DataSource);
                    DirUtils.CopyDirectory(strFileDir + "\\CustomerDocument\\", strNewFileDir + "\\CustomerDocument\\"+ DBInfo.DataSource);
                    DirUtils.CopyDirectory(strFileDir + "\\envelopTemplates\\", strNewFileDir + "\\envelopTemplates");
                    DirUtils.CopyDirectory(strFileDir + "\\CustomReportTemplate\\", strNewFileDir + "\\CustomReportTemplate\\" + DBInfo.DataSource);
                }
                #endregion 

                catch (Exception exp)
                {
                    // A failure in the restore or in a folder copy is logged and reported as
                    // false. Folder copies after a successful RESTORE can leave the database
                    // restored but its files only partly restored.
                    log.Warn("RestoreDataBase:" + exp.Message);
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                // This outer catch covers the SQL-DMO connection and the session kills that happen
                // before the restore begins.
                log.Warn("DBRestore:" + exp.Message);
                return false;
            }
            finally
            {
                sqlserver.DisConnect();
            }
        }


        /// <summary>
        /// 执行存储过程，杀掉占用数据的进程
        /// </summary>
        /// <param name="dbInfo"></param>
        /// <returns></returns>
        private bool exepro(DBInfo dbInfo)
        {
            string dbServer = dbInfo.DbServer;
            string user = dbInfo.User;
            string password = dbInfo.Password;
            string dbInstance = dbInfo.DbInstance;
            // The connection goes straight to master and runs the stored procedure killspid with
            // the instance name. It returns false, after logging, on any failure.
            SqlConnection con = new SqlConnection("server=" + dbServer + ";uid=" + user + ";pwd=" + password + ";database=master");
            SqlCommand cmd = new SqlCommand("killspid", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@dbname", dbInstance);
            try
            {
                con.Open();
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception exp)
            {
                log.Warn(exp.Message);
                return false;
            }
            finally
            {
                if (con != null)
                    con.Close();
            }
        }
        #endregion 配置文件的对应方法
        #endregion 数据库配置相关


        #region 删除项目时，附件文件夹的处理
        /// <summary>
        /// Recursively deletes files\DocumentTemplate\&lt;dsName&gt; if it exists; a missing folder
        /// is not an error.
        /// </summary>
        private void DelDocTemplateFolder(string dsName)
        {
            string docPath = Constants.getAbsolutePath("/files/DocumentTemplate" + "/" + dsName);
            if (Directory.Exists(docPath))
                Directory.Delete(docPath, true);
        }
        /// <summary>
        /// Recursively deletes client\memberCard\&lt;dsName&gt; if it exists; exceptions from
        /// Directory.Delete pass to DbDelete.
        /// </summary>
        private void DelMemberCardFolder(string dsName)
        {
            string docPath = Constants.getAbsolutePath("/client/memberCard" + "/" + dsName);
            if (Directory.Exists(docPath))
                Directory.Delete(docPath, true);
        }
        #endregion

        #region 数据库备份服务设定
        /// <summary>
        /// 目前系统数据库备份服务（）
        /// </summary>
        /// <returns></returns>
        public DataTable GetDbBackupInfoList()
        {
            // All four columns hold strings. The table is returned even if reading fails, holding
            // whatever rows were added before the error.
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("projectName");
            dt.Columns.Add("DbName");
            dt.Columns.Add("time");
            try
            {
                String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    // Each service element must have all four attributes; a missing one throws,
                    // and the loop stops at that element.
                    string time = nodeList[i].Attributes["time"].Value;
                    string dbName = nodeList[i].Attributes["dbName"].Value;
                    string projectName = nodeList[i].Attributes["projectName"].Value;
                    string id = nodeList[i].Attributes["projectID"].Value;
                    DataRow dr = dt.NewRow();
                    dr["ID"] = id;
                    dr["projectName"] = projectName;
                    dr["DbName"] = dbName;
                    dr["time"] = time;
                    dt.Rows.Add(dr);
                }
            }
            catch (Exception e)
            {
                log.Warn("从config/DataBaseBackupServices.xml读取配置错误:" + e.Message);
            }
            return dt;
        }

        /// <summary>
        /// 根据项目ID,获得得项目备份任务信息
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public DbRestoreRemind GetDbBackupInfoByID(string projectID)
        {
            // An empty DbRestoreRemind is returned when no entry matches or the file cannot be
            // read, so callers cannot tell those cases from a blank entry.
            DbRestoreRemind vo = new DbRestoreRemind();
            String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
            try
            {
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string cur_projectID = nodeList[i].Attributes["projectID"].Value;
                    // The loop does not stop at a match, so if a projectID occurs more than once,
                    // the last entry wins.
                    if (projectID.Equals(cur_projectID))
                    {
                        string time = nodeList[i].Attributes["time"].Value;
                        string dbName = nodeList[i].Attributes["dbName"].Value;
                        string projectName = nodeList[i].Attributes["projectName"].Value;

                        vo.ProjectID = projectID;
                        vo.ProjectName = projectName;
                        vo.TimeStr = time;
                        vo.DbName = dbName;
                    }
                }

            }
            catch (Exception e)
            {
                log.Warn("从config/DataBaseBackupServices.xml读取配置错误:" + e.Message);
            }
            return vo;
        }


        /// <summary>
        /// Only the first service element with a matching projectID is updated. If none matches,
        /// the file is left untouched and nothing reports it.
        /// </summary>
        public void UpdateDbBackupInfo(DbRestoreRemind vo)
        {
            try
            {
                String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string cur_projectID = nodeList[i].Attributes["projectID"].Value;
                    // vo.ProjectID must not be null; a null value throws here and is only logged
                    // by the catch below.
                    if (vo.ProjectID.Equals(cur_projectID))
                    {
                        string time = nodeList[i].Attributes["time"].Value;
                        string dbName = nodeList[i].Attributes["dbName"].Value;
                        string projectName = nodeList[i].Attributes["projectName"].Value;

                        // projectID itself is left unchanged; only the name, database and time
                        // attributes are overwritten.
                        nodeList[i].Attributes["projectName"].InnerText = vo.ProjectName;
                        nodeList[i].Attributes["dbName"].InnerText = vo.DbName;
                        nodeList[i].Attributes["time"].InnerText = vo.TimeStr;

                        // The file is rewritten in full as GB2312, truncating the old content, and
                        // the method returns right after the first update.
                        using (TextWriter tw = new StreamWriter(filename, false, Encoding.GetEncoding("GB2312")))
                        {
                            try
                            {
                                document.Save(tw);
                            }
                            finally
                            {
                            }
                        }

                        return;
                    }
                }

            }
            catch (Exception e)
            {
                log.Warn("从config/DataBaseBackupServices.xml读取配置错误:" + e.Message);
            }

        }

        /// <summary>
        /// Only the first service element with a matching projectID is removed, and the file is
        /// saved immediately; no match leaves the file unchanged.
        /// </summary>
        public void DelDbBackupInfo(string projectID)
        {
            try
            {
                //服务相关
                String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string cur_projectID = nodeList[i].Attributes["projectID"].Value;
                    if (projectID.Equals(cur_projectID))
                    {
                        XmlNode node = nodeList[i];
                        root.RemoveChild(node);
                        document.Save(Constants.getAbsolutePath("/config/DataBaseBackupServices.xml"));
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                log.Warn("删除config/DataBaseBackupServices.xml配置错误:" + e.Message);
            }
        }

        /// <summary>
        /// A repeated projectID is rejected with DuplicateError, which reaches the caller. Every
        /// other failure is only logged, so a failed add can return without any error.
        /// </summary>
        public void AddDbBackupInfo(DbRestoreRemind vo)
        {
            try
            {
                String filename = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
                XmlDocument document = new XmlDocument();
                StringBuilder strfile = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile.Append(line);
                    }
                }
                document.LoadXml(strfile.ToString());
                XmlElement root = document.DocumentElement;
                XmlNodeList nodeList = root.GetElementsByTagName("service");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    string cur_projectID = nodeList[i].Attributes["projectID"].Value;
                    if (vo.ProjectID.Equals(cur_projectID))
                    {
                        // This ServiceError leaves the try block and is caught and rethrown by the
                        // first catch, not swallowed by the general one.
                        throw new ServiceError("DuplicateError");
                    }
                }

                //开始写进去
                // 创建一个XML文档
                XmlDocument doc = new XmlDocument();
                // The file is read a second time into a separate document, which is the one that
                // receives the new element and is written back.
                StringBuilder strfile2 = new StringBuilder("");
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        strfile2.Append(line);
                    }
                }
                doc.LoadXml(strfile2.ToString());

                //查找需要添加子节点的父节点
                XmlNode servicesNode = doc.SelectSingleNode("services");

                // The new entry carries the same four attributes that the read methods expect, so
                // it can be listed and looked up by projectID afterwards.
                XmlElement elem1 = doc.CreateElement("service");
                elem1.SetAttribute("time", vo.TimeStr);
                elem1.SetAttribute("dbName", vo.DbName);
                elem1.SetAttribute("projectName", vo.ProjectName);
                elem1.SetAttribute("projectID", vo.ProjectID);
                // SelectSingleNode("services") matches only a root element named services. Any
                // other root gives null, and AppendChild throws, which is then only logged.
                servicesNode.AppendChild(elem1);


                // The whole document is rewritten as GB2312, replacing the file's previous
                // content.
                using (TextWriter tw = new StreamWriter(filename, false, Encoding.GetEncoding("GB2312")))
                {
                    doc.Save(tw);
                    tw.Close();
                }

            }
            catch (ServiceError e)
            {
                // Passing ServiceError through lets the caller show DuplicateError. The general
                // catch below covers only the remaining exception types.
                throw e;
            }
            catch (Exception e)
            {
                // Read, parse and write errors are all logged under the same read-error message.
                log.Warn("从config/DataBaseBackupServices.xml读取配置错误:" + e.Message);
            }

        }
        #endregion

    }
}
