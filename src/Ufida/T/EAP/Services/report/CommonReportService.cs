/*
 * Serves the report module. It reads rows joined from Sys_ReportTemplateIndex and
 * Sys_ReportQueryIndex and groups them into ReportTemplateIndexVO objects, each with its list of
 * ReportQueryIndexVO. It creates, updates and deletes query index rows, each batch inside one
 * transaction. GetReportBodyData loads a report logic class from a DLL under the server folder and
 * runs it with a condition string built from filter VOs. It also stores the header and footer
 * lists in the user session, which the two getter methods read back later, so a body request must
 * come first. Text values placed into SQL pass through Quote.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;

using Ufida.T.EAP.Dal;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Logging;

using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.report;
using Ufida.T.EAP.Utils;

using Ufida.T.EAP.Aop.Util;

using Ufida.T.EAP.ValueObject.report;

namespace Ufida.T.EAP.Services.report
{
    /// <summary>
    /// 通用报表服务。
    /// </summary>
    internal class CommonReportService : ICommonReportService
    {
        private ILog log = LogManager.GetLogger("通用报表服务");

        /// <summary>
        /// 获取报表目录
        /// </summary>
        public IList GetReportIndex()
        {
            // The user ID is read from the session attribute "userid".
            string userID = (string)SessionManager.getSession().getAttribute("userid");
            ArrayList result = new ArrayList();
            // The per-group overload runs once for each distinct group code. Groups that yield
            // null add nothing.
            foreach (IList group in DBSessionFactory.getDBSession().find("select distinct groupcode from Sys_ReportTemplateIndex order by groupcode"))
            {
                IList index = GetReportIndex(Convert.ToString(group[0]), userID);
                if (index != null)
                    result.AddRange(index);
            }
            return result;
        }

        public IList GetReportIndex(string paraGroupCode, string paraUserID)
        {
            // A blank group code or user ID returns null, not an empty list.
            if (paraGroupCode == null || paraGroupCode.Trim().Length == 0 || paraUserID == null 
                || paraUserID.Trim().Length == 0)
                return null;

            IList result = new ArrayList();
            // Columns 0–5 describe the template, 6–11 the query index and 12–13 the filter DLL and
            // class. Rows come back sorted by template id, so all rows of one template are
            // adjacent; the grouping loop below depends on this. A query row matches when it
            // belongs to the user or has a null idUser, which marks it as shared.
            string sql = "select a.id,a.name,a.title,a.groupcode,a.dllname,a.classname,b.id,b.idUser,b.idTemplate,"
                + "dbo.gettitle(b.id,b.title),b.isFirstShow,b.isDefault,a.filterdllname,a.filterclassname from Sys_ReportTemplateIndex a inner join Sys_ReportQueryIndex b on a.id = b.idTemplate "
                + "where a.groupcode = '" + Quote(paraGroupCode.Trim()) + "' and (b.idUser = '" + Quote(paraUserID.Trim())
                + "' or b.idUser is null) order by a.groupcode, a.id";

            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                System.Collections.IList al = dbSession.find(sql);
                if (al.Count == 0)
                    return null;

                // templateIndexID holds the id of the template being filled. An empty value means
                // no template has been started yet.
                string templateIndexID = "";
                ReportTemplateIndexVO templateIndexVO = new ReportTemplateIndexVO();
                IList queryIndex = new ArrayList();

                for (int i = 0; i < al.Count; i++)
                {
                    ArrayList src = (ArrayList)al[i];

                    // When the id changes, the previous template is closed with its queries and a
                    // new one is started. Example: rows A, A, B give A two queries, and A is added
                    // on reaching B.
                    if (!templateIndexID.Equals(src[0].ToString()))
                    {
                        if (!templateIndexID.Equals(""))
                        {
                            templateIndexVO.QueryIndex = queryIndex;
                            result.Add(templateIndexVO);
                            templateIndexVO = new ReportTemplateIndexVO();
                            queryIndex = new ArrayList();
                        }

                        templateIndexVO.ID = src[0].ToString();
                        templateIndexVO.Name = src[1].ToString();
                        templateIndexVO.Title = src[2].ToString();
                        templateIndexVO.GroupCode = src[3].ToString();
                        templateIndexVO.DllName = src[4].ToString();
                        templateIndexVO.ClassName = src[5].ToString();
                        // Convert.ToString handles a null column value, where calling ToString on
                        // it would throw.
                        templateIndexVO.FilterDllName = Convert.ToString(src[12]);
                        templateIndexVO.FilterClassName = Convert.ToString(src[13]);

                        templateIndexID = src[0].ToString();
                    }

                    ReportQueryIndexVO q = new ReportQueryIndexVO();
                    q.ID = src[6].ToString();
                    q.IdUser = Convert.ToString(src[7]);
                    q.IdTemplate = src[8].ToString();
                    q.Title = src[9].ToString();
                    q.IsFirstShow = src[10].ToString();
                    q.IsDefault = src[11].ToString();

                    queryIndex.Add(q);

                    // The final template is added at the last row, because no later id change will
                    // close it.
                    if (i == al.Count - 1)
                    {
                        templateIndexVO.QueryIndex = queryIndex;
                        result.Add(templateIndexVO);
                    }
                }

                // Within a template, if any query is marked first-show but is not the default,
                // every default query loses its first-show flag. Example: default (IsFirstShow Y,
                // IsDefault Y) and custom (Y, N) leave only the custom query as first-show.
                foreach(ReportTemplateIndexVO hvo in result)
                {
                    bool isExist = false;

                    foreach (ReportQueryIndexVO hqi in hvo.QueryIndex)
                    {
                        if (hqi.IsFirstShow == "Y") //如果也有首次查看的报表
                        {
                            if (hqi.IsDefault == "N")
                            {
                                isExist = true;
                            }
                        }
                    }
                    if (isExist)
                    {
                        foreach (ReportQueryIndexVO hqi in hvo.QueryIndex)
                        {
                            if (hqi.IsDefault == "Y")
                            {
                                hqi.IsFirstShow = "N";
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                // The exception is rethrown after logging. The finally block also closes the
                // session on the early null return.
                throw ex;
            }
            finally
            {
                dbSession.close();
            }
            return result;
        }

        /// <summary>
        /// 获取用户自定义的报表目录
        /// </summary>
        public IList GetReportCustomIndex()
        {
            // Only queries owned by the current user are kept, so shared rows with a null idUser
            // are dropped. QueryIndex is replaced on each returned VO, and templates left with no
            // queries are omitted.
            string userID = (string)SessionManager.getSession().getAttribute("userid");
            IList result = new ArrayList();
            foreach (ReportTemplateIndexVO templateIndexVO in GetReportIndex())
            {
                IList queryIndex = new ArrayList();
                foreach (ReportQueryIndexVO q in templateIndexVO.QueryIndex)
                {
                    if (q.IdUser == userID)
                        queryIndex.Add(q);
                }
                if (queryIndex.Count > 0)
                {
                    templateIndexVO.QueryIndex = queryIndex;
                    result.Add(templateIndexVO);
                }
            }
            return result;
        }

        // 转义SQL字符串中的单引号
        private static string Quote(string value)
        {
            // Every single quote is doubled, and null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        // 拼接过滤条件式
        private string SpellFilterSql(IList paraList)
        {
            // With no filters, the result is null.
            if (paraList == null || paraList.Count == 0)
                return null;

            string result = "";

            for (int i = 0; i < paraList.Count; i++)
            {
                XMLReportFilterVO filterVO = (XMLReportFilterVO)paraList[i];

                // Each condition after the first is preceded by its own LinkSymbol. The first
                // filter's LinkSymbol is never used.
                if (i != 0)
                    result = result + " " + filterVO.LinkSymbol;
                
                // INT_FIELD values are quoted like text, for example code with "=" and "5" gives
                // "(code='5')". BOOL and DECIMAL values are parsed, so bad text throws
                // FormatException, and the parsed number is written unquoted, for example
                // "(qty>5)". SQL values are inserted as written. DATETIME values have colons
                // turned into spaces before insertion.
                if (filterVO.FieldType == ReportFieldTypeEnum.INT_FIELD)
                {
                    result
                        = result + " (" + filterVO.FiledName + filterVO.FieldSymbol + "'" + Quote(filterVO.FieldValue.Trim())
                        + "') ";
                }
                else if (filterVO.FieldType == ReportFieldTypeEnum.BOOL_FIELD)
                {
                    result = result + " (" + filterVO.FiledName + filterVO.FieldSymbol
                        + int.Parse(filterVO.FieldValue) + ") ";
                }
                else if (filterVO.FieldType == ReportFieldTypeEnum.DECIMAL_FIELD)
                {
                    result = result + " (" + filterVO.FiledName + filterVO.FieldSymbol
                         + decimal.Parse(filterVO.FieldValue) + ") ";
                }
                else if (filterVO.FieldType == ReportFieldTypeEnum.VARCHAR_FILED)
                {
                    result = result + " (" + filterVO.FiledName + filterVO.FieldSymbol
                        + "'" + Quote(filterVO.FieldValue.Trim()) + "') ";
                }
                else if (filterVO.FieldType == ReportFieldTypeEnum.SQL_FILED)
                    result = result + " ( " + filterVO.FieldValue + " ) ";
                else if (filterVO.FieldType == ReportFieldTypeEnum.DATETIME_FILED)
                {
                    result = result + " ( " + filterVO.FieldValue.Replace(':', ' ') + " ) ";
                }
            }

            // Trim removes the spaces left around the first and last conditions.
            return result.Trim();
        }

        private string GetServicePath(string paraDll)
        {
            // The first two characters of paraDll are dropped before it is joined to the server
            // folder. Both paths are normalised by GetFullPath. Any result that does not start
            // with the folder, such as one resolved through ".." to a parent, raises
            // ArgumentException.
            string folder = Path.GetFullPath(Constants.getAbsolutePath("\\server\\"));
            string path = Path.GetFullPath(folder + paraDll.Substring(2, paraDll.Length - 2));
            if (!path.StartsWith(folder))
                throw new ArgumentException("报表组件不在服务目录下：" + paraDll);
            return path;
        }

        /// <summary>
        /// 得到报表体列表
        /// </summary>
        public IList GetReportBodyData(string paraDll, string paraClass, IList paraFilterList, IList paraFieldList)
        {
            // 返回集合列表：第一项为列字段名列表，后面的项为报表数据
            IList grid = new ArrayList();

            try
            {
                UserSession session = SessionManager.getSession();

                string path = GetServicePath(paraDll);
                // The class is found by its full name and created with its parameterless
                // constructor. It must implement IBusinessReportLogic, or the cast throws.
                Assembly dll = Assembly.LoadFrom(path);
                Type cls = dll.GetType(paraClass);

                IBusinessReportLogic reportLogic = (IBusinessReportLogic)Activator.CreateInstance(cls);
                
                IList groupFieldList = new ArrayList();
                // The names of fields with EnableGroup set are passed to the logic as the grouping
                // list.
                foreach (XMLReportFieldVO fieldVO in paraFieldList)
                {
                    if (fieldVO.EnableGroup)
                        groupFieldList.Add(fieldVO.Name);
                }

                string filterSql = SpellFilterSql(paraFilterList);

                IList grdHead = reportLogic.GetGridBodyFieldName();
                IList rows = reportLogic.GetGridBodyFieldValue(filterSql, groupFieldList);

                IList headerObj = reportLogic.GetGridHeaderValue();
                // The header and footer lists are kept in the session under fixed keys, replacing
                // those of any earlier report. GetReportHeaderData and GetReportFooterData read
                // them from there.
                session.setAttribute("report_headerData", headerObj);

                IList footerObj = reportLogic.GetGridFooterValue();
                session.setAttribute("report_footerData", footerObj);

                // The first element of the result is the list of column names, and each later
                // element is one data row. When rows is null, the result holds only the names.
                grid.Add((ArrayList)grdHead);

                if (rows != null)
                {
                    foreach (ArrayList row in rows)
                    {
                        grid.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw ex;
            }
            return grid;
        }

        /// <summary>
        /// 更新报表查询目录
        /// </summary>
        public bool UpdateQueryIndex(IList paraList)
        {
            // An empty or null list returns true without touching the database.
            if (paraList == null || paraList.Count == 0)
                return true;

            // Any default query is forced to first-show before saving, which matches the
            // precedence rule applied when reading the index.
            foreach (Object o in paraList)
            {
                ReportQueryIndexVO vo = (ReportQueryIndexVO)o;
                if (vo.IsDefault.Equals("Y"))
                    vo.IsFirstShow = "Y";
            }

            DBSession session = DBSessionFactory.getDBSession();

            string dml = "update Sys_ReportQueryIndex set ";

            try
            {
                session.beginTransaction();
                // Every update runs in one transaction. On any exception, the batch is rolled back
                // and false is returned instead of throwing.
                foreach (Object o in paraList)
                {
                    ReportQueryIndexVO newVO = (ReportQueryIndexVO)o;
                    Object[] oa = new Object[] {dml, " title = '", Quote(newVO.Title), "',isFirstShow = '", Quote(newVO.IsFirstShow),
                        "' where id = '", Quote(newVO.ID), "'"};
                    string sql = string.Concat(oa);
                    session.execute(sql);
                }
                session.commit();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                session.rollback();
                return false;
            }
            finally
            {
                session.close();
            }
            return true;
        }

        /// <summary>
        /// 创建报表查询目录
        /// </summary>
        /// <param name="paraList"></param>
        /// <returns></returns>
        public bool CreateQueryIndex(IList paraList)
        {
            if (paraList == null || paraList.Count == 0)
                return true;

            DBSession session = DBSessionFactory.getDBSession();
            string insert = "insert into Sys_ReportQueryIndex (id,idUser,idTemplate,title,isFirstShow,isDefault) values(";
            string update = "update Sys_ReportQueryIndex set ";
            string sql;

            try
            {
                session.beginTransaction();
                foreach (ReportQueryIndexVO q in paraList)
                {
                    // A null IdTemplate marks an existing row, so only its title and isFirstShow
                    // are updated by id. Any other entry is inserted with all six columns.
                    if (q.IdTemplate == null)
                    {
                        Object[] oa = new Object[] {update, " title = '", Quote(q.Title), "',isFirstShow = '", Quote(q.IsFirstShow),
                        "' where id = '", Quote(q.ID), "'"};

                        sql = string.Concat(oa);
                        session.execute(sql);
                    }
                    else
                    {
                        Object[] objs = new Object[] {insert
                                                     ,"'",Quote(q.ID) + "','"
                                                     ,Quote(q.IdUser) + "','"
                                                     ,Quote(q.IdTemplate) + "','"
                                                     ,Quote(q.Title) + "','"
                                                     ,Quote(q.IsFirstShow) + "','"
                                                     ,Quote(q.IsDefault) + "')"};

                        sql = string.Concat(objs);
                        session.execute(sql);
                    }
                }
                session.commit();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                session.rollback();
                return false;
            }
            finally
            {
                session.close();
            }
            return true;
        }

        /// <summary>
        /// 删除报表查询目录
        /// </summary>
        public bool DeleteQueryIndex(string id)
        {
            DBSession session = DBSessionFactory.getDBSession();
            // Unlike the update and create methods, a failure here is rolled back and then
            // rethrown.
            string sql = "delete from Sys_ReportQueryIndex where id = '" + Quote(id) + "'";

            try
            {
                session.beginTransaction();
                session.execute(sql);
                session.commit();
                return true;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                session.rollback();
                throw ex;
            }
            finally
            {
                session.close();
            }
        }

        /// <summary>
        /// 获取连接数据库连接字符串
        /// </summary>
        public DBInfo getConnectStr(string dbName)
        {
            try
            {
                // Any exception from the lookup or the cast is logged, and null is returned.
                DBInfo dbinfo = (DBInfo)DBConnectionFactory.DBInfos[dbName];
                return dbinfo;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                return null;
            }
        }

        public IList GetReportHeaderData()
        {
            UserSession session = SessionManager.getSession();
            // The value is set by GetReportBodyData. It is null if no body request has run in this
            // session yet.
            Object headerData = session.getAttribute("report_headerData");

            if (headerData == null)
                return null;

            return (IList)headerData;
        }

        public IList GetReportFooterData()
        {
            UserSession session = SessionManager.getSession();
            Object footerData = session.getAttribute("report_footerData");

            if (footerData == null)
                return null;

            return (IList)footerData;
        }

        /// <summary>
        /// 得到报表字段信息（从XML文件中读取）
        /// </summary>
        public IList GetFieldDataInfo(string paraGroupCode)
        {
            //创建一个IList对象来返回数据集。
            IList result = new ArrayList();
            //创建一个XmlDocument对象
            XmlDocument XMLDoc = new XmlDocument();
            // With no resolver, external entities and DTDs are not fetched while the file loads.
            XMLDoc.XmlResolver = null;
            //装载报表字段配置文件。

            string configFilePath = GetFieldDataInfoPath("ReportFieldInfoConfig.xml");

            XMLDoc.Load(configFilePath);
            //获得根节点的子节点
            XmlNodeList nodeList = XMLDoc.DocumentElement.ChildNodes;

            #region 循环遍历获得XML文档数据内容
            foreach (XmlNode node in nodeList)
            {
                if (node.Name.Equals("report"))
                {
                    // Only root children named "report" whose trimmed reportGroupCode exactly
                    // equals paraGroupCode are read. Each child element becomes one
                    // FieldDataInfoVO. A missing attribute throws NullReferenceException. A
                    // fieldType other than TEXT, ENUM or REF leaves FieldType at its default.
                    if (node.Attributes["reportGroupCode"].Value.ToString().Trim() == paraGroupCode)
                    {
                        XmlNodeList subNodeList = node.ChildNodes;
                        foreach (XmlNode subNode in subNodeList)
                        {
                            FieldDataInfoVO fieldInfo = new FieldDataInfoVO();
 
                            fieldInfo.FieldName = subNode.Attributes["fieldName"].Value;
                            fieldInfo.FieldTitle = subNode.Attributes["fieldTitle"].Value;
                            fieldInfo.FieldSQL = subNode.Attributes["fieldSQL"].Value;

                            if (subNode.Attributes["fieldType"].Value.Equals("TEXT"))
                                fieldInfo.FieldType = ColTypeEnum.TEXT;
                            else if (subNode.Attributes["fieldType"].Value.Equals("ENUM"))
                                fieldInfo.FieldType = ColTypeEnum.ENUM;
                            else if (subNode.Attributes["fieldType"].Value.Equals("REF"))
                                fieldInfo.FieldType = ColTypeEnum.REF;

                            result.Add(fieldInfo);
                        }
                    }
                }
            }
            #endregion
            return result;
        }
            
        /// <summary>
        /// 获取字段XML配置文件路径
        /// </summary>
        private string GetFieldDataInfoPath(string parafileName)
        {
            // The file name is appended directly to the application's files\QueryXML\ folder.
            return Constants.getAbsolutePath("\\files\\QueryXML\\") + parafileName;
        }
    }
}
