/*
 * Copies a DataTable into plain column names and UFDataRow objects, with DB NULL as null, so that
 * results can be serialized and read by column name; DBSession.search builds one from the table
 * that findDataTable returns.
 */
using System;
using System.Collections;
using System.Data;

namespace Ufida.T.EAP.Data
{
    /// <summary>
    /// The rows of a query, with their column names; DB NULL is null.
    /// </summary>
    [Serializable]
    public class UFDataTable
    {
        private string[] columns = new string[0];
        private ArrayList rows = new ArrayList();

        public UFDataTable()
        {
        }

        public UFDataTable(DataTable table)
        {
            columns = new string[table.Columns.Count];
            for (int i = 0; i < columns.Length; i++)
                columns[i] = table.Columns[i].ColumnName;
            foreach (DataRow row in table.Rows)
            {
                // ItemArray returns a new array for each row, so clearing the DBNull entries does
                // not change the source DataTable.
                object[] values = row.ItemArray;
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is DBNull)
                        values[i] = null;
                }
                rows.Add(new UFDataRow(this, values));
            }
        }

        public string[] Columns
        {
            get { return columns; }
            set { columns = value; }
        }

        public UFDataRow[] Rows
        {
            get { return getRowsArray(); }
            // Replacing the rows links each one to this table, which GetValue needs in order to
            // find names, for example after the rows are read back from XML where Table is
            // ignored.
            set
            {
                rows = new ArrayList();
                foreach (UFDataRow row in value)
                {
                    row.Table = this;
                    rows.Add(row);
                }
            }
        }

        public int Count
        {
            get { return rows.Count; }
        }

        public UFDataRow this[int index]
        {
            get { return (UFDataRow)rows[index]; }
        }

        public UFDataRow[] getRowsArray()
        {
            return (UFDataRow[])rows.ToArray(typeof(UFDataRow));
        }

        internal int indexOf(string column)
        {
            // The scan ignores case and returns the first match, so of two columns named ID and id
            // only the first can be reached by name; -1 makes GetValue throw.
            for (int i = 0; i < columns.Length; i++)
            {
                if (string.Equals(columns[i], column, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
