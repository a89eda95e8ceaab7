/*
 * Holds one data source read from the XML config by DBConnectionFactory.loadDBInfos and builds the
 * connection string that createConnection gives each new connection.
 */
using System;

namespace Ufida.T.EAP.Dal
{
    /// <summary>
    /// getDBTypeByString parses the config's type text into this enum without regard to case, so
    /// any other text makes Enum.Parse throw.
    /// </summary>
    public enum DBType
    {
        SqlServer
    }

    /// <summary>
    /// One data source of config/DataBaseConfig.xml: a database (DbInstance) on a server.
    /// </summary>
    [Serializable]
    public class DBInfo
    {
        private string dataSource;
        private DBType dbType;
        private string dbServer;
        private string dbInstance;
        private string user;
        private string password;
        private int maxConnection;

        public string DataSource { get { return dataSource; } set { dataSource = value; } }
        public DBType DbType { get { return dbType; } set { dbType = value; } }
        public string DbServer { get { return dbServer; } set { dbServer = value; } }
        public string DbInstance { get { return dbInstance; } set { dbInstance = value; } }
        public string User { get { return user; } set { user = value; } }
        public string Password { get { return password; } set { password = value; } }
        public int MaxConnection { get { return maxConnection; } set { maxConnection = value; } }

        public string ConnectionString
        {
            get
            {
                // A MaxConnection of 0, which loadDBInfos sets when maxconnection is absent,
                // leaves the pool size to the provider; with 20 the string ends in ;Max Pool
                // Size=20.
                return "Data Source=" + dbServer + ";Initial Catalog=" + dbInstance + ";User ID=" + user + ";Password=" + password
                    + (maxConnection > 0 ? ";Max Pool Size=" + maxConnection : "");
            }
        }
    }
}
