using System;

namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// A saved query of a report (Sys_ReportQueryIndex); IsFirstShow and IsDefault are "Y" or
    /// "N". Without IdTemplate, CreateQueryIndex updates the query instead of adding it.
    /// </summary>
    [Serializable]
    public class ReportQueryIndexVO
    {
        private string id;
        private string idUser;
        private string idTemplate;
        private string title;
        private string isFirstShow;
        private string isDefault;

        public string ID { get { return id; } set { id = value; } }
        public string IdUser { get { return idUser; } set { idUser = value; } }
        public string IdTemplate { get { return idTemplate; } set { idTemplate = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string IsFirstShow { get { return isFirstShow; } set { isFirstShow = value; } }
        public string IsDefault { get { return isDefault; } set { isDefault = value; } }
    }
}
