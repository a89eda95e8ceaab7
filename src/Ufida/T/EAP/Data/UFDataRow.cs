/*
 * Holds one row's values in column order and finds them by name through its table's indexOf, so a
 * row can be read by name only once Table is set.
 */
using System;
using System.Xml.Serialization;

namespace Ufida.T.EAP.Data
{
    /// <summary>
    /// One row of a UFDataTable; columns are found by name, whatever their case.
    /// </summary>
    [Serializable]
    public class UFDataRow
    {
        private UFDataTable table;
        private object[] values;

        public UFDataRow()
        {
        }

        internal UFDataRow(UFDataTable table, object[] values)
        {
            this.table = table;
            this.values = values;
        }

        /// <summary>
        /// Left out of XML; the Rows setter of UFDataTable links each row back to its table.
        /// </summary>
        [XmlIgnore]
        public UFDataTable Table
        {
            get { return table; }
            set { table = value; }
        }

        public object[] Values
        {
            get { return values; }
            set { values = value; }
        }

        public object this[string column]
        {
            get { return GetValue(column); }
        }

        public object GetValue(string column)
        {
            int index = table.indexOf(column);
            // An unknown column throws instead of giving null, so a null here comes from the row's
            // own values.
            if (index < 0)
                throw new ArgumentException("没有列" + column);
            return values[index];
        }
    }
}
