using System;

namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// A field of a report's grid; the report groups by the fields with EnableGroup.
    /// </summary>
    [Serializable]
    public class XMLReportFieldVO
    {
        private string name;
        private bool enableGroup;

        public string Name { get { return name; } set { name = value; } }
        public bool EnableGroup { get { return enableGroup; } set { enableGroup = value; } }
    }
}
