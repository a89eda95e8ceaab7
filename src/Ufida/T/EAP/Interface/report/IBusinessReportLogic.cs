using System.Collections;

namespace Ufida.T.EAP.Interface.report
{
    /// <summary>
    /// The logic of one report, in a DLL under the server's server/ folder that the catalogue
    /// names; it needs a public constructor without parameters.
    /// </summary>
    public interface IBusinessReportLogic
    {
        /// <summary>
        /// The names of the grid's columns.
        /// </summary>
        IList GetGridBodyFieldName();

        /// <summary>
        /// The grid's rows, each an ArrayList, for the filter (an SQL condition, or null) and
        /// the names of the fields to group by.
        /// </summary>
        IList GetGridBodyFieldValue(string filterSql, IList groupFieldList);

        IList GetGridHeaderValue();
        IList GetGridFooterValue();
    }
}
