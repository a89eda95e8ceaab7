/*
 * A serializable shortcut link: its id, name, address and icon, and the name of the user it
 * belongs to.
 */
using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A shortcut link (Sys_Link).
    /// </summary>
    [Serializable]
    public class Link
    {
        public string ID { get; set; }
        public string LinkName { get; set; }
        public string Address { get; set; }
        public string Icon { get; set; }
        public string UserName { get; set; }
    }
}
