using System.Collections;
using Ufida.T.EAP.Dal;

namespace Ufida.T.EAP.Interface.report
{
    /// <summary>
    /// The report catalogue, the saved queries of its users, and the running of a report.
    /// </summary>
    public interface ICommonReportService
    {
        IList GetReportIndex();
        IList GetReportIndex(string paraGroupCode, string paraUserID);
        IList GetReportCustomIndex();
        IList GetReportBodyData(string paraDll, string paraClass, IList paraFilterList, IList paraFieldList);
        bool UpdateQueryIndex(IList paraList);
        bool CreateQueryIndex(IList paraList);
        bool DeleteQueryIndex(string id);
        DBInfo getConnectStr(string dbName);
        IList GetReportHeaderData();
        IList GetReportFooterData();
        IList GetFieldDataInfo(string paraGroupCode);
    }
}
