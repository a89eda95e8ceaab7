/*
 * A serializable navigation tab; NavItem repeats these fields and adds IdMenu, which holds a tab's
 * Name.
 */
using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A navigation tab (Sys_Nav).
    /// </summary>
    [Serializable]
    public class Nav
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int Ldefault { get; set; }
        public string ClassName { get; set; }
        public string Dll { get; set; }
    }
}
