using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A button of a user's own toolbar (sys_usertoolbar).
    /// </summary>
    [Serializable]
    public class UserToolbar
    {
        public string ButtonName { get; set; }
        public string ToolBarName { get; set; }
        public string MenuName { get; set; }
        public int lPos { get; set; }
        public bool Visible { get; set; }
        public string Text { get; set; }
    }
}
