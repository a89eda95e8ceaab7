// Stand-in for SQL-DMO, SQL Server's management COM library (sqldmo.dll through its interop
// assembly), with only the members the services call. It does what they ask in T-SQL through
// SqlClient, on the server's master database: BACKUP DATABASE, sp_who, KILL. As from the COM
// library, a failure comes out as a COMException.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace SQLDMO
{
    public enum SQLDMO_BACKUP_TYPE
    {
        SQLDMOBackup_Database = 0
    }

    public interface SQLServer
    {
        bool LoginSecure { get; set; }
        void Connect(object serverName, object login, object password);
        void DisConnect();
        QueryResults EnumProcesses(int who);
        void KillProcess(int processID);
    }

    public class SQLServerClass : SQLServer
    {
        private SqlConnection connection;

        /// <summary>
        /// Windows authentication instead of the login and password.
        /// </summary>
        public bool LoginSecure { get; set; }

        public void Connect(object serverName, object login, object password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = (string)serverName;
            builder.InitialCatalog = "master";
            builder.IntegratedSecurity = LoginSecure;
            if (!LoginSecure)
            {
                builder.UserID = (string)login;
                builder.Password = (string)password;
            }
            builder.ConnectTimeout = 5;
            SqlConnection opened = new SqlConnection(builder.ConnectionString);
            Execute(() => opened.Open());
            connection = opened;
        }

        public void DisConnect()
        {
            if (connection != null)
                connection.Close();
            connection = null;
        }

        /// <summary>
        /// The server's processes as sp_who lists them (spid, dbname, …): all of them for -1,
        /// else the one with that spid.
        /// </summary>
        public QueryResults EnumProcesses(int who)
        {
            SqlCommand command = Command(who == -1 ? "exec sp_who" : "exec sp_who @who");
            command.Parameters.AddWithValue("@who", who.ToString());
            DataTable table = new DataTable();
            Execute(() => new SqlDataAdapter(command).Fill(table));
            return new QueryResults(table);
        }

        public void KillProcess(int processID)
        {
            SqlCommand command = Command("declare @kill nvarchar(30) set @kill = N'KILL ' + cast(@spid as nvarchar(10)) exec (@kill)");
            command.Parameters.AddWithValue("@spid", processID);
            Execute(() => command.ExecuteNonQuery());
        }

        internal SqlCommand Command(string sql)
        {
            if (connection == null)
                throw new COMException("[SQL-DMO]没有连接到服务器");
            SqlCommand command = new SqlCommand(sql, connection);
            command.CommandTimeout = 0;
            return command;
        }

        internal static void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (SqlException e)
            {
                throw new COMException("[SQL-DMO]" + e.Message, e);
            }
        }
    }

    public interface Backup
    {
        SQLDMO_BACKUP_TYPE Action { get; set; }
        string Database { get; set; }
        string Files { get; set; }
        string BackupSetName { get; set; }
        string BackupSetDescription { get; set; }
        bool Initialize { get; set; }
        void SQLBackup(SQLServer server);
    }

    public class BackupClass : Backup
    {
        public SQLDMO_BACKUP_TYPE Action { get; set; }
        public string Database { get; set; }
        /// <summary>
        /// The backup file, a path on the server's machine.
        /// </summary>
        public string Files { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        /// <summary>
        /// True overwrites the backup sets that the file holds, false appends.
        /// </summary>
        public bool Initialize { get; set; }

        public void SQLBackup(SQLServer server)
        {
            SqlCommand command = ((SQLServerClass)server).Command("BACKUP DATABASE @database TO DISK = @files WITH NAME = @name, DESCRIPTION = @description, "
                + (Initialize ? "INIT" : "NOINIT"));
            command.Parameters.AddWithValue("@database", Database);
            command.Parameters.AddWithValue("@files", Files);
            command.Parameters.AddWithValue("@name", (object)BackupSetName ?? DBNull.Value);
            command.Parameters.AddWithValue("@description", (object)BackupSetDescription ?? DBNull.Value);
            SQLServerClass.Execute(() => command.ExecuteNonQuery());
        }
    }

    /// <summary>
    /// A result set, its rows and columns counted from 1.
    /// </summary>
    public class QueryResults
    {
        private readonly DataTable table;

        internal QueryResults(DataTable table)
        {
            this.table = table;
        }

        public int Columns
        {
            get { return table.Columns.Count; }
        }

        public int Rows
        {
            get { return table.Rows.Count; }
        }

        public string get_ColumnName(int column)
        {
            return table.Columns[column - 1].ColumnName;
        }

        public int GetColumnLong(int row, int column)
        {
            return Convert.ToInt32(table.Rows[row - 1][column - 1]);
        }

        public string GetColumnString(int row, int column)
        {
            return Convert.ToString(table.Rows[row - 1][column - 1]).Trim();
        }
    }
}
