using System;
using System.Collections;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Dal
{
    /// <summary>
    /// The data sources, and connections to them through the ADO.NET provider that the
    /// appSettings key DbProvider names (SQL Server's by default).
    /// </summary>
    public static class DBConnectionFactory
    {
        /// <summary>
        /// DBInfo by data source name.
        /// </summary>
        public static Hashtable DBInfos = new Hashtable();

        /// <summary>
        /// The data source that the calls of the clients work on: the first one configured.
        /// </summary>
        public static string DefaultDataSource;

        private static DbProviderFactory factory;

        public static DBType getDBTypeByString(string type)
        {
            return (DBType)Enum.Parse(typeof(DBType), type.Trim(), true);
        }

        public static void removeDBinfo(DBInfo info)
        {
            DBInfos.Remove(info.DataSource);
        }

        /// <summary>
        /// Reads the data sources of config/DataBaseConfig.xml (GB2312): db elements with a
        /// dsname, and type, server, instance, user, password (Base64, or 22B7715AC000 for
        /// none) and maxconnection.
        /// </summary>
        public static void loadDBInfos(string filename)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(File.ReadAllText(filename, Encoding.GetEncoding("GB2312")));
            foreach (XmlElement db in document.DocumentElement.GetElementsByTagName("db"))
            {
                DBInfo info = new DBInfo();
                info.DataSource = db.GetAttribute("dsname");
                info.DbType = getDBTypeByString(db["type"].InnerText);
                info.DbServer = db["server"].InnerText;
                info.DbInstance = db["instance"].InnerText;
                info.User = db["user"].InnerText;
                string password = db["password"].InnerText;
                info.Password = password == "22B7715AC000" ? "" : EncryptUtils.DecodeBase64(password);
                info.MaxConnection = db["maxconnection"] == null ? 0 : StringUtils.object2int(db["maxconnection"].InnerText);
                DBInfos[info.DataSource] = info;
                if (DefaultDataSource == null)
                    DefaultDataSource = info.DataSource;
            }
        }

        public static DbConnection createConnection(DBInfo info)
        {
            if (factory == null)
                factory = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["DbProvider"] ?? "System.Data.SqlClient");
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = info.ConnectionString;
            return conn;
        }
    }
}
