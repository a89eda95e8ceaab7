namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// How a filter condition's value is written into the filter's SQL.
    /// </summary>
    public enum ReportFieldTypeEnum
    {
        INT_FIELD,
        BOOL_FIELD,
        DECIMAL_FIELD,
        VARCHAR_FILED,
        SQL_FILED,
        DATETIME_FILED
    }
}
