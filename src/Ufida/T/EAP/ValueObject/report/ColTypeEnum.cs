namespace Ufida.T.EAP.ValueObject.report
{
    /// <summary>
    /// The kind of a filter field: free text, one of an enumeration, or a reference.
    /// </summary>
    public enum ColTypeEnum
    {
        TEXT,
        ENUM,
        REF
    }
}
