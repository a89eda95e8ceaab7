/*
 * A serializable catalogue entry for one report: its id, name, title and group code, two DLL and
 * class pairs, and the list of saved queries its user sees.
 */
using System;
using System.Collections;

namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// A report of the catalogue (Sys_ReportTemplateIndex): the DLL and class of its logic, and
    /// the saved queries (ReportQueryIndexVO) that its user sees.
    /// </summary>
    [Serializable]
    public class ReportTemplateIndexVO
    {
        private string id;
        private string name;
        private string title;
        private string groupCode;
        /// <summary>
        /// Together with className, this gives a DLL and class of the kind that
        /// ICommonReportService.GetReportBodyData takes as paraDll and paraClass.
        /// </summary>
        private string dllName;
        private string className;
        private string filterDllName;
        private string filterClassName;
        /// <summary>
        /// An untyped IList that stays null until it is set, so a reader must check it before
        /// iterating.
        /// </summary>
        private IList queryIndex;

        public string ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string GroupCode { get { return groupCode; } set { groupCode = value; } }
        public string DllName { get { return dllName; } set { dllName = value; } }
        public string ClassName { get { return className; } set { className = value; } }
        public string FilterDllName { get { return filterDllName; } set { filterDllName = value; } }
        public string FilterClassName { get { return filterClassName; } set { filterClassName = value; } }
        public IList QueryIndex { get { return queryIndex; } set { queryIndex = value; } }
    }
}
