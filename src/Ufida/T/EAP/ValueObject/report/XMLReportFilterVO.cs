using System;

namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// One condition of a report's filter: FiledName FieldSymbol FieldValue, joined to the
    /// condition before it by LinkSymbol (and, or).
    /// </summary>
    [Serializable]
    public class XMLReportFilterVO
    {
        private string linkSymbol;
        private ReportFieldTypeEnum fieldType;
        private string filedName;
        private string fieldSymbol;
        private string fieldValue;

        public string LinkSymbol { get { return linkSymbol; } set { linkSymbol = value; } }
        public ReportFieldTypeEnum FieldType { get { return fieldType; } set { fieldType = value; } }
        public string FiledName { get { return filedName; } set { filedName = value; } }
        public string FieldSymbol { get { return fieldSymbol; } set { fieldSymbol = value; } }
        public string FieldValue { get { return fieldValue; } set { fieldValue = value; } }
    }
}
