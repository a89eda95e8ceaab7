using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Dal
{
    /// <summary>
    /// Work on one data source over one connection, opened when first needed. Transactions
    /// nest: only the outermost commit commits, and a rollback at any depth rolls all back.
    /// A statement the database refuses becomes a DatabaseError.
    /// </summary>
    public class DBSession
    {
        private static readonly ILog log = LogManager.GetLogger("DBSession");

        private readonly DBInfo info;
        private DbConnection conn;
        private DbTransaction tran;
        private int tranDepth;
        private bool callTran;

        public DBSession(DBInfo info)
        {
            this.info = info;
        }

        public DBInfo Info
        {
            get { return info; }
        }

        public DbConnection Conn
        {
            get
            {
                if (conn == null)
                    conn = DBConnectionFactory.createConnection(info);
                return conn;
            }
        }

        private DbCommand command(string sql)
        {
            if (Conn.State != ConnectionState.Open)
                Conn.Open();
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = tran;
            return cmd;
        }

        private DatabaseError error(DbException e, string sql)
        {
            log.Warn(e.Message + " SQL: " + sql);
            return new DatabaseError(e.Message, e);
        }

        /// <summary>
        /// Rows of the first result, each an ArrayList of column values; DB NULL is null.
        /// </summary>
        public IList find(string sql)
        {
            return find(sql, null, null);
        }

        /// <summary>
        /// As find(sql), with one parameter @paramName.
        /// </summary>
        public IList find(string sql, string paramName, object value)
        {
            return read(sql, paramName, value, 0, int.MaxValue, null);
        }

        private ArrayList read(string sql, string paramName, object value, int skip, int take, int[] total)
        {
            ArrayList rows = new ArrayList();
            try
            {
                using (DbCommand cmd = command(sql))
                {
                    if (paramName != null)
                        addParameter(cmd, paramName, value);
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        int n = 0;
                        while (reader.Read())
                        {
                            if (n >= skip && n - skip < take)
                            {
                                ArrayList row = new ArrayList(reader.FieldCount);
                                for (int i = 0; i < reader.FieldCount; i++)
                                    row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                                rows.Add(row);
                            }
                            else if (total == null && n - skip >= take)
                            {
                                break;
                            }
                            n++;
                        }
                        if (total != null)
                            total[0] = n;
                    }
                }
            }
            catch (DbException e)
            {
                throw error(e, sql);
            }
            return rows;
        }

        /// <summary>
        /// The row count of the query and its first page: { count, rows }.
        /// </summary>
        public object[] findBatchFirst(string sql, int pageSize)
        {
            int[] total = new int[1];
            ArrayList rows = read(sql, null, null, 0, pageSize, total);
            return new object[] { total[0], rows };
        }

        /// <summary>
        /// The rows of page number page (from 0) of the query.
        /// </summary>
        public IList findBatch(string sql, int page, int pageSize)
        {
            return read(sql, null, null, page * pageSize, pageSize, null);
        }

        /// <summary>
        /// The rows of the query in a table named "Table", as a data adapter names it.
        /// </summary>
        public DataTable findDataTable(string sql)
        {
            try
            {
                using (DbCommand cmd = command(sql))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    DataTable table = new DataTable("Table");
                    table.Load(reader);
                    return table;
                }
            }
            catch (DbException e)
            {
                throw error(e, sql);
            }
        }

        public UFDataTable search(string sql)
        {
            return new UFDataTable(findDataTable(sql));
        }

        /// <summary>
        /// The columns of a table: ColumnName, DataTypeName, ColumnSize, NumericPrecision,
        /// NumericScale.
        /// </summary>
        public DataTable TableFieldInfo(string tableName)
        {
            string sql = "select * from " + tableName + " where 1=0";
            try
            {
                using (DbCommand cmd = command(sql))
                using (DbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    return reader.GetSchemaTable();
                }
            }
            catch (DbException e)
            {
                throw error(e, sql);
            }
        }

        public int getCount(string tableName, string where)
        {
            string sql = "select count(*) from " + tableName + (where == null || where.Trim().Length == 0 ? "" : " where " + where);
            return Convert.ToInt32(((IList)find(sql)[0])[0]);
        }

        public int execute(string sql)
        {
            return executeNonQuery(sql);
        }

        /// <summary>
        /// Runs sql with its parameters given as name, value pairs: execute(sql, "id", id, ...).
        /// </summary>
        public int execute(string sql, params object[] nameValues)
        {
            try
            {
                using (DbCommand cmd = command(sql))
                {
                    for (int i = 0; i + 1 < nameValues.Length; i += 2)
                        addParameter(cmd, (string)nameValues[i], nameValues[i + 1]);
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (DbException e)
            {
                throw error(e, sql);
            }
        }

        public int executeNonQuery(string sql)
        {
            return execute(sql, new object[0]);
        }

        /// <summary>
        /// Runs sql with the bytes as its parameter @paramName.
        /// </summary>
        public void executeNonQueryWithImage(string sql, string paramName, byte[] data)
        {
            execute(sql, paramName, data);
        }

        private static void addParameter(DbCommand cmd, string name, object value)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@" + name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        public void beginTransaction()
        {
            if (tranDepth++ == 0)
            {
                if (Conn.State != ConnectionState.Open)
                    Conn.Open();
                tran = conn.BeginTransaction();
            }
        }

        public void commit()
        {
            if (tranDepth > 0 && --tranDepth == 0 && tran != null)
            {
                tran.Commit();
                tran = null;
            }
        }

        public void rollback()
        {
            tranDepth = 0;
            if (tran != null)
            {
                try
                {
                    tran.Rollback();
                }
                finally
                {
                    tran = null;
                }
            }
        }

        /// <summary>
        /// Ends the session's work: what is not committed is rolled back.
        /// </summary>
        public void endTransaction()
        {
            close();
        }

        /// <summary>
        /// Rolls back what is not committed and closes the connection; inside a call that the
        /// host runs in a transaction, the host's transaction goes on.
        /// </summary>
        public void close()
        {
            if (callTran)
            {
                if (tranDepth > 1)
                    rollback();
                return;
            }
            rollback();
            if (conn != null)
                conn.Close();
        }

        /// <summary>
        /// The host's transaction around a call.
        /// </summary>
        internal void beginCallTransaction()
        {
            beginTransaction();
            callTran = true;
        }

        internal void endCallTransaction(bool success)
        {
            callTran = false;
            if (success)
                commit();
            else
                rollback();
        }
    }
}
