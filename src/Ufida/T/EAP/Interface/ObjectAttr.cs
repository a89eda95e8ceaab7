using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A business object as sys_Object registers it.
    /// </summary>
    [Serializable]
    public class ObjectAttr
    {
        private string id;
        private string name;
        private string title;
        private string mainTable;
        private string type;
        private int main;
        private string billHead;
        private string billItem;
        private string billItemRefField;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Title { get { return title; } set { title = value; } }

        /// <summary>
        /// The table that holds the object's records.
        /// </summary>
        public string MainTable { get { return mainTable; } set { mainTable = value; } }
        public string Type { get { return type; } set { type = value; } }

        /// <summary>
        /// 1 for a head object (column lMain).
        /// </summary>
        public int Main { get { return main; } set { main = value; } }

        /// <summary>
        /// Of a bill's detail object: its head object.
        /// </summary>
        public string BillHead { get { return billHead; } set { billHead = value; } }

        /// <summary>
        /// Of a bill's head object: its detail object.
        /// </summary>
        public string BillItem { get { return billItem; } set { billItem = value; } }

        /// <summary>
        /// Of a bill's detail object: the column of its table that holds the head's id.
        /// </summary>
        public string BillItemRefField { get { return billItemRefField; } set { billItemRefField = value; } }
    }
}
