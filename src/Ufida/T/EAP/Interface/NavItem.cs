using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A menu item of a navigation tab (Sys_NavItem); IdMenu is the tab's name.
    /// </summary>
    [Serializable]
    public class NavItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int Ldefault { get; set; }
        public string IdMenu { get; set; }
        public int Popup { get; set; }
        public bool Visible { get; set; }
        public string ClassName { get; set; }
        public string Dll { get; set; }
    }
}
