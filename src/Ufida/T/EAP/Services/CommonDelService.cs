/*
 * Deletes business-object rows and checks whether a row is still referenced before deletion,
 * building SQL text against the object's main table looked up by name. The delete methods resolve
 * the table through BusinessObjectService, while the reference checks use BusinessObjectHelper and
 * the metadata tables Sys_Field and SYS_RefRule to learn which tables and columns point at an
 * object. Every single-quoted value passes through escape first. The check methods return a
 * boolean or a string of rule titles, leaving the caller to decide whether to delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ufida.T.EAP.AopBase;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Entity;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Logging;
namespace Ufida.T.EAP.Services
{
    class CommonDelService :ICommonDelService
    {
        private static readonly ILog log = LogManager.GetLogger("CommonDelService");

        /// <summary>
        /// Doubles each single quote so the value can sit inside a SQL string literal, e.g. O'Brien
        /// becomes O''Brien; null passes through as null.
        /// </summary>
        private static string escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void delete(string objectName,string id)
        {

            ObjectAttr objectinfo = new BusinessObjectService().getObjectByName(objectName);
            DBSession session = DBSessionFactory.getDBSession();
            // Removes only the row whose id matches, with no transaction opened here.
            session.execute("delete from " + objectinfo.MainTable + " where id='" + escape(id) + "'");
        }
        public void deleteTree(string objectName, string Pathid)
        {
            ObjectAttr objectinfo = new BusinessObjectService().getObjectByName(objectName);
            // An empty path skips all work; a null path is not equal to "" and proceeds.
            if (Pathid != "")
            {
                DBSession session = DBSessionFactory.getDBSession();
                try
                {                    
                    // Both deletes share one transaction, so descendants and the root row go
                    // together or not at all; on a DatabaseError it rolls back and rethrows, and
                    // finally closes the session either way.
                    session.beginTransaction();
                    // Descendants are matched by prefix: Pathid "A1" deletes every row whose
                    // pathid starts with "A1", such as "A1B2".
                    session.execute("delete from " + objectinfo.MainTable + " where pathid like '" + escape(Pathid) + "%'");//先删除叶节点数据
                    // Then removes the row whose id equals the path value itself.
                    session.execute("delete from " + objectinfo.MainTable + " where id='" + escape(Pathid) + "'");
                    session.commit();
                }
                catch (DatabaseError ex)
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
        }
        /// <summary>
        /// Returns false as soon as any ref-type, non-assistant field linking to objectName holds
        /// id in its owning object's table; returns true when no such field exists or none matches.
        /// </summary>
        public bool delRefCheck(string id,string objectName)
        {
            string sql = "select Name,object from dbo.Sys_Field where type='ref' and linkobject='" + escape(objectName) + "' and AssistantField<>1";
            IList refList = DBSessionFactory.getDBSession().find(sql);            
            if (refList.Count != 0)
            {
                // Each row's field name and owning object are stored here and passed straight to
                // Isfind.
                string[][] refarray = new string[refList.Count][];
                for (int i = 0; i < refList.Count; i++)
                {
                    IList objrow = (IList)refList[i];
                    refarray[i] = new string[2];
                    refarray[i][0] = objrow[0].ToString();
                    refarray[i][1] = objrow[1].ToString();
                    bool flag = Isfind(id, refarray[i][0], refarray[i][1]);
                    if (flag)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// 查看是否被引用
        /// </summary>
        public bool Isfind(string id,string field,string objectName)
        {

            // True when at least one row of objectName's main table has field equal to id.
            string tableName = BusinessObjectHelper.getObjectByName(objectName).MainTable;
            string sql = "Select * from " + tableName + " where " + field + " = '" + escape(id) + "'";
            IList refList = DBSessionFactory.getDBSession().find(sql);
            if (refList.Count == 0) return false;
            else return true;
        }

        /// <summary>
        /// 检查删除的引用
        /// </summary>
        public string delRefFieldCheck(string objectName, string id)
        {
            // An empty object name or id yields "" with no query.
            if (objectName.Equals("") || id.Equals("")) return "";
            string errInfo = "";
            string mainTable = BusinessObjectHelper.getObjectByName(objectName).MainTable;
            string sqlQuery = "select RefTableName,RefTableFieldName,getTitle from SYS_RefRule where TableName = '" + escape(mainTable) + "'";

            IList refList = DBSessionFactory.getDBSession().find(sqlQuery);
            if (refList.Count == 0) return "";

            //对每个引用检查

            for (int i = 0; i < refList.Count; i++)
            {
                IList objrow = (IList)refList[i];
                string refMainTableName = objrow[0].ToString();
                string refTableFieldName = objrow[1].ToString();
                // Each SYS_RefRule row for the main table names a referencing table and column;
                // every rule that finds id there appends its getTitle plus ";", so two matching
                // rules give "Orders;Invoices;".
                sqlQuery = "select id from " + refMainTableName + " where " + refTableFieldName + "  =  '" + escape(id) + "'";
                IList refListTmp = DBSessionFactory.getDBSession().find(sqlQuery);
                if (refListTmp.Count == 0)
                {
                    continue;
                }
                errInfo = errInfo + objrow[2].ToString() + ";";
            }
            return errInfo;
        }

        /// <summary>
        /// 检查删除引用
        /// </summary>
        public string delRefFieldCheck(string objectName, string[] idList)
        {
            if (objectName.Equals("") || idList.Length < 0) return "";
            string errInfo = "";
            //错误信息

            for (int i = 0; i < idList.Length; i++)
            {
                // Messages for each id are concatenated in order, so a title repeats once per
                // referenced id.
                errInfo += delRefFieldCheck(objectName, idList[i]);
            }
            return errInfo;
        }

        /// <summary>
        /// Unlike delRefFieldCheck, rules are selected by table and field, all values are checked
        /// in one IN query per rule, and only the first matching rule's title is returned, without
        /// a separator.
        /// </summary>
        public string DelRefCheck(string paraTableName, string paraFieldName, string[] paraValues)
        {
            //获取被引用的对象
            string sqlQuery = "select RefTableName,RefTableFieldName,getTitle from SYS_RefRule where TableName = '" + escape(paraTableName) + "' and TableFieldName = '" + escape(paraFieldName) + "'";
            IList refList = DBSessionFactory.getDBSession().find(sqlQuery);
            if (refList.Count == 0) return "";

            string errInfo="";
            //对引用的每个对象检查是否存在
            for (int i = 0; i < refList.Count; i++)
            {
                //获取引用表名和字段名
                IList objrow = (IList)refList[i];
                string refTableName = objrow[0].ToString(); 
                string refTableFieldName = objrow[1].ToString(); 
                //生成引用的值
                string refValues = "";
                // Builds a comma-separated list of quoted values, e.g. ["a","b"] gives 'a','b'.
                for(int j=0;j<paraValues.Length;j++){
                    if (j == 0) 
                        refValues += "'" + escape(paraValues[j]) + "'"; 
                    else 
                        refValues += ",'" + escape(paraValues[j]) + "'"; 
                }
                //生成引用sql
                sqlQuery = "select id from " + refTableName + " where " + refTableFieldName + " in ("+refValues+")";
                IList refListTmp = DBSessionFactory.getDBSession().find(sqlQuery);
                if (refListTmp.Count == 0)
                {
                    continue;
                }
                else
                {
                    errInfo+=objrow[2].ToString() + ""; 
                    // Ends the search after the first referencing rule.
                    break;
                }
                
            }
            return errInfo;
          
        }
    }
}
