using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// An entry of the top menu (Sys_TopMenu) or of a shortcut menu (Sys_ShortCutMenu).
    /// </summary>
    [Serializable]
    public class TMenuItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Parent { get; set; }
        public int Level { get; set; }
        public int LPos { get; set; }
        public string ShortcutKey { get; set; }
        public string Dll { get; set; }
        public string Classname { get; set; }
    }
}
