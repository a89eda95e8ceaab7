using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// An item of an enumeration (Sys_EnumItem). Key is what a record stores; a hidden item's
    /// key is kept with the prefix "xt.".
    /// </summary>
    [Serializable]
    public class EnumItem
    {
        private string id;
        private string name;
        private string key;
        private string idEnum;
        private string tip;
        private string parentID;
        private bool _isDefault;
        private int enumOrder;
        private bool visible = true;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Key { get { return key; } set { key = value; } }
        public string IdEnum { get { return idEnum; } set { idEnum = value; } }
        public string Tip { get { return tip; } set { tip = value; } }

        /// <summary>
        /// The key of the parent enumeration's item this item belongs under.
        /// </summary>
        public string ParentID { get { return parentID; } set { parentID = value; } }
        public bool isDefault { get { return _isDefault; } set { _isDefault = value; } }
        public int EnumOrder { get { return enumOrder; } set { enumOrder = value; } }
        public bool Visible { get { return visible; } set { visible = value; } }
    }
}
