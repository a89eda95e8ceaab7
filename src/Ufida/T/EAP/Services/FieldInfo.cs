/*
 * Carries the metadata of one column when a table type returned by a stored procedure is
 * converted: its name, type name, numeric precision, numeric scale and column size. Every property
 * is a plain get/set with no checks, so unset ints stay 0 and unset strings stay null.
 */
using System;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 从存储过程返回表类型转换时的字段信息
    /// </summary>
    [Serializable]
    class FieldInfo
    {
        //字段名称
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        //字段类型
        private string type;

        public string Type
        {
            get { return type; }
            set { type = value; }
        }
        //字段数位
        private int numericPrecision;

        public int NumericPrecision
        {
            get { return numericPrecision; }
            set { numericPrecision = value; }
        }
        //字段精度
        private int numericScale;

        public int NumericScale
        {
            get { return numericScale; }
            set { numericScale = value; }
        }
        //字段长度
        private int columnSize;

        public int ColumnSize
        {
            get { return columnSize; }
            set { columnSize = value; }
        }

    }
}
