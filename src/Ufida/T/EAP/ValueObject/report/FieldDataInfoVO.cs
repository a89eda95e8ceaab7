/*
 * A serializable field of a report filter: its name, title, SQL text and kind.
 */
using System;

namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// A field that a report group's filter offers (files/QueryXML/ReportFieldInfoConfig.xml).
    /// </summary>
    [Serializable]
    public class FieldDataInfoVO
    {
        private string fieldName;
        private string fieldTitle;
        private string fieldSQL;
        /// <summary>
        /// A kind never set reads as TEXT, the enum's first member.
        /// </summary>
        private ColTypeEnum fieldType;

        public string FieldName { get { return fieldName; } set { fieldName = value; } }
        public string FieldTitle { get { return fieldTitle; } set { fieldTitle = value; } }
        public string FieldSQL { get { return fieldSQL; } set { fieldSQL = value; } }
        public ColTypeEnum FieldType { get { return fieldType; } set { fieldType = value; } }
    }
}
