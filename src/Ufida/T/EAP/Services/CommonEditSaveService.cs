/*
 * Updates one existing row of a business object's main table from caller-supplied fields, all
 * inside one database transaction. The object's metadata and full field list are loaded first. The
 * input field named ID builds the where clause. Every other input field is matched by ID against
 * the metadata, checked, and added to a single update statement. After that statement runs,
 * multi-reference fields rewrite their link rows and editable enum fields register their value;
 * the transaction then commits, and the session is closed in every case.
 */
using System;
using System.Text;

using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.ValueObject;
using Ufida.T.EAP.DataStruct;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Logging;


namespace Ufida.T.EAP.Services
{
    //(D#)对象保存服务
    class CommonEditSaveService : ICommonEditSaveService
    {
        private static readonly ILog log = LogManager.GetLogger("CommonEditSaveService");

        #region ICommonEditSaveService 成员

        //(M#)保存指定实例对象数据
        public void Save(string objectName, Field[] fsInput)
        {
            UserSession session = SessionManager.getSession();
            // The user is read here because its UserID is written to UpdatedBy in the update
            // statement.
            LoginUser user = (LoginUser)session.getAttribute("user");

            ObjectAttr objs = new BusinessObjectService().getObjectByName(objectName);
            Field[] fs_all = new FieldService().getAllFieldByObject(objectName);

            DBSession ses = DBSessionFactory.getDBSession();

            try
            {

                ses.beginTransaction();

                StringBuilder sql = new StringBuilder(" update   " + objs.MainTable + " set ");
                string where_sql = " where id=";
                // If no input field is named ID, idvalue stays empty and nothing is appended to
                // the where clause.
                string idvalue = "";

                #region where条件
                foreach (Field f in fsInput)
                {
                    if (f.Name.ToUpper() == "ID")
                    {
                        // The type is set to Text so that getFieldValueString formats the id the
                        // way it formats text values.
                        f.Type = "Text";
                        idvalue = DBSessionFactory.getFieldValueString(f.Type, f.Value.ToString());
                        where_sql += idvalue;
                        continue;//id不进行更新
                    }
                }

                #endregion

                #region 更新数据
                foreach (Field f in fsInput)
                {
                    // Multi-reference values are saved to their link table further down, not as
                    // main-table columns.
                    if (f.Name.ToUpper() == "ID" || f.Type == "MulRef" || f.Type == "Fun" || f.AssistantField) continue;//id不进行更新;多引用不保存到对象主表上
                    foreach (Field f_s in fs_all)
                    {
                        if (f.ID == f_s.ID)
                        {
                            // The type and link table are taken from the stored metadata, so the
                            // value is formatted by the declared type rather than by what the
                            // caller sent.
                            f.Type = f_s.Type;
                            f.MulRefTable = f_s.MulRefTable;
                            string fvalue = DBSessionFactory.getFieldValueString(f.Type, f.Value);
                            sql.Append(f_s.Name).Append("=");
                            sql.Append(fvalue).Append(",");
                            // A failed check throws before execute and commit are reached, so no
                            // update is committed for this save.
                            if (f_s.NotNull == true)
                            {
                                //处理值为null的情况
                                if (f.Value == null || f.Value.ToString() == "")
                                {
                                    throw new ServiceError(ErrorLibrary.CommonSaveServiceNotNullError, f.Name) {ObjectName = objectName, FieldName = f.Name};
                                }
                            }
                            if (f_s.PrimaryKey == true)
                            {
                                // Only rows whose id differs from this one are counted. For
                                // example, if value A01 is already used by another row, the count
                                // is 1 and the save is rejected.
                                if (ses.getCount(objs.MainTable, f_s.Name + "=" + fvalue + " and id<>" + idvalue) > 0)
                                {
                                    throw new ServiceError(ErrorLibrary.CommonSaveServiceKeyError, f.Name) { ObjectName = objectName, FieldName = f.Name };
                                }
                            }
                            if (f_s.Limited != null&&f_s.Limited!="")
                            {
                                // Limited is a condition text. Each occurrence of the field name
                                // in it is replaced by the formatted new value, and the result is
                                // run against the main table. If no row matches, the save is
                                // rejected.
                                if (ses.find("select 1 from " + objs.MainTable + " where " + f_s.Limited.Replace(f_s.Name, fvalue)).Count == 0)
                                {
                                    throw new ServiceError(ErrorLibrary.CommonSaveServiceLimitedError, new string[] { f.Name, f_s.Limited }) { ObjectName = objectName, FieldName = f.Name };

                                }
                            }

                            // Matching stops at the first metadata field with the same ID.
                            break;
                        }
                    }
                }
                #endregion

                // Each earlier column assignment ends with a comma, so these audit columns close
                // the list before the where clause.
                sql.Append("Updated='").Append(DateTime.Now.ToString()).Append("',");
                sql.Append("UpdatedBy='").Append(user.UserID).Append("' ");
                sql.Append(where_sql);
                ses.execute(sql.ToString());

                #region 更新子表数据
                foreach (Field f in fsInput)
                {
                    foreach (Field f_s in fs_all)
                    {
                        f_s.Value=f.Value;
                        if (f_s.Name == f.Name) 
                        {
                            if (f_s.Type == "MulRef")//多引用
                            {
                                string table = f_s.MulRefTable;
                                // All existing link rows for this record are removed first. Then
                                // one row is inserted for each non-blank, semicolon-separated id,
                                // so "3;;7" inserts two rows.
                                ses.execute("delete " + table + " where id" + objectName + "=" + idvalue);
                                string[] ids = Convert.ToString(f_s.Value).Split(';');
                                for (int i = 0; i < ids.Length; i++)
                                {
                                    if (ids[i].Trim() != "")
                                        ses.execute("insert " + table + "(id" + objectName + ",id" + f_s.LinkObject + ") values (" + idvalue + ",N'" + ids[i].Replace("'", "''") + "')");
                                }
                            }
                            if (f_s.Type == "Enum")
                            {
                                if (f_s.AllowEditEnum)
                                {
                                    // The value is added as an enum item only when the field
                                    // allows its enum to be edited.
                                    FieldHelper.insertEnumItem(Convert.ToString(f_s.Value), f_s.IDEnum);
                                }
                            }
 
                        }
                    }
                }
                #endregion

                // Commit happens only after both the main-table update and the link-table and enum
                // writes have finished.
                ses.commit();
            }
            catch (DatabaseError e)
            {
                log.Warn(e.Message);
                ses.rollback();
                // After rollback, the same error is passed on to the caller.
                throw e;
            }
            finally
            {
                ses.close();
            }
        }

        #endregion
    }
}
