/*
 * Manages business-object metadata in sys_Object and its related system tables, plus the physical
 * tables behind those objects, by running hand-built SQL strings on a DBSession. Writes that touch
 * several tables open a transaction and commit it. They then broadcast "objectAttr_changed" or
 * "objectRelation_changed" keyed by object name, and SaveBO and DeleteBO also mark the entity
 * field cache stale. Values spliced into SQL literals pass through EscapeSql, and table names
 * through QuoteIdentifier. Read methods map each result row, an IList of column values, onto
 * ObjectAttr by column position. Relation methods keep an ordered list of linked objects in
 * Sys_RelationObject, where lPos sets the order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime;

using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Util;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop;
using Ufida.T.EAP.Aop.Policy;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Interface.Entity;
using Ufida.T.EAP.Exceptions;
using Ufida.T.EAP.ValueObject;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Util.UniqueCode;
using Ufida.T.EAP.Entity.DBhelper;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// Has no instance fields; the static logger is the only shared state.
    /// </summary>
    class BusinessObjectService : IBusinessObjectService
    {
        /// <summary>
        /// Catch blocks below log only the exception message, at warning level, before rolling
        /// back.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("BusinessObjectService");

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. O'Brien
        /// becomes O''Brien. Null stays null, and C# string concatenation then renders it as empty
        /// text, giving ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Brackets a SQL Server identifier and doubles any closing bracket inside it, e.g. a]b
        /// becomes [a]]b]. A null name throws, because Replace is called on it.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        #region IBusinessObjectService 成员

        /// <summary>
        /// Registers the object and, when its main table does not exist yet, creates the table and
        /// its standard audit-field definitions. Failures are logged, rolled back and rethrown, so
        /// the caller sees the error.
        /// </summary>
        public void SaveBO(ObjectAttr oa)
        {
            // The session supplies the "lang" attribute, which picks the localized title column in
            // sys_field below.
            UserSession session = SessionManager.getSession();

            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                // Every insert and the create table run inside this transaction, so the rollback
                // in the catch block covers all statements issued here.
                dbSession.beginTransaction();

                // oa.Main goes in unquoted as a number; getAllMainObject later treats lMain = 1 as
                // a main object.
                string sSql = "insert into sys_Object(name,title,MainTable,type,lMain)values('" + EscapeSql(oa.Name) + "','" + EscapeSql(oa.Title) + "' ,'" + EscapeSql(oa.MainTable) + "','" + EscapeSql(oa.Type) + "'," + oa.Main + ")";
                dbSession.execute(sSql);
                //多语
                sSql = "insert into Sys_I18n(id,ResourceId,title,SourceTable,SourceID)values('" + TGuid.NewGuid() + "','" + EscapeSql(oa.Name) + "','" + EscapeSql(oa.Title)
                    + "','sys_Object',(select id from sys_Object where name='" + EscapeSql(oa.Name) + "'))";
                // The I18n row finds its sys_Object id through a subquery on name, so it must run
                // after the insert above. If several rows share that name, SQL Server rejects the
                // subquery and the whole save rolls back.
                dbSession.execute(sSql);
                //建表
                string lang = session.getAttribute("lang").ToString();
                // Strips one leading underscore, e.g. "_en" becomes "en".
                if (lang.StartsWith("_"))
                    lang = lang.Substring(1);
                // Lists user tables (xtype 'U') from the SQL Server sysobjects catalog, leaving
                // out dtproperties; GetTables uses the same query.
                sSql = "select name  from sysobjects where xtype='U' and name<>'dtproperties' order by name";
                IList list = dbSession.find(sSql);
                bool exists = false;
                foreach (IList row in list)
                {
                    // Both sides are lowercased, so "Customer" matches an existing "customer". A
                    // null oa.MainTable throws here and triggers the rollback.
                    if (row[0].ToString().ToLower().Equals(oa.MainTable.ToLower()))
                    {
                        exists = true;
                        break;
                    }
                }

                // A table is created and its fields registered only when no match was found. An
                // existing table is reused and gets no sys_field rows from this method.
                if (!exists)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("create table ").Append(QuoteIdentifier(oa.MainTable));
                    // Every new table starts with the same six columns: key id, department id, and
                    // created and updated timestamps with their user ids.
                    sb.Append("(id uniqueidentifier not null,idDep uniqueidentifier null, Created datetime null,CreatedBy uniqueidentifier null,Updated datetime null,UpdatedBy uniqueidentifier null)");
                    dbSession.execute(sb.ToString());


                    // The title column is "title" plus the unstripped lang attribute, e.g. "_en"
                    // gives title_en, so that column must exist in sys_field.
                    string fDefSql = "insert into sys_field(id,name,title,title" + session.getAttribute("lang").ToString() + ",object,type,fieldlength,decilength,lSys,lPos,linkObject,refDispField)values(";

                    // One definition per standard column. lSys is 1 for the five system fields and
                    // 0 for idDep, and lPos numbers them 0 to 5. Ref fields name the linked object
                    // (LoginUser or Department) and the display field name.
                    string[] fDefSqls = new string[]{fDefSql+"'"+TGuid.NewGuid()+"','ID','ID','ID','"+EscapeSql(oa.Name)+"','Text',32,0,1,0,null,null)"
                    , fDefSql + "'" + TGuid.NewGuid() + "','Created','创建时间','创建时间','" + EscapeSql(oa.Name) + "','LongDate',12,0,1,1,null,null)"
                    , fDefSql + "'" + TGuid.NewGuid() + "','CreatedBy','创建人','创建人','" + EscapeSql(oa.Name) + "','Ref',32,0,1,2,'LoginUser','name')"
                    , fDefSql + "'" + TGuid.NewGuid() + "','Updated','修改时间','修改时间','" + EscapeSql(oa.Name) + "','LongDate',32,0,1,3,null,null)"
                     , fDefSql + "'" + TGuid.NewGuid() + "','UpdatedBy','修改人','修改人','" + EscapeSql(oa.Name) + "','Ref',32,0,1,4,'LoginUser','name')"
                      , fDefSql + "'" + TGuid.NewGuid() + "','idDep','部门','部门','" + EscapeSql(oa.Name) + "','Ref',32,0,0,5,'Department','name')"

                    };
                    foreach (string fs in fDefSqls)
                        dbSession.execute(fs);
                }

                // Commit comes before cache invalidation and the broadcast, so listeners that
                // reload read the committed rows.
                dbSession.commit();
                Ufida.T.EAP.Entity.EntityCache.setObjectFieldsChanged(oa.Name);

                BroadCastWorker.broadcast(null, oa.Name, "objectAttr_changed", BroadCastTarget.CS);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                dbSession.rollback();
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the session is closed in either case.
                dbSession.close();
            }

        }

        /// <summary>
        /// Rewrites the object's localized title, type, main flag and bill links, then rewires the
        /// head–item link between objects. The title column is "title" plus the session's lang
        /// attribute, as in SaveBO.
        /// </summary>
        public void UpdateBO(ObjectAttr oa)
        {
            UserSession session = SessionManager.getSession();

            DBSession dbSession = DBSessionFactory.getDBSession();
            dbSession.beginTransaction();
            //业务对象主表
            dbSession.execute("update sys_Object set title" + session.getAttribute("lang").ToString() + " ='" + EscapeSql(oa.Title) + "',type='" + EscapeSql(oa.Type) + "',lmain=" + oa.Main
                + ",BillHead='" + EscapeSql(oa.BillHead) + "',billItem='" + EscapeSql(oa.BillItem) + "',billItemRefField='" + EscapeSql(oa.BillItemRefField) + "' where name = '" + EscapeSql(oa.Name) + "' ");

            // Clears the BillItem of any object that pointed at this one, then points
            // oa.BillHead's BillItem here. Example: for Order with head OrderHead, rows with
            // BillItem 'Order' become '', then OrderHead gets 'Order'. Swapping these two
            // statements would wipe the new link.
            dbSession.execute("update sys_Object set BillItem =''  where BillItem = '" + EscapeSql(oa.Name) + "' ");
            dbSession.execute("update sys_Object set BillItem ='" + EscapeSql(oa.Name) + "'  where name = '" + EscapeSql(oa.BillHead) + "' ");
            dbSession.commit();

            BroadCastWorker.broadcast(null, oa.Name, "objectAttr_changed", BroadCastTarget.CS);

        }

        /// <summary>
        /// Default overload, which also drops the physical table.
        /// </summary>
        public void DeleteBO(ObjectAttr oa)
        {
            DeleteBO(oa, true);
        }
        public void DeleteBO(ObjectAttr oa, bool delTable)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                //1.删除表
                string objecttable = getObjectByName(oa.Name).MainTable;
                // MainTable was read before the sys_Object row is deleted below. The drop runs
                // only when delTable is true and the name is non-empty, and getObjectByName must
                // return an object or the lookup throws.
                if (delTable)
                {
                    if (objecttable != null && !objecttable.Equals(""))
                        dbSession.execute("drop table    " + QuoteIdentifier(objecttable) + "   ");

                }
                //2.删除业务对象
                string name = EscapeSql(oa.Name);
                // Each metadata table is cleared by object name, all inside one transaction.
                dbSession.execute("delete from  sys_Object  where name = '" + name + "'  ");
                dbSession.execute("delete from  sys_Field  where object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_UI_Template  where object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_UI_FieldGroupField  where object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_UI_FieldGroup  where object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_RelationObject  where object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_ListViewColumn  where object = '" + name + "'  ");

                // Enum items are removed through the join before Sys_Enum, because the join still
                // needs the parent enum rows. In the reverse order these items would be left
                // behind.
                dbSession.execute("DELETE Sys_EnumItem FROM Sys_EnumItem INNER JOIN       Sys_Enum ON Sys_Enum.id = Sys_EnumItem.idEnum WHERE Sys_Enum.object = '" + name + "'  ");
                dbSession.execute("delete from  Sys_Enum  where object = '" + name + "'  ");
                dbSession.execute("delete from   Sys_BoButton  where object = '" + name + "'  ");

                dbSession.commit();
                Ufida.T.EAP.Entity.EntityCache.setObjectFieldsChanged(oa.Name);

                BroadCastWorker.broadcast(null, oa.Name, "objectAttr_changed", BroadCastTarget.CS);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                dbSession.rollback();
                throw;
            }
            finally
            {
                dbSession.close();
            }
        }


        /// <summary>
        /// 获取所有对象
        /// </summary>
        /// <returns></returns>
        public ObjectAttr[] getAllObject()
        {

            // Columns are read by position 0–7, matching the select list. Name, Title and Type
            // call ToString directly, so they must be non-null, while MainTable and the bill
            // columns turn null into "".
            IList list = DBSessionFactory.getDBSession().find("select name,getTitle,mainTable,type,lMain,billItem,billItemRefField, billHead from sys_Object order by name");
            ObjectAttr[] oas = new ObjectAttr[list.Count];
            for (int i = 0; i < oas.Length; i++)
            {
                IList row = (IList)list[i];
                oas[i] = new ObjectAttr();
                oas[i].Name = row[0].ToString();
                oas[i].Title = row[1].ToString();
                oas[i].MainTable = (row[2] == null ? "" : row[2].ToString());
                oas[i].Type = row[3].ToString();
                oas[i].Main = StringUtils.object2int(row[4]);
                oas[i].BillItem = (row[5] == null ? "" : row[5].ToString());
                oas[i].BillItemRefField = (row[6] == null ? "" : row[6].ToString());
                oas[i].BillHead = (row[7] == null ? "" : row[7].ToString());
            }
            return oas;
        }
        /// <summary>
        /// 获取所以抬头对象
        /// </summary>
        /// <returns></returns>
        public ObjectAttr[] getAllMainObject()
        {

            // Same mapping as getAllObject, limited to objects whose lMain is 1.
            IList list = DBSessionFactory.getDBSession().find("select name,getTitle,mainTable,type,lMain,billItem,billItemRefField, billHead  "
                 + " from sys_Object where lMain =1 order by name");
            ObjectAttr[] oas = new ObjectAttr[list.Count];
            for (int i = 0; i < oas.Length; i++)
            {
                IList row = (IList)list[i];
                oas[i] = new ObjectAttr();
                oas[i].Name = row[0].ToString();
                oas[i].Title = row[1].ToString();
                oas[i].MainTable = (row[2] == null ? "" : row[2].ToString());
                oas[i].Type = row[3].ToString();
                oas[i].Main = StringUtils.object2int(row[4]);
                oas[i].BillItem = (row[5] == null ? "" : row[5].ToString());
                oas[i].BillItemRefField = (row[6] == null ? "" : row[6].ToString());
                oas[i].BillHead = (row[7] == null ? "" : row[7].ToString());
            }
            return oas;
        }
        /// <summary>
        /// 基础资料引用
        /// </summary>
        /// <returns></returns>
        public ObjectAttr[] getAllRelationObject(string objectName)
        {
            IList list = null;
            // An empty name returns main objects that have any sys_field rows. Any other name
            // returns those with a field whose linkObject equals it. A null name takes the else
            // branch and becomes linkObject = ''.
            if (objectName == "")
                list = DBSessionFactory.getDBSession().find("select name,getTitle,mainTable,type,lMain,billItem,billItemRefField, billHead,id  "
                 + " from sys_Object where name in (select object from sys_field ) and lMain=1 order by name");
            else
                list = DBSessionFactory.getDBSession().find("select name,getTitle,mainTable,type,lMain,billItem,billItemRefField, billHead,id  "
                + " from sys_Object where name in (select object from sys_field where linkObject ='" + EscapeSql(objectName) + "') and lMain=1 order by name");
            ObjectAttr[] oas = new ObjectAttr[list.Count];
            for (int i = 0; i < oas.Length; i++)
            {
                IList row = (IList)list[i];
                oas[i] = new ObjectAttr();
                oas[i].Name = row[0].ToString();
                oas[i].Title = row[1].ToString();
                oas[i].MainTable = (row[2] == null ? "" : row[2].ToString());
                oas[i].Type = row[3].ToString();
                oas[i].Main = StringUtils.object2int(row[4]);
                oas[i].BillItem = (row[5] == null ? "" : row[5].ToString());
                oas[i].BillItemRefField = (row[6] == null ? "" : row[6].ToString());
                oas[i].BillHead = (row[7] == null ? "" : row[7].ToString());
                // Only this query selects id, as column 8.
                oas[i].ID = row[8].ToString();
            }
            return oas;
        }


        public string[][] getRelationByObject(string objectName)
        {
            // The session must hold a LoginUser under "user", or the cast or LoginID read fails.
            UserSession session = SessionManager.getSession();
            LoginUser user = (LoginUser)session.getAttribute("user");
            string sql = "";
            // LoginID "admin" sees every relation. Other users see only relations whose id appears
            // in sys_usermenuitems for their UserID.
            if (user.LoginID == "admin")
            {
                sql = "select r.id,getTitle,o.name,r.lVisible  "
              + " from Sys_RelationObject r inner join sys_Object o on o.name=r.RelationObject where r.object='" + EscapeSql(objectName) + "' order by r.lPos";
            }
            else
            {
                //根据权限查找关联表
                sql = "select r.id,getTitle,o.name,r.lVisible  "
               + " from Sys_RelationObject r inner join sys_Object o on o.name=r.RelationObject inner join sys_usermenuitems u on r.id=u.menuitemid where r.object='"
               + EscapeSql(objectName) + "' and  u.userid='" + EscapeSql(user.UserID) + "' order by r.lPos";
            }

            IList list = DBSessionFactory.getDBSession().find(sql);
            // Each row is {relation id, title, related object name, lVisible}, with a null
            // lVisible reported as "0".
            string[][] oa = new string[list.Count][];
            for (int i = 0; i < oa.Length; i++)
            {
                IList row = (IList)list[i];
                oa[i] = new string[4];
                oa[i][0] = row[0].ToString();
                oa[i][1] = row[1].ToString();
                oa[i][2] = row[2].ToString();
                oa[i][3] = (row[3] == null ? "0" : row[3].ToString());
            }
            return oa;
        }
        /// <summary>
        /// 保存基础资料
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="item"></param>
        public void VisibleRelation(string objectName, string[][] item)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();
                // First hides every relation of the object and parks it at lPos 1000. The loop
                // then shows only the listed ones in list order. E.g. ids [B, A] give B lPos 0 and
                // A lPos 1, with the rest hidden.
                dbSession.execute("update Sys_RelationObject  set lVisible=0,lPos=1000 where object='" + EscapeSql(objectName) + "'");

                for (int i = 0; i < item.Length; i++)
                {
                    // Only item[i][0], the relation id, is read. The object filter leaves ids
                    // belonging to other objects untouched.
                    dbSession.execute("update Sys_RelationObject  set lVisible=1,lPos=" + i + " where id='" + EscapeSql(item[i][0]) + "' and object='" + EscapeSql(objectName) + "'");

                }
                dbSession.commit();

                // Relation changes go to BroadCastTarget.BO, while object attribute changes go to
                // CS.
                BroadCastWorker.broadcast(null, objectName, "objectRelation_changed", BroadCastTarget.BO);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                dbSession.rollback();
                // Rethrown after rollback, so the caller sees the failure.
                throw ex;
            }
            finally
            {
                dbSession.close();
            }

        }

        public ObjectAttr[] getRelationObject(string objectName)
        {
            // Uses the Title column rather than getTitle and does not filter on lVisible, so
            // hidden relations are returned too. Rows follow lPos as set by VisibleRelation or
            // SaveRelationObjectOrder.
            string sSql = " select o.Name,o.Title,o.MainTable,o.Type,o.lMain,o.BillItem,o.billItemRefField,o.billHead from sys_relationObject ro \n";
            sSql += " inner join sys_Object o on o.Name=ro.relationObject ";
            sSql += " where ro.object='" + EscapeSql(objectName) + "'";
            sSql += " order by ro.lPos";

            IList list = DBSessionFactory.getDBSession().find(sSql);
            ObjectAttr[] oas = new ObjectAttr[list.Count];
            for (int i = 0; i < oas.Length; i++)
            {
                IList row = (IList)list[i];
                oas[i] = new ObjectAttr();
                oas[i].Name = row[0].ToString();
                oas[i].Title = row[1].ToString();
                oas[i].MainTable = (row[2] == null ? "" : row[2].ToString());
                oas[i].Type = row[3].ToString();
                oas[i].Main = StringUtils.object2int(row[4]);
                oas[i].BillItem = (row[5] == null ? "" : row[5].ToString());
                oas[i].BillItemRefField = (row[6] == null ? "" : row[6].ToString());
                oas[i].BillHead = (row[7] == null ? "" : row[7].ToString());
            }
            return oas;
        }
        public void SaveRelationObject(string objectName, string relationObject)
        {

            // A new relation starts visible at lPos 1000, so it sorts after entries positioned
            // 0..n-1. This single statement runs without an explicit transaction.
            string sql = "insert into Sys_relationObject(id,object,relationObject,lVisible,lPos)values('" + TGuid.NewGuid() + "','" + EscapeSql(objectName) + "','" + EscapeSql(relationObject) + "',1,1000)";

            DBSessionFactory.getDBSession().execute(sql);

            BroadCastWorker.broadcast(null, objectName, "objectRelation_changed", BroadCastTarget.BO);
        }

        public void SaveRelationObjectOrder(string objectName, ObjectAttr[] oas)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();
                // Replaces the whole list: delete, then reinsert with lPos equal to the array
                // index. An empty array leaves the object with no relations.
                string sql = "delete from  Sys_relationObject where object='" + EscapeSql(objectName) + "' ";
                dbSession.execute(sql);

                // lVisible is not in the column list, so new rows take the column's default.
                sql = "insert into Sys_relationObject(id,object,relationObject,lPos)values( ";
                for (int i = 0; i < oas.Length; i++)
                {
                    string insertSql = sql + "'" + TGuid.NewGuid() + "'," + "'" + EscapeSql(objectName) + "','" + EscapeSql(oas[i].Name) + "'," + i + ")";
                    dbSession.execute(insertSql);
                }
                dbSession.commit();

                BroadCastWorker.broadcast(null, objectName, "objectRelation_changed", BroadCastTarget.BO);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                dbSession.rollback();
                throw;
            }
            finally
            {
                dbSession.close();
            }


        }
        public void DeleteRelationObject(string objectName, string relationObject)
        {

            // Deletes every row for the object and relation pair, duplicates included.
            string sql = "delete from  Sys_relationObject where  object='" + EscapeSql(objectName) + "' and relationObject='" + EscapeSql(relationObject) + "' ";
            DBSessionFactory.getDBSession().execute(sql);

            BroadCastWorker.broadcast(null, objectName, "objectRelation_changed", BroadCastTarget.BO);
        }

        public ObjectAttr getObjectByName(string objectName)
        {
            return BusinessObjectHelper.getObjectByName(objectName);
        }
        public System.Collections.IList GetTables()
        {
            // Returns just the name column of each row as a flat list.
            IList list = DBSessionFactory.getDBSession().find("select name  from sysobjects where xtype='U'  and name<>'dtproperties'  order by name");
            System.Collections.IList newlist = new System.Collections.ArrayList();
            for (int i = 0; i < list.Count; i++)
            {
                System.Collections.IList row = (System.Collections.IList)list[i];
                newlist.Add(row[0]);
            }
            return newlist;
        }
        public VOORM GetVOORMByObject(string objectName)
        {
            return EntityHelper.GetVOORMByObject(objectName);
        }
        #endregion
    }
}
