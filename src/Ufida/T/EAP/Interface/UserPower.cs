using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A role (sys_role) and its rights: menu items, buttons per object and data power.
    /// </summary>
    [Serializable]
    public class UserPower
    {
        public string id { get; set; }
        public string name { get; set; }
        public NavItem[] menuitems { get; set; }
        public sbutton[] buttons { get; set; }
        public int DataPower { get; set; }
    }

    /// <summary>
    /// The buttons granted on one object, comma-separated names.
    /// </summary>
    [Serializable]
    public class sbutton
    {
        public string objectname { get; set; }
        public string buttons { get; set; }
    }

    /// <summary>
    /// The fields and conditions granted on one object.
    /// </summary>
    [Serializable]
    public class sfield
    {
        public string objectname { get; set; }
        public string fields { get; set; }
        public string conditions { get; set; }
    }
}
