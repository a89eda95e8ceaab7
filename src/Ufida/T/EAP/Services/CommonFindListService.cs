/*
 * Builds and runs list queries over business objects whose table and columns come from object
 * metadata, returning rows as lists, DataTables or page slices. Most public find methods either
 * take a raw where text or turn name/value pairs into LIKE conditions, then pass it to GetListSql,
 * which picks the user's list-view columns, adds joins for reference columns and adds the user's
 * data-permission condition. The SQL then goes to the database session returned by
 * DBSessionFactory, either directly or through excuteListSql, which wraps DatabaseError in
 * ServiceError. The findBatchFirstInSession overloads load every row, return the first page and
 * park the later pages in the user session, where findBatchBySession collects each one once. The
 * remaining methods build a creator-based condition from Sys_userdata, or select rows of a related
 * object that point at a given id.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.CommonService.Util;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Util;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Data;


namespace Ufida.T.EAP.Services
{
	/**
	 * 通用查询服务,用于处理各种简单查询.
	 * Service的行为不和界面打交道,不用考虑界面显示
	 */
	internal class CommonFindListService : ICommonFindListService
    {
        /// <summary>
        /// Logger used only by the findRelationData family to warn about failed queries before
        /// rethrowing.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("CommonFindListService");

        /// <summary>
        /// Doubles every single quote so a value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null is returned as null rather than turned into an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // 调用者的条件括为一项，数据权限条件不被其中的 or 绕过；条件后的 order by 留在括号外
        private static string WhereTerm(string strwhere)
        {
            // The last "order by" counts as a trailing sort only when no ')' follows it. Example:
            // "a=1 or b=2 order by code" becomes "(a=1 or b=2 ) order by code", while "id in
            // (select id from t order by id)" has a ')' after it, so the whole text is wrapped.
            // Matching is case-sensitive, so "ORDER BY" is not found and the whole text is
            // wrapped.
            int order = strwhere.LastIndexOf("order by");
            if (order == -1 || strwhere.IndexOf(')', order) != -1)
                return "(" + strwhere + ")";
            return "(" + strwhere.Substring(0, order) + ") " + strwhere.Substring(order);
        }

        #region 代码区域-通过对象内容查询对象-

        /// <summary>
        ///  用于得到树型对象结果集(查询name,id,pathid三列)
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findTree(string objectName)
        {
            // Reads the whole main table of the object as name, id and pathid rows sorted by
            // pathid, with no list-view columns and no data-permission condition, unlike the
            // GetListSql-based methods.
            BusinessObjectService service = new BusinessObjectService();
            ObjectAttr obj = service.getObjectByName(objectName);
            String sObject = obj.MainTable;
            UserSession session = SessionManager.getSession();
            string sql = "select name,id,pathid from " + sObject + " order by pathid";
            IList list = DBSessionFactory.getDBSession().find(sql);
            return list;
        }
        /// <summary>
        /// 获取树型对象
        /// </summary>
        public IList findTreeNew(string objectName)
        {
            // Same query as findTree with the isLeaf column added; rows still come back sorted by
            // pathid.
            BusinessObjectService service = new BusinessObjectService();
            ObjectAttr obj = service.getObjectByName(objectName);
            String sObject = obj.MainTable;
            UserSession session = SessionManager.getSession();
            string sql = "select name,id,pathid,isLeaf from " + sObject + " order by pathid";
            IList list = DBSessionFactory.getDBSession().find(sql);
            return list;
        }
        /// <summary>
        /// 查询条件为空,则查询所有列表
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public DataTable findTable(string objectName)
        {
            // Passes an empty condition to GetListSql, so the rows are limited only by the user's
            // data-permission condition; the result is a DataTable from the database session.
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, "");
            return getTable(select, objectName);
        }
        /// <summary>
        /// 查询某条件的列表结果，paraWhere为空返回null
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public DataTable findTable(string objectName, string paraWhere)
        {
            // A null or whitespace-only condition returns null instead of every row; callers that
            // want all rows use the one-argument overload. A non-empty paraWhere is raw SQL text
            // placed after "where" or "and".
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, paraWhere);
            return getTable(select, objectName);
        }
        /// <summary>
        /// 查询某条件的列表结果，paraWhere为空返回null 
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList find(string objectName, string paraWhere)
        {
            // Same checks and SQL as findTable(objectName, paraWhere), but the rows come back as
            // an IList through excuteListSql, which adds timing output and ServiceError wrapping.
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, paraWhere);
            IList list = null;
            list = excuteListSql(select, objectName);
            return list;
        }


        //查询某条件的列表结果，paraWhere为空返回null 
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirst(string objectName, string paraWhere, int pageSize)
        {
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, paraWhere);
            object[] list = null;
            try
            {
                // Paging is left to the database session's findBatchFirst with the given page
                // size, so the shape of the returned array is set there.
                list = DBSessionFactory.getDBSession().findBatchFirst(select, pageSize);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }

        //分页查询某条件的列表结果，paraWhere为空返回null 
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findBatch(string objectName, string paraWhere, int page, int pageSize)
        {
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, paraWhere);
            IList list = null;
            try
            {
                // The page number and size pass through unchanged to the session's findBatch;
                // numbering and bounds are handled there.
                list = DBSessionFactory.getDBSession().findBatch(select, page, pageSize);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatch error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }

        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirstInSession(string sessionid, string objectName, string paraWhere, int pageSize)
        {
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSql(objectName, paraWhere);
            // The result always has two slots: the total row count at index 0 and the rows to show
            // now at index 1.
            object[] list = new object[2];

            try
            {
                // The whole result set is loaded into memory and cast to ArrayList; if find
                // returns another IList type, the cast throws and the general catch rethrows it.
                ArrayList allList = (ArrayList)DBSessionFactory.getDBSession().find(select);
                if (pageSize < allList.Count)
                {
                    UserSession session = SessionManager.getSession();
                    // Worked example with 25 rows and pageSize 10: pageNum is 25/10 = 2, yu is 5,
                    // so pageNum becomes 3. Rows 0-9 are returned, rows 10-19 are stored under
                    // sessionid_1 and rows 20-24 under sessionid_2. With 20 rows, yu is 0 and
                    // pageNum stays 2, the loop does nothing, and rows 10-19 go to sessionid_1 as
                    // the last page. A pageSize of 0 throws DivideByZeroException here.
                    int pageNum = allList.Count / pageSize;
                    int yu = allList.Count % pageSize;
                    if (yu > 0)
                        pageNum++;
                    IList firstPage = allList.GetRange(0, pageSize);//开始
                    // Fills only the middle pages, 1 to pageNum-2. Page 0 is returned directly and
                    // is never stored, and the last page is stored after the loop because it may
                    // be shorter than pageSize.
                    for (int i = 1; i < pageNum - 1; i++)
                    {
                        IList page = allList.GetRange(i * pageSize, pageSize);
                        session.setAttribute(sessionid + "_" + i, page);
                    }
                    // Takes yu rows when the count is not a multiple of pageSize, otherwise a full
                    // page; the start (pageNum-1)*pageSize is always inside the list because
                    // pageNum was rounded up.
                    IList lastPage = allList.GetRange((pageNum - 1) * pageSize, yu > 0 ? yu : pageSize);//结尾
                    session.setAttribute(sessionid + "_" + (pageNum - 1), lastPage);
                    list[0] = allList.Count;
                    list[1] = firstPage;
                    return list;
                }
                else
                {
                    // When every row fits on one page (count less than or equal to pageSize),
                    // nothing is stored in the session and the full list is returned as the page,
                    // including an empty list.
                    list[0] = allList.Count;
                    list[1] = allList;
                    return list;
                }
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {
                throw e;
            }
            
        }



        /// <summary>
        /// Fetches a page parked by a findBatchFirstInSession call using the same sessionid. Page 0
        /// is never stored, so asking for it returns null.
        /// </summary>
        public object[] findBatchBySession(string sessionid, int page)
        {
            UserSession session = SessionManager.getSession();
            string skey = sessionid + "_" + page;
            IList list = (IList)session.getAttribute(skey);
            if (list != null)
            {
                // The entry is removed once read, so each stored page can be fetched only once; a
                // second request for the same page returns null.
                session.removeAttribute(skey);
                object[] obj = new object[2];
                obj[0] = page;
                obj[1] = list;
                return obj;
            }
            return null;
        }
        /// <summary>
        /// 按所有字段查询
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findAll(string objectName, string paraWhere)
        {
            // Unlike find, this builds the SQL from every field of the object rather than the
            // user's list view, via GetListSqlByAllField.
            if (paraWhere == null || paraWhere.Trim().Length == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            string select = GetListSqlByAllField(objectName, paraWhere);
            IList list = null;
            list = excuteListSql(select, objectName);
            return list;
        }


        /// <summary>
        /// 按条件字段值查询(模糊匹配)
        /// </summary>
        /// <param name="objectName">对象名称</param>
        /// <param name="fieldData">条件值:第一个条件定义为字段名,第二条件定义为字段值</param>
        /// <returns>对象数组</returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList find(string objectName, IList fieldData)
        {
            // fieldData holds ArrayList entries of [field name, value]; a null or empty list
            // returns null rather than every row.
            if (fieldData == null || fieldData.Count == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            String sWhere = "";
            // The object's full field definitions let the loop check each requested name and read
            // its type to choose the comparison.
            Field[] fields = FieldHelper.getAllFieldByObject(objectName);
            for (int k = 0; k < fieldData.Count; k++)
            {
                ArrayList fieldval = (ArrayList)fieldData[k];
                foreach (Field field in fields)
                {
                    // Names are matched case-insensitively, but the SQL uses the name as the
                    // caller wrote it. Entries that match no field are skipped, so if none match,
                    // sWhere stays empty and GetListSql returns every permitted row.
                    if (fieldval[0].ToString().ToLower().Equals(field.Name.ToLower()))
                    {
                        if (sWhere != "")
                            sWhere += " and ";
                        // Money, Int, Double and Bool columns are cast to nvarchar(200) so they
                        // can be compared with LIKE, matching any value whose text contains the
                        // input; for example 12 matches 112 and 120.
                        if (field.Type.Equals("Money") || field.Type.Equals("Int") || field.Type.Equals("Double") || field.Type.Equals("Bool"))
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                // A null or empty value means the column must be null, not a
                                // match-anything pattern.
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                // Builds, for example, " cast( T.amount as nvarchar(200)) like
                                // '%12%'" where T is the main table; only the value is
                                // quote-escaped.
                                sWhere += " cast( " + sObject + "." + fieldval[0].ToString() + " as nvarchar(200)) like '%" + SqlEscape(fieldval[1].ToString()) + "%'"; 
                            }
                        }
                        else
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                // Text and other columns match by substring: value A1 on code
                                // gives T.code like '%A1%'; conditions are joined with " and ".
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        // Stops at the first matching field definition, so each entry adds at most
                        // one condition.
                        break;
                    }
                }

            }
            // The built condition goes through GetListSql like a caller's raw where text, so the
            // data-permission condition still applies.
            string select = GetListSql(objectName, sWhere);

            IList list = null;
            list = excuteListSql(select, objectName);
            return list;
        }
        /// <summary>
        /// 按条件字段值查询(模糊匹配)
        /// </summary>
        /// <param name="objectName">对象名称</param>
        /// <param name="fieldData">条件值:第一个条件定义为字段名,第二条件定义为字段值</param>
        /// <returns>对象数组</returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public DataTable findTable(string objectName, IList fieldData)
        {
            // Builds the same LIKE and IS NULL conditions as find(objectName, fieldData),
            // including the nvarchar cast for numeric types, but returns a DataTable.
            if (fieldData == null || fieldData.Count == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            String sWhere = "";
            Field[] fields = FieldHelper.getAllFieldByObject(objectName);
            for (int k = 0; k < fieldData.Count; k++)
            {
                ArrayList fieldval = (ArrayList)fieldData[k];
                foreach (Field field in fields)
                {
                    if (fieldval[0].ToString().ToLower().Equals(field.Name.ToLower()))
                    {
                        if (sWhere != "")
                            sWhere += " and ";
                        if (field.Type.Equals("Money") || field.Type.Equals("Int") || field.Type.Equals("Double") || field.Type.Equals("Bool"))
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += " cast( " + sObject + "." + fieldval[0].ToString() + " as nvarchar(200)) like '%" + SqlEscape(fieldval[1].ToString()) + "%'"; 
                            }
                        }
                        else
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        break;
                    }
                }

            }
            string select = GetListSql(objectName, sWhere);

            return getTable(select, objectName);
        }


        /// <summary>
        /// 按条件字段值查询(模糊匹配)
        /// </summary>
        /// <param name="objectName">对象名称</param>
        /// <param name="fieldData">查询条件对象数组条件值:第一个条件定义为字段名,第二条件定义为字段值</param>
        /// <returns>对象数组</returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirst(string objectName, IList fieldData, int pageSize)
        {
            if (fieldData == null || fieldData.Count == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            String sWhere = "";
            Field[] fields = FieldHelper.getAllFieldByObject(objectName);
            for (int k = 0; k < fieldData.Count; k++)
            {
                ArrayList fieldval = (ArrayList)fieldData[k];
                foreach (Field field in fields)
                {
                    if (fieldval[0].ToString().ToLower().Equals(field.Name.ToLower()))
                    {
                        if (sWhere != "")
                            sWhere += " and ";
                        // In this overload both branches produce the same plain LIKE, so numeric
                        // columns are compared without the nvarchar cast used by find and
                        // findTable.
                        if (field.Type.Equals("Money") || field.Type.Equals("Int") || field.Type.Equals("Double") || field.Type.Equals("Bool"))
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        else
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        break;
                    }
                }

            }
            string select = GetListSql(objectName, sWhere);

            object[] list = null;
            try
            {
                // The built condition is then paged by the session's findBatchFirst, as in the
                // string-condition overload.
                list = DBSessionFactory.getDBSession().findBatchFirst(select, pageSize);

            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }


        /// <summary>
        /// 按条件字段值查询(模糊匹配)
        /// </summary>
        /// <param name="sessionid">session的key</param>
        /// <param name="objectName">对象名称</param>
        /// <param name="fieldData">查询条件对象数组条件值:第一个条件定义为字段名,第二条件定义为字段值</param>
        /// <returns>对象数组</returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirstInSession(string sessionid, string objectName, IList fieldData, int pageSize)
        {
            // Builds conditions from name/value pairs like findBatchFirst(objectName, fieldData,
            // pageSize), then parks the pages in the session in the same way as the
            // string-condition overload.
            if (fieldData == null || fieldData.Count == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            String sWhere = "";
            Field[] fields = FieldHelper.getAllFieldByObject(objectName);
            for (int k = 0; k < fieldData.Count; k++)
            {
                ArrayList fieldval = (ArrayList)fieldData[k];
                foreach (Field field in fields)
                {
                    if (fieldval[0].ToString().ToLower().Equals(field.Name.ToLower()))
                    {
                        if (sWhere != "")
                            sWhere += " and ";
                        if (field.Type.Equals("Money") || field.Type.Equals("Int") || field.Type.Equals("Double") || field.Type.Equals("Bool"))
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        else
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        break;
                    }
                }

            }
            string select = GetListSql(objectName, sWhere);
            object[] list = new object[2];
            try
            {
                // From here on the paging is the same as the string overload: count at index 0,
                // first page at index 1, and pages 1..pageNum-1 stored under sessionid_i for
                // findBatchBySession.
                ArrayList allList = (ArrayList)DBSessionFactory.getDBSession().find(select);
                if (pageSize < allList.Count)
                {
                    UserSession session = SessionManager.getSession();
                    int pageNum = allList.Count / pageSize;
                    int yu = allList.Count % pageSize;
                    if (yu > 0)
                        pageNum++;
                    IList firstPage = allList.GetRange(0, pageSize);//开始
                    for (int i = 1; i < pageNum - 1; i++)
                    {
                        IList page = allList.GetRange(i * pageSize, pageSize);
                        session.setAttribute(sessionid + "_" + i, page);
                    }
                    IList lastPage = allList.GetRange((pageNum - 1) * pageSize, yu > 0 ? yu : pageSize);//结尾
                    session.setAttribute(sessionid + "_" + (pageNum - 1), lastPage);
                    list[0] = allList.Count;
                    list[1] = firstPage;
                    return list;
                }
                else
                {
                    list[0] = allList.Count;
                    list[1] = allList;
                    return list;
                }
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

                throw e;
            }
        }
        /// <summary>
        /// 按条件字段值查询(模糊匹配)
        /// </summary>
        /// <param name="objectName">对象名称</param>
        /// <param name="fieldData">条件值:第一个条件定义为字段名,第二条件定义为字段值</param>
        /// <returns>对象数组</returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findBatch(string objectName, IList fieldData, int page, int pageSize)
        {
            // Builds the same plain LIKE conditions as the other batch overloads and fetches one
            // page through the session's findBatch.
            if (fieldData == null || fieldData.Count == 0)
                return null;
            ObjectAttr obj = new BusinessObjectService().getObjectByName(objectName);
            String sObject = obj.MainTable;
            String sWhere = "";
            Field[] fields = FieldHelper.getAllFieldByObject(objectName);
            for (int k = 0; k < fieldData.Count; k++)
            {
                ArrayList fieldval = (ArrayList)fieldData[k];
                foreach (Field field in fields)
                {
                    if (fieldval[0].ToString().ToLower().Equals(field.Name.ToLower()))
                    {
                        if (sWhere != "")
                            sWhere += " and ";
                        if (field.Type.Equals("Money") || field.Type.Equals("Int") || field.Type.Equals("Double") || field.Type.Equals("Bool"))
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        else
                        {
                            if (fieldval[1] == null || fieldval[1].ToString().Length == 0)
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " is null";
                            }
                            else
                            {
                                sWhere += sObject + "." + fieldval[0].ToString() + " like '%" + SqlEscape(fieldval[1].ToString()) + "%'";
                            }
                        }
                        break;
                    }
                }

            }
            IList list = null;
            string select = GetListSql(objectName, sWhere);
            try
            {
                list = DBSessionFactory.getDBSession().findBatch(select, page, pageSize);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatch error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }

        /// <summary>
        /// 获得对象列表读取Sql
        /// </summary>
        public String GetListSql(string objectName, string strwhere)
        {
            // Builds the select used by most find methods: the user's list-view columns (or all
            // fields when the view is empty), joins for reference columns, the data-permission
            // condition, the caller's condition and a default sort on code.
            BusinessObjectService service = new BusinessObjectService();
            ObjectAttr obj = service.getObjectByName(objectName);
            String sObject = obj.MainTable;

            //得到用户视图栏目定义
            UserSession session = SessionManager.getSession();
            // Precondition: the session must hold a LoginUser under "user"; otherwise reading
            // UserID fails before any SQL is built.
            LoginUser user = (LoginUser)session.getAttribute("user");
            ListDataView lv = FieldHelper.getListViewColumn(objectName, null, user.UserID);
            Field[] fieldArray = lv.FieldArray;
            // An empty list view falls back to every field of the object, so a user without a
            // saved view still gets every column.
            if (fieldArray.Length == 0)
                fieldArray = FieldHelper.getAllFieldByObject(objectName);

            string endsql = "";

            //用于构成Select栏目
            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            // Any column named code (in any case) sets the fallback sort; it is used only if the
            // finished SQL has no "order by" of its own.
            foreach (Field theColumn in fieldArray)
            {
                //得到order by 字段
                if (theColumn.Name.ToLower() == "code")
                    endsql = "  order by  " + sObject + ".code ";

                if (theColumn.AssistantField)
                {
                    // Assistant fields are selected as an empty constant under their own name, so
                    // the column exists in the result without reading the table.
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    // Example: a Ref column idpartner whose RefDispField is name and whose linked
                    // table is Partner gets alias namePartner plus the TGuid.New32Guid output. It
                    // selects that alias's name column as nameidpartner and joins Partner on
                    // alias.id = Main.idpartner.
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(theColumn.RefDispField + theColumn.Name).Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    // The raw foreign-key values are gathered separately and appended after all
                    // other columns, so they always come last in the select list.
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("MulRef"))
                {
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    // Fun columns select the stored SQL expression in parentheses under the
                    // column's name; the expression is used as is.
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }
            selectColumn.Append(secondSelectColumn);
            // Drops the trailing comma; at least one column must have been emitted (MulRef fields
            // add none), since Remove on an empty builder throws.
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");


            string sql = "select  " + selectColumn + " from " + sObject + selectLeftJoin;
            //处理数据权限
            object IsAdmin = session.getAttribute("admin");
            // Non-admin means the "admin" session attribute is missing or false; a value that is
            // not a Boolean makes the cast throw.
            if (IsAdmin == null || !((Boolean)session.getAttribute("admin")))
            {
                string dataPowerWhere = UserDataPower.GetListViewWhere(objectName);
                if (dataPowerWhere != null && dataPowerWhere.Trim().Length != 0)
                {
                    // With a permission condition, the caller's condition is added with "and" and
                    // wrapped by WhereTerm, so an "or" inside it cannot widen the permitted rows.
                    sql = sql + "   where   " + dataPowerWhere;
                    if (strwhere != null && strwhere != "")
                        sql = sql + " and " + WhereTerm(strwhere) + " ";
                }
                else
                {
                    // Without a permission condition, or for admins, the caller's text follows
                    // "where" unwrapped and may include its own "order by".
                    if (strwhere != null && strwhere != "")
                        sql = sql + " where " + strwhere + " ";
                }
            }
            else
            {
                if (strwhere != null && strwhere != "")
                    sql = sql + " where " + strwhere + " ";
            }

            // The default sort is added only when no lowercase "order by" appears anywhere in the
            // SQL, including inside the caller's condition or a Fun expression.
            if (sql.IndexOf("order by") == -1)
                sql += endsql;

            return sql;

        }
        /// <summary>
        /// 获得对象列表读取Sql
        /// </summary>
        private String GetListSqlByAllField(string objectName, string strwhere)
        {
            BusinessObjectService service = new BusinessObjectService();
            ObjectAttr obj = service.getObjectByName(objectName);
            String sObject = obj.MainTable;

            //得到用户视图栏目定义
            UserSession session = SessionManager.getSession();
            LoginUser user = (LoginUser)session.getAttribute("user");
            // Always uses every field of the object, ignoring the user's list view; the session
            // user is read but the columns do not depend on it.
            Field[] fieldArray = FieldHelper.getAllFieldByObject(objectName);

            //用于构成Select栏目
            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            // endsql is never assigned in this method, so no default code sort is added here.
            string endsql = "";
            foreach (Field theColumn in fieldArray)
            {
                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(theColumn.RefDispField + theColumn.Name).Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("MulRef"))
                {
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");


            string sql = "select  " + selectColumn + " from " + sObject + selectLeftJoin;
            //处理数据权限
            object IsAdmin = session.getAttribute("admin");
            if (IsAdmin == null || !((Boolean)session.getAttribute("admin")))
            {
                String strWhere = UserDataPower.GetListViewWhere(objectName);
                // A permission condition is added after "where"; otherwise "1=1" gives the later
                // "and" clause a where to attach to.
                if (strWhere != "")
                    sql = sql + "    where    " + strWhere;
                else
                    sql += "    where    1=1 ";
            }
            else
            {
                // Admins get the same "where 1=1" anchor, so the caller's condition below always
                // joins with "and".
                sql += " where 1=1 ";
            }

            // Any caller condition is wrapped by WhereTerm so it stays a single term next to the
            // permission condition, with any trailing "order by" kept outside the parentheses.
            if (strwhere != null && strwhere != "")
                sql = sql + " and " + WhereTerm(strwhere) + " ";

            if (sql.IndexOf("order by") == 0)
                sql += endsql;

            return sql;

        }


        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        private DataTable getTable(string select, string objectName)
        {
            // Runs the select as a DataTable through the current database session without extra
            // error wrapping.
            return DBSessionFactory.getDBSession().findDataTable(select);
        }
        /// <summary>
        /// Runs a select as an IList and writes the elapsed time to the console; DatabaseError is
        /// rethrown as ServiceError tagged with the object name.
        /// </summary>
        private IList excuteListSql(string paraSql, string objectName)
        {
            IList list = null;
            try
            {
                // Milliseconds since 1970 from local DateTime ticks; only the difference t2 is
                // printed, so the time-zone offset cancels out.
                long t1 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond;
                list = DBSessionFactory.getDBSession().find(paraSql);
                long t2 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond - t1;
                Console.WriteLine("dbSearch use:" + t2);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.find error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }

        #endregion


        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findCustomersByGroupID(string groupid)
        {
            // Times the whole build-and-run for the customer group query and prints it, on top of
            // the database timing printed by excuteListSql.
            long t1 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond;
            // The object name "Customer" is fixed, so the columns and permission condition come
            // from the Customer object's metadata.
            string select = GetCustomerListSql("Customer", groupid);
            IList list = excuteListSql(select, "Customer");
            long t2 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond - t1;
            Console.WriteLine("service find use:" + t2);
            return list;
        }
        private String GetCustomerListSql(string objectName, string groupid)
        {
            BusinessObjectService service = new BusinessObjectService();
            ObjectAttr obj = service.getObjectByName(objectName);
            String sObject = obj.MainTable;

            //得到用户视图栏目定义
            UserSession session = SessionManager.getSession();
            LoginUser user = (LoginUser)session.getAttribute("user");
            // Column selection, Ref joins and the code sort are built the same way as in
            // GetListSql; only the group joins and the group condition differ.
            ListDataView lv = FieldHelper.getListViewColumn(objectName, null, user.UserID);
            Field[] fieldArray = lv.FieldArray;
            if (fieldArray.Length == 0)
                fieldArray = FieldHelper.getAllFieldByObject(objectName);

            string endsql = "";

            //用于构成Select栏目
            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            foreach (Field theColumn in fieldArray)
            {
                //得到order by 字段
                if (theColumn.Name.ToLower() == "code")
                    endsql = "  order by  " + sObject + ".code ";

                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(theColumn.RefDispField + theColumn.Name).Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("MulRef"))
                {
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");

            // Adds joins from each customer to its group assignments and groups so the group's
            // pathID can be filtered; a customer assigned to several matching groups appears once
            // per assignment.
            selectLeftJoin.Append(" left join crm_customerGroupAssign cga_0006 on cga_0006.idcustomer="+sObject+".id left join crm_customerGroup cg_009 on cg_009.id=cga_0006.idcustomergroup ");

            var sql = "select  " + selectColumn + " from " + sObject + selectLeftJoin;
            // Matches groups whose pathID starts with groupid; for example 0001 matches 0001 and
            // 00010002. The id is quote-escaped, and an empty id matches every group with a
            // pathID.
            var strwhere = " cg_009.pathID like '" + SqlEscape(groupid) + "%' ";
            //处理数据权限
            object IsAdmin = session.getAttribute("admin");
            // Same admin and permission branching as GetListSql, except the group condition is
            // added with "and" as is, with no WhereTerm wrapping.
            if (IsAdmin == null || !((Boolean)session.getAttribute("admin")))
            {
                string dataPowerWhere = UserDataPower.GetListViewWhere(objectName);
                if (dataPowerWhere != null && dataPowerWhere.Trim().Length != 0)
                {
                    sql = sql + "   where   " + dataPowerWhere;
                    if (strwhere != null && strwhere != "")
                        sql = sql + " and " + strwhere + " ";
                }
                else
                {
                    if (strwhere != null && strwhere != "")
                        sql = sql + " where " + strwhere + " ";
                }
            }
            else
            {
                if (strwhere != null && strwhere != "")
                    sql = sql + " where " + strwhere + " ";
            }

            if (sql.IndexOf("order by") == -1)
                sql += endsql;

            return sql;

        }

        /// <summary>
        /// 查询条件为空,则查询所有列表
        /// </summary>
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList find(string objectName)
        {
            // Lists every permitted row of the object with list-view columns, printing the total
            // service time as well as the database time from excuteListSql.
            long t1 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond;
            string select = GetListSql(objectName, "");
            IList list = excuteListSql(select, objectName);
            long t2 = (DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / TimeSpan.TicksPerMillisecond - t1;
            Console.WriteLine("service find use:" + t2);
            return list;
        }

        //分页查询所有列表结果
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirst(string objectName, int pageSize)
        {
            // Same as the string-condition findBatchFirst, but with no condition and no early null
            // return, so every permitted row is paged.
            string select = GetListSql(objectName, "");
            object[] list = null;
            try
            {
                list = DBSessionFactory.getDBSession().findBatchFirst(select, pageSize);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }


        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public object[] findBatchFirstInSession(string sessionid, string objectName, int pageSize)
        {
            // Session paging over every permitted row: count at index 0, first page at index 1,
            // later pages stored under sessionid_1..sessionid_(pageNum-1).
            string select = GetListSql(objectName, "");
            object[] list = new object[2];

            try
            {
                ArrayList allList = (ArrayList)DBSessionFactory.getDBSession().find(select);
                if (pageSize < allList.Count)
                {
                    UserSession session = SessionManager.getSession();
                    int pageNum = allList.Count / pageSize;
                    int yu = allList.Count % pageSize;
                    if (yu > 0)
                        pageNum++;
                    IList firstPage = allList.GetRange(0, pageSize);//开始
                    for (int i = 1; i < pageNum - 1; i++)
                    {
                        IList page = allList.GetRange(i * pageSize, pageSize);
                        session.setAttribute(sessionid + "_" + i, page);
                    }
                    IList lastPage = allList.GetRange((pageNum - 1) * pageSize, yu > 0 ? yu : pageSize);//结尾
                    session.setAttribute(sessionid + "_" + (pageNum - 1), lastPage);
                    list[0] = allList.Count;
                    list[1] = firstPage;
                    return list;
                }
                else
                {
                    list[0] = allList.Count;
                    list[1] = allList;
                    return list;
                }
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatchFirst error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findBatch(string objectName, int page, int pageSize)
        {
            // Fetches one page of every permitted row through the session's findBatch.
            string select = GetListSql(objectName, "");
            IList list = null;
            try
            {
                list = DBSessionFactory.getDBSession().findBatch(select, page, pageSize);
            }
            catch (DatabaseError dbError)
            {
                ServiceError err = new ServiceError(objectName, "commonfindlistservice.findBatch error ", null, dbError);
                throw err;
            }
            catch (Exception e)
            {

            }
            return list;
        }



        #region 代码区域-数据安全控制模块-

        /// <summary>
        /// Builds a where clause limiting rows by the createdby column from the user's Sys_userdata
        /// rows; objectName does not affect the result.
        /// </summary>
        public string getUserCondition(string objectName, string userID)
        {
            string sql = "select data from Sys_userdata where userid='" + SqlEscape(userID) + "'";
            IList list = DBSessionFactory.getDBSession().find(sql);
            int lcv = 0;
            String where = " ";
            if (list.Count == 0)
            {
                // A user with no Sys_userdata rows gets " where 1=0 ", which matches no rows.
                return " where 1=0 ";
            }
            // Rows are checked in order and later matches replace earlier ones: "1" limits to the
            // user's own records, "2" to the users returned by GetMyUsers, and "3" returns an
            // empty string at once, meaning no limit.
            for (lcv = 0; lcv < list.Count; lcv++)
            {
                IList row = (IList)list[lcv];
                if (row[0].ToString() == "1")
                    where = " Where createdby='" + SqlEscape(userID) + "' ";
                if (row[0].ToString() == "2")
                {
                    // Turns a comma list into a quoted IN list: "a,b" becomes a','b, giving
                    // createdby in('a','b'); an empty list returns " where 1=0 ".
                    string usersid = this.GetMyUsers(userID).Replace(",", "','");
                    if (usersid == "")
                        return " where 1=0 ";
                    where = " Where createdby in('" + usersid + "')";
                }
                if (row[0].ToString() == "3")
                    return "";
            }
            return where;
        }

        /// <summary>
        /// Returns a comma-separated list of the ids of employees in every department where userid
        /// is a principal, or an empty string when there are none.
        /// </summary>
        private string GetMyUsers(String userid)
        {
            string sql = "SELECT CRM_Employee.id AS userid,CRM_Principal.idEmployee AS Principalid FROM CRM_Department INNER JOIN CRM_Employee ON  CRM_Department.id = CRM_Employee.idDepartment INNER JOIN CRM_Principal ON CRM_Department.id = CRM_Principal.idDepartment  WHERE CRM_Principal.idEmployee ='" + SqlEscape(userid) + "'";
            IList list = DBSessionFactory.getDBSession().find(sql);
            string usersID = "";
            if (list.Count == 0)
                return "";
            for (int lcv = 0; lcv < list.Count; lcv++)
            {
                IList row = (IList)list[lcv];
                // Each id is trimmed before it is added; the final trailing comma is removed
                // below, so two ids give "e1,e2".
                usersID = usersID + row[0].ToString().Trim() + ",";
            }
            if (usersID.Length > 0)
                usersID = usersID.Remove(usersID.Length - 1);
            return usersID;
        }

        #endregion
        #region 代码区域-查询相关对象数据或相关对象Sql串,构成树型数据返回
        /**
        * 用来查询相关对象返回树型列表结果
        * @param objectName 基础对象名称
        * @param relationObject 相关对象名称
        * @param idObject 相关项id
        * @return 相关对象记录列表
        */
        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public IList findRelationData(string objectName, string relationObject, string idObject)
        {
            //得到相关对象表名
            string sObject = new BusinessObjectService().getObjectByName(relationObject).MainTable;
            //得到相关对象字段列表
            UserSession session = SessionManager.getSession();
            // Reads the columns of the relation object's list view for the calling object; the
            // session must hold a LoginUser under "user".
            LoginUser user = (LoginUser)session.getAttribute("user");
            Field[] relationObjectField = FieldHelper.getListViewColumn(relationObject, objectName, user.UserID).FieldArray;
            //查询出相关对象定义的所有字段
            Field[] fields = new FieldService().getAllFieldByObject(relationObject);
            //遍历所有的字段,找出与查找对象关联的字段
            String linkName = null;
            // Finds the first field of the relation object whose LinkObject equals objectName,
            // ignoring case; that column ties related rows to idObject.
            foreach (Field field in fields)
            {
                if (field.LinkObject == null)
                    continue;
                if (objectName.ToLower() == field.LinkObject.ToLower())
                {
                    linkName = field.Name;
                    break;
                }
            }
            // No list-view columns means null, checked after the link search.
            if (relationObjectField.Length == 0)
                return null;

            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            foreach (Field theColumn in relationObjectField)
            {
                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    // Here every Ref display column is aliased " id ", not RefDispField plus Name
                    // as in GetListSql, so several Ref columns share that alias.
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(" id ").Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }//for
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");

            // A non-empty id is quote-escaped before it is placed inside the quoted comparison
            // below.
            if (idObject == null || idObject == "")
                idObject = "' + Null + '";
            else
                idObject = SqlEscape(idObject);

            String strWhere = "";
            // Without a link field no where clause is added, so every row of the relation table is
            // returned.
            if (linkName != null)
            {
                strWhere = "   where   " + sObject + "." + linkName + "='" + idObject + "'";
            }
            string select = "select  " + selectColumn + " from " + sObject + selectLeftJoin + strWhere;
            IList list = null;
            try
            {
                list = DBSessionFactory.getDBSession().find(select);
            }
            catch (DatabaseError err)
            {
                // Database errors are logged and rethrown as ServiceError with CoreFindError; any
                // other exception is wrapped in a plain Exception keeping the cause.
                log.Warn(err.Message);
                ServiceError error = new ServiceError(objectName, "相关对象出错", ErrorLibrary.CoreFindError, err);
                throw error;
            }
            catch (Exception e)
            {
                throw new Exception("FindListService.findRelationData Error", e);
            }
            return list;
        }

        [ServiceMethod(CompressionLevel = CompressionLevel.None)]
        public UFDataTable findRelationDataTable(string objectName, string relationObject, string idObject)
        {
                       //得到相关对象表名
            string sObject = new BusinessObjectService().getObjectByName(relationObject).MainTable;
            //得到相关对象字段列表
            UserSession session = SessionManager.getSession();
            // Unlike findRelationData, this uses every field of the relation object, not a list
            // view, and returns a UFDataTable from the session's search.
            LoginUser user = (LoginUser)session.getAttribute("user");
            
            //查询出相关对象定义的所有字段
            Field[] fields = new FieldService().getAllFieldByObject(relationObject);
            //遍历所有的字段,找出与查找对象关联的字段
            String linkName = null;
            foreach (Field field in fields)
            {
                if (field.LinkObject == null)
                    continue;
                if (objectName.ToLower() == field.LinkObject.ToLower())
                {
                    linkName = field.Name;
                    break;
                }
            }
            // No field definitions means null; this check comes after the link search.
            if (fields.Length == 0)
                return null;

            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            foreach (Field theColumn in fields)
            {
                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    // Ref columns add only the raw foreign-key column (placed last) and the join;
                    // no display column is selected, so the joined tables do not add result
                    // columns.
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }//for
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");

            if (idObject == null || idObject == "")
                idObject = "' + Null + '";
            else
                idObject = SqlEscape(idObject);

            String strWhere = "";
            if (linkName != null)
            {
                strWhere = "   where   " + sObject + "." + linkName + "='" + idObject + "'";
            }
            string select = "select  " + selectColumn + " from " + sObject + selectLeftJoin + strWhere;
            UFDataTable list = null;
            try
            {
                // Uses the session's search so the result comes back as a UFDataTable rather than
                // an IList.
                list = DBSessionFactory.getDBSession().search(select);
            }
            catch (DatabaseError err)
            {
                log.Warn(err.Message);
                ServiceError error = new ServiceError(objectName, "相关对象出错", ErrorLibrary.CoreFindError, err);
                throw error;
            }
            catch (Exception e)
            {
                throw new Exception("FindListService.findRelationData Error", e);
            }
            return list;
        }
        //根据sql where条件返回结果
        public IList findRelationDataBySql(string objectName, string relationObject, string where)
        {
            //得到相关对象表名
            string sObject = new BusinessObjectService().getObjectByName(relationObject).MainTable;
            //得到相关对象字段列表
            UserSession session = SessionManager.getSession();
            LoginUser user = (LoginUser)session.getAttribute("user");
            // Same column and join building as findRelationData, but the caller's where text
            // replaces the link-field comparison, and linkName is found but not used in the SQL.
            Field[] relationObjectField = FieldHelper.getListViewColumn(relationObject, objectName, user.UserID).FieldArray;
            //查询出相关对象定义的所有字段
            Field[] fields = new FieldService().getAllFieldByObject(relationObject);
            //遍历所有的字段,找出与查找对象关联的字段
            String linkName = null;
            foreach (Field field in fields)
            {
                if (field.LinkObject == null)
                    continue;
                if (objectName.ToLower() == field.LinkObject.ToLower())
                {
                    linkName = field.Name;
                    break;
                }
            }
            if (relationObjectField.Length == 0)
                return null;

            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            foreach (Field theColumn in relationObjectField)
            {
                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(" id ").Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }//for
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");

            where = "   where   " + where;
            string select = "select  " + selectColumn + " from " + sObject + selectLeftJoin + where;
            IList list = null;
            try
            {
                list = DBSessionFactory.getDBSession().find(select);
            }
            catch (DatabaseError err)
            {
                log.Warn(err.Message);
                ServiceError error = new ServiceError(objectName, "相关对象出错", ErrorLibrary.CoreFindError, err);
                throw error;
            }
            catch (Exception e)
            {
                // Both database and other errors are logged here before rethrowing, unlike
                // findRelationData, which logs only database errors.
                log.Warn(e.Message);
                throw new Exception("FindListService.findRelationData Error", e);
            }
            return list;
        }

        public IList findRelationDataSQl(string objectName, string relationObject, string idObject, string filter)
        {
            //得到相关对象表名
            string sObject = new BusinessObjectService().getObjectByName(relationObject).MainTable;
            //得到相关对象字段列表
            UserSession session = SessionManager.getSession();
            LoginUser user = (LoginUser)session.getAttribute("user");
            // Same as findRelationData, plus a caller filter appended to the link condition.
            Field[] relationObjectField = FieldHelper.getListViewColumn(relationObject, objectName, user.UserID).FieldArray;
            //查询出相关对象定义的所有字段
            Field[] fields = new FieldService().getAllFieldByObject(relationObject);
            //遍历所有的字段,找出与查找对象关联的字段
            String linkName = null;
            foreach (Field field in fields)
            {
                if (field.LinkObject == null)
                    continue;
                if (objectName.ToLower() == field.LinkObject.ToLower())
                {
                    linkName = field.Name;
                    break;
                }
            }
            if (relationObjectField.Length == 0)
                return null;

            StringBuilder selectColumn = new StringBuilder();
            StringBuilder secondSelectColumn = new StringBuilder();
            //用于构成 left Join语句
            StringBuilder selectLeftJoin = new StringBuilder();
            foreach (Field theColumn in relationObjectField)
            {
                if (theColumn.AssistantField)
                {
                    selectColumn.Append(theColumn.Name).Append("='',");
                }
                else if (theColumn.Type.Equals("Ref"))
                {
                    String secondObject = new BusinessObjectService().getObjectByName(theColumn.LinkObject).MainTable;
                    string tableAlias = theColumn.RefDispField + secondObject + TGuid.New32Guid();
                    selectColumn.Append(tableAlias).Append(".");
                    selectColumn.Append(theColumn.RefDispField).Append(" ").Append(" id ").Append(",");
                    secondSelectColumn.Append(sObject).Append(".");
                    secondSelectColumn.Append(theColumn.Name).Append(",");
                    selectLeftJoin.Append("\n left join ").Append(secondObject);
                    selectLeftJoin.Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=")
                        .Append(sObject).Append(".").Append(theColumn.Name);
                }
                else if (theColumn.Type.Equals("Fun"))
                {
                    selectColumn.Append(theColumn.Name).Append("=(").Append(theColumn.Function).Append("),");
                }
                else
                {
                    selectColumn.Append(sObject).Append(".");
                    selectColumn.Append(theColumn.Name).Append(",");
                }
            }//for
            selectColumn.Append(secondSelectColumn);
            selectColumn.Remove(selectColumn.Length - 1, 1);
            selectColumn.Append("\n");

            if (idObject == null || idObject == "")
                idObject = "' + Null + '";
            else
                idObject = SqlEscape(idObject);

            String strWhere = "";
            if (linkName != null)
            {
                // The filter is appended as is right after the id comparison, so it must start
                // with its own connective, e.g. " and status=1"; without a link field the filter
                // is dropped along with the where.
                strWhere = "   where   " + sObject + "." + linkName + "='" + idObject + "'" + filter;
            }
            string select = "select  " + selectColumn + " from " + sObject + selectLeftJoin + strWhere;
            IList list = null;
            try
            {
                list = DBSessionFactory.getDBSession().find(select);
            }
            catch (DatabaseError err)
            {
                log.Warn(err.Message);
                ServiceError error = new ServiceError(objectName, "相关对象出错", ErrorLibrary.CoreFindError, err);
                throw error;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                // Other exceptions are logged and wrapped with a message that names
                // findRelationDataSQl.
                throw new Exception("findRelationDataSQl.findRelationData Error", e);
            }
            return list;
        }
        #endregion
    }
}
