using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// The columns of a list: its fields in order and the width of each.
    /// </summary>
    [Serializable]
    public class ListDataView
    {
        private Field[] fieldArray = new Field[0];
        private int[] columnWidth = new int[0];

        public Field[] FieldArray { get { return fieldArray; } set { fieldArray = value; } }
        public int[] ColumnWidth { get { return columnWidth; } set { columnWidth = value; } }
    }
}
