/*
 * Declares the list queries of business objects. The find, findTable, findBatchFirst, findBatch
 * and findBatchFirstInSession queries each come in three overloads: the whole object, a paraWhere
 * string, or an IList of fieldData. find returns an IList and findTable returns a DataTable. The
 * batch queries take a pageSize: findBatchFirst returns an object[], findBatch returns an IList
 * for a given page, and the InSession forms also take a sessionid.
 */
using System.Collections;
using System.Data;
using Ufida.T.EAP.Data;

namespace Ufida.T.EAP.Interface
{
    public interface ICommonFindListService
    {
        /// <summary>
        /// findTree and findTreeNew both take only the object name and both return an IList.
        /// </summary>
        IList findTree(string objectName);
        IList findTreeNew(string objectName);
        DataTable findTable(string objectName);
        DataTable findTable(string objectName, string paraWhere);
        DataTable findTable(string objectName, IList fieldData);
        IList find(string objectName);
        IList find(string objectName, string paraWhere);
        IList find(string objectName, IList fieldData);
        IList findAll(string objectName, string paraWhere);
        object[] findBatchFirst(string objectName, int pageSize);
        object[] findBatchFirst(string objectName, string paraWhere, int pageSize);
        object[] findBatchFirst(string objectName, IList fieldData, int pageSize);
        IList findBatch(string objectName, int page, int pageSize);
        IList findBatch(string objectName, string paraWhere, int page, int pageSize);
        IList findBatch(string objectName, IList fieldData, int page, int pageSize);
        object[] findBatchFirstInSession(string sessionid, string objectName, int pageSize);
        object[] findBatchFirstInSession(string sessionid, string objectName, string paraWhere, int pageSize);
        object[] findBatchFirstInSession(string sessionid, string objectName, IList fieldData, int pageSize);
        /// <summary>
        /// This takes no object or condition, only the sessionid and a page, and like
        /// findBatchFirstInSession it returns an object[].
        /// </summary>
        object[] findBatchBySession(string sessionid, int page);
        string GetListSql(string objectName, string strwhere);
        IList findCustomersByGroupID(string groupid);
        string getUserCondition(string objectName, string userID);
        /// <summary>
        /// The relation queries take the object and the related object, then an idObject, a where
        /// string, or both an idObject and a filter. findRelationDataTable returns a UFDataTable
        /// instead of an IList.
        /// </summary>
        IList findRelationData(string objectName, string relationObject, string idObject);
        UFDataTable findRelationDataTable(string objectName, string relationObject, string idObject);
        IList findRelationDataBySql(string objectName, string relationObject, string where);
        IList findRelationDataSQl(string objectName, string relationObject, string idObject, string filter);
    }
}
