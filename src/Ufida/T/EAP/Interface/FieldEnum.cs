using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// An enumeration (Sys_Enum): the list of items that an Enum field offers.
    /// </summary>
    [Serializable]
    public class FieldEnum
    {
        private string id;
        private string name;
        private string type;
        private string tip;
        private string parentID;
        private string key;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// The business object the enumeration belongs to (column object).
        /// </summary>
        public string Type { get { return type; } set { type = value; } }
        public string Tip { get { return tip; } set { tip = value; } }

        /// <summary>
        /// The enumeration whose items' keys are the parent keys of this one's items.
        /// </summary>
        public string ParentID { get { return parentID; } set { parentID = value; } }
        public string Key { get { return key; } set { key = value; } }
    }
}
