/*
 * Keeps each business object's field data dictionary (rows in sys_field) in step with the physical
 * columns of the object's main table. It also maintains the form-layout groups, form templates,
 * per-user and default list-view columns, and the pool of user-defined input, enum and date slots.
 * Every writing method follows the same sequence: open its own DBSession, begin a transaction, run
 * SQL built by string concatenation, commit, then flag the object in EntityCache and broadcast a
 * change event. On failure it logs, rolls back and rethrows or wraps the error, and the finally
 * block always closes the session. Text values go into SQL literals through Esc, and column or
 * table identifiers through QuoteName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Ufida.T.EAP.Entity;
using DBhelper = Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// Holds no state apart from the static logger. Every call acquires its own sessions from
    /// DBSessionFactory, so instances can be created freely and do not share transactions with each
    /// other.
    /// </summary>
    public class FieldService : IFieldService
    {
        /// <summary>
        /// Used only at Warn level inside catch blocks, and only the exception message is logged
        /// before the rollback.
        /// </summary>
        private static readonly Ufida.T.EAP.Logging.ILog log = Ufida.T.EAP.Logging.LogManager.GetLogger("FieldService");

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil. A null stays null, and both string concatenation and
        /// StringBuilder.Append turn that null into nothing, so a null property is written as ''.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps an identifier in square brackets and doubles any closing bracket, so a]b becomes
        /// [a]]b]. A null name throws NullReferenceException from Replace.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Passes a raw where-fragment to FieldHelper.getField and returns the first row in lPos
        /// order. It returns null only when the helper itself returns null.
        /// </summary>
        public Field getFieldByID(string id)
        {
            Field[] fs = DBhelper.FieldHelper.getField(" id='" + Esc(id) + "'   order by lPos");
            if (fs != null)
                return fs[0];
            return null;

        }


        /// <summary>
        /// 按照业务对象获取字段
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public Field[] getAllFieldByObject(string objectName)
        {
            // Returns every dictionary row of the object, including the system rows.
            // TableInfo2DictInfo and AddField use this as the set of already-registered fields.
            return DBhelper.FieldHelper.getAllFieldByObject(objectName);
        }

        /// <summary>
        /// 按照业务对象获取字段
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public Field[] getUserFieldByObject(string objectName)
        {
            // The session attribute "user" must hold a LoginUser. If it is absent, the cast gives
            // null and the next line throws NullReferenceException on LoginID.
            Ufida.T.EAP.Interface.login.LoginUser user = (Ufida.T.EAP.Interface.login.LoginUser)Ufida.T.EAP.Aop.Session.SessionManager.getSession().getAttribute("user");

            return DBhelper.FieldHelper.getAllFieldByObject(objectName, user.LoginID);
        }

        /// <summary>
        /// 按照业务对象获取实际数据库字段
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public Field[] getTableFieldByObject(string objectName)
        {
            // Resolves the object's main table and reads its column metadata through a fresh
            // session. Only Name, Type and FieldLenth are filled, and Type is the raw database
            // type name (for example nvarchar), not a dictionary type such as Text.
            ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
            DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);
            Field[] fields = new Field[table.Rows.Count];
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = new Field();
                DataRow dr = table.Rows[i];
                fields[i].Name = dr["ColumnName"].ToString();
                fields[i].Type = dr["DataTypeName"].ToString();
                // int.Parse throws FormatException when the size is empty. The lowercase
                // "columnSize" still resolves because DataRow lookup by name falls back to a
                // case-insensitive match.
                fields[i].FieldLenth = int.Parse(dr["columnSize"].ToString());
            }
            return fields;
        }

        /// <summary>
        /// 把实际数据库表转换成数据字典表
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public void TableInfo2DictInfo(string objectName)
        {
            // Rebuilds the whole dictionary of the object from its physical table: read the
            // columns, keep the old titles, delete every sys_field row of the object, then insert
            // one row per column. The column metadata comes from a separate session outside the
            // transaction.
            ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
            DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);
            FieldInfo[] fields = new FieldInfo[table.Rows.Count];

            // Must be read before the delete below, because it is the only source of the titles
            // carried over to the new rows.
            Field[] fs = getAllFieldByObject(objectName);

            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                // Removes every dictionary row of the object, including rows with no physical
                // column. The new rows get fresh ids from TGuid.NewGuid, so rows in other tables
                // keyed by an old field id no longer point at a dictionary row.
                dbSession.execute("delete from sys_field where object='" + Esc(objectName) + "'");
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = new FieldInfo();
                    DataRow dr = table.Rows[i];
                    fields[i].Name = dr["ColumnName"].ToString();
                    fields[i].Type = dr["DataTypeName"].ToString();
                    // Size, precision and scale are converted through StringUtils.object2int, so
                    // the same metadata columns are read the same way as in CreateField, AddField
                    // and updateField.
                    fields[i].ColumnSize = StringUtils.object2int(dr["ColumnSize"]);
                    fields[i].NumericPrecision = StringUtils.object2int(dr["NumericPrecision"]);
                    fields[i].NumericScale = StringUtils.object2int(dr["NumericScale"]);

                    // The defaults map any column to Text with its ColumnSize as the length. The
                    // three exact, case-sensitive type checks below override this only for
                    // decimal, float and int. Every other database type, for example datetime or
                    // uniqueidentifier, stays Text.
                    int length = fields[i].ColumnSize;
                    int deciLength = 0;
                    string type = "Text";
                    // For decimal columns the precision and scale become the length and decimal
                    // length; for example decimal(18,2) is stored as Double with length 18 and
                    // Decilength 2.
                    if (fields[i].Type.Equals("decimal"))
                    {
                        length = fields[i].NumericPrecision;
                        deciLength = fields[i].NumericScale;
                        type = "Double";
                    }
                    if (fields[i].Type.Equals("float"))
                    {
                        length = fields[i].ColumnSize;
                        deciLength = 0;
                        type = "Double";
                    }
                    if (fields[i].Type.Equals("int"))
                    {
                        length = fields[i].ColumnSize;
                        deciLength = 0;
                        type = "Int";
                    }

                    // The five audit and key columns are marked lsys 1, matched
                    // case-insensitively. These are the same names that Add4SysField creates, and
                    // getFieldByObject leaves out rows with lsys 1.
                    int lsys = 0;
                    string linkObject = "";
                    string RefDispField = "";
                    if (fields[i].Name.ToLower().Equals("id") ||
                        fields[i].Name.ToLower().Equals("created") ||
                        fields[i].Name.ToLower().Equals("createdby") ||
                        fields[i].Name.ToLower().Equals("updated") ||
                        fields[i].Name.ToLower().Equals("updatedby"))
                    {
                        lsys = 1;
                    }

                    // CreatedBy and UpdatedBy point at the employee object and are displayed
                    // through employeeName, the same link that Add4SysField writes. Their type
                    // still comes from the mapping above.
                    if (fields[i].Name.ToLower().Equals("createdby") ||
                        fields[i].Name.ToLower().Equals("updatedby"))
                    {
                        linkObject = "employee";
                        RefDispField = "employeeName";
                    }

                    // The title defaults to the column name. The loop compares names
                    // case-insensitively and keeps the last matching title, so if old rows are
                    // duplicated, the later one wins.
                    string title = fields[i].Name;
                    for (int j = 0; j < fs.GetLength(0); j++)
                    {
                        if (fs[j].Name.ToLower() == fields[i].Name.ToLower())
                            title = fs[j].Title;
                    }
                    // lpos is the column's index in the table metadata, so the dictionary order
                    // follows the physical column order. type, linkObject and RefDispField are
                    // only ever the literals set above.
                    string SQL = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','" + Esc(fields[i].Name) + "','" + Esc(title) +
                                "','" + type + "'," + length + "," + deciLength + "," + i + "," + lsys + ",'" + linkObject + "','" + RefDispField + "')";
                    dbSession.execute(SQL);
                }


                // Commits before the cache flag and the broadcast, so anything that reacts to the
                // notification reads rows that are already committed.
                dbSession.commit();

                // Marks the object's cached field metadata as changed. Every method that writes
                // sys_field calls this after its commit.
                EntityCache.setObjectFieldsChanged(objectName);

                // Sends "field_changed" for the object to every target with a null first argument.
                // The other dictionary-writing methods send the same event the same way.
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                // Logs only the message, rolls back the open transaction and rethrows the same
                // exception to the caller.
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                // Runs on both the success and the failure path, so the session is closed after
                // commit as well as after rollback.
                dbSession.close();
            }


        }

        /// <summary>
        /// 把实际数据库中选中的字段属性增到数据字典表 objectName 业务对象 fieldlist 字段列表，每个字段以半角逗号分隔
        ///  --针对已经增加的字段
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public void AddFieldInfo(string objectName, string fieldlist)
        {
            // Like TableInfo2DictInfo, but it registers only the columns named in fieldlist and
            // deletes nothing first. A listed column that already has a dictionary row therefore
            // gets a second row.
            ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
            DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);
            FieldInfo[] fields = new FieldInfo[table.Rows.Count];

            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = new FieldInfo();

                    DataRow dr = table.Rows[i];
                    fields[i].Name = dr["ColumnName"].ToString();

                    // Wraps both sides in commas so that only whole names match. For example,
                    // fieldlist "Name,Phone" becomes ",name,phone," and column phone becomes
                    // ",phone,", which is found; a partial name such as "hon" is not. A space
                    // after a comma prevents that entry from matching, and a null fieldlist
                    // throws.
                    if (!("," + fieldlist.ToLower() + ",").Contains("," + fields[i].Name.ToLower() + ","))
                        continue;

                    fields[i].Type = dr["DataTypeName"].ToString();
                    fields[i].ColumnSize = StringUtils.object2int(dr["ColumnSize"]);
                    fields[i].NumericPrecision = StringUtils.object2int(dr["NumericPrecision"]);
                    fields[i].NumericScale = StringUtils.object2int(dr["NumericScale"]);

                    int length = fields[i].ColumnSize;
                    int deciLength = 0;
                    string type = "Text";
                    if (fields[i].Type.Equals("decimal"))
                    {
                        length = fields[i].NumericPrecision;
                        deciLength = fields[i].NumericScale;
                        type = "Double";
                    }
                    if (fields[i].Type.Equals("float"))
                    {
                        length = fields[i].ColumnSize;
                        deciLength = 0;
                        type = "Double";
                    }
                    if (fields[i].Type.Equals("int"))
                    {
                        length = fields[i].ColumnSize;
                        deciLength = 0;
                        type = "Int";
                    }

                    int lsys = 0;
                    string linkObject = "";
                    string RefDispField = "";
                    if (fields[i].Name.ToLower().Equals("id") ||
                        fields[i].Name.ToLower().Equals("created") ||
                        fields[i].Name.ToLower().Equals("createdby") ||
                        fields[i].Name.ToLower().Equals("updated") ||
                        fields[i].Name.ToLower().Equals("updatedby"))
                    {
                        lsys = 1;
                    }

                    if (fields[i].Name.ToLower().Equals("createdby") ||
                        fields[i].Name.ToLower().Equals("updatedby"))
                    {
                        linkObject = "employee";
                        RefDispField = "employeeName";
                    }
                    // Unlike TableInfo2DictInfo, no old title is looked up here; the title is
                    // always the column name.
                    string title = fields[i].Name;
                    // lpos is the column's index in the full table, not its place in fieldlist, so
                    // the positions can have gaps.
                    string SQL = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','" + Esc(fields[i].Name) + "','" + Esc(title) +
                                "','" + type + "'," + length + "," + deciLength + "," + i + "," + lsys + ",'" + linkObject + "','" + RefDispField + "')";
                    dbSession.execute(SQL);
                }
                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 把实际数据库表增加4个系统必需字段(包括数据字典) ，如果原来存在这几个字段，则不做处理
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns></returns>
        public void Add4SysField(string objectName)
        {
            // Makes sure the five columns Created, CreatedBy, Updated, UpdatedBy and id exist both
            // in the table and in the dictionary. A column that already exists physically is left
            // alone, including its dictionary row.
            ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);

            DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);

            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                // The delete, insert and ALTER arrays are indexed in parallel: slot k of each
                // array describes the same column. Reordering one array without the others pairs a
                // dictionary row with the wrong column.
                string[] sqlDeleteString = new string[5];
                sqlDeleteString[0] = "delete from sys_field where object ='" + Esc(objectName) + "' and name='Created'";
                sqlDeleteString[1] = "delete from sys_field where object ='" + Esc(objectName) + "' and name='CreatedBy'";
                sqlDeleteString[2] = "delete from sys_field where object ='" + Esc(objectName) + "' and name='Updated'";
                sqlDeleteString[3] = "delete from sys_field where object ='" + Esc(objectName) + "' and name='UpdatedBy'";
                sqlDeleteString[4] = "delete from sys_field where object ='" + Esc(objectName) + "' and name='id'";

                string[] sqlInsertString = new string[5];
                // The dictionary rows all use lpos 0 and lsys 1. Created and Updated are Date with
                // length 50, the two By columns are Ref of length 32 linked to employee through
                // employeeName, and ID is varchar of length 32.
                sqlInsertString[0] = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                    "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','Created','Created','Date',50,0,0,1,null,null)";
                sqlInsertString[1] = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                    "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','CreatedBy','CreatedBy','Ref',32,0,0,1,'employee','employeeName')";
                sqlInsertString[2] = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                    "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','Updated','Updated','Date',50,0,0,1,null,null)";
                sqlInsertString[3] = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                    "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','UpdatedBy','UpdatedBy','Ref',32,0,0,1,'employee','employeeName')";
                sqlInsertString[4] = "insert into sys_field(id,object,name,title,Type,fieldlength,Decilength,lpos,lsys,linkObject,RefDispField)" +
                                    "values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','ID','ID','varchar',32,0,0,1,null,null)";

                // The physical columns are all nullable, datetime for the timestamps and
                // uniqueidentifier for the rest. MainTable is concatenated into the statement
                // without QuoteName.
                string[] sqlString = new string[5];
                sqlString[0] = "ALTER TABLE " + ob.MainTable + " ADD Created datetime null ";
                sqlString[1] = "ALTER TABLE " + ob.MainTable + " ADD CreatedBy uniqueidentifier null ";
                sqlString[2] = "ALTER TABLE " + ob.MainTable + " ADD Updated datetime null ";
                sqlString[3] = "ALTER TABLE " + ob.MainTable + " ADD UpdatedBy uniqueidentifier null ";
                sqlString[4] = "ALTER TABLE " + ob.MainTable + " ADD id uniqueidentifier null ";

                // Compares each existing column name case-insensitively. When a column is found,
                // its insert and ALTER slots are set to null, which marks it as already present.
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    DataRow dr = table.Rows[i];
                    string fieldName = dr["ColumnName"].ToString();

                    if (fieldName.ToLower().Equals("created"))
                    {
                        sqlInsertString[0] = null;
                        sqlString[0] = null;
                    }
                    if (fieldName.ToLower().Equals("createdby"))
                    {
                        sqlInsertString[1] = null;
                        sqlString[1] = null;
                    }
                    if (fieldName.ToLower().Equals("updated"))
                    {
                        sqlInsertString[2] = null;
                        sqlString[2] = null;
                    }
                    if (fieldName.ToLower().Equals("updatedby"))
                    {
                        sqlInsertString[3] = null;
                        sqlString[3] = null;
                    }
                    if (fieldName.ToLower().Equals("id"))
                    {
                        sqlInsertString[4] = null;
                        sqlString[4] = null;
                    }
                }

                // Only slots still marked missing run, each as delete then insert then ALTER. The
                // delete clears a stray dictionary row of that name so the insert does not
                // duplicate it. ALTER TABLE runs inside the T-SQL transaction, so a rollback also
                // removes columns added earlier in the loop.
                for (int i = 0; i < sqlInsertString.Length; i++)
                {
                    if (sqlInsertString[i] != null)
                    {
                        dbSession.execute(sqlDeleteString[i]);
                        dbSession.execute(sqlInsertString[i]);
                        dbSession.execute(sqlString[i]);
                    }
                }
                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 创建字段(其实就是往数据库表里增加字段，然后同时加入数据字典表)
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void CreateField(string objectName, Field field)
        {
            // Adds a real column, or for MulRef a link table, and then the dictionary row. The
            // duplicate check below reads the physical columns, not the dictionary, and compares
            // names case-insensitively.
            ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
            DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);

            DBSession dbSession = DBSessionFactory.getDBSession();
            
            try
            {
                dbSession.beginTransaction();
                FieldInfo[] fields = new FieldInfo[table.Rows.Count];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = new FieldInfo();

                    DataRow dr = table.Rows[i];
                    fields[i].Name = dr["ColumnName"].ToString();
                    fields[i].Type = dr["DataTypeName"].ToString();
                    fields[i].ColumnSize = StringUtils.object2int(dr["ColumnSize"]);
                    fields[i].NumericPrecision = StringUtils.object2int(dr["NumericPrecision"]);
                    fields[i].NumericScale = StringUtils.object2int(dr["NumericScale"]);
                }


                // Throws when the table already has a column with this name in any letter case.
                // This exception is not a DatabaseError, so it reaches the second catch and is
                // rethrown unchanged.
                foreach (FieldInfo fi in fields)
                {
                    if (fi.Name.ToLower().Equals(field.Name.ToLower()))
                        throw new Exception("数据库表已存在同样的字段！");
                }


                // The SQL column type is chosen from the dictionary type. Examples: Text with
                // FieldLenth 100 gives nvarchar(100) null; Enum always gives nvarchar(32); Int and
                // Bool give int; Money with FieldLenth 18 and FielddeciLenth 2 gives
                // decimal(18,2). Ref gives uniqueidentifier with no null clause.
                string sqlString = "ALTER TABLE " + ob.MainTable + " ADD " + QuoteName(field.Name) + " ";
                if (field.Type.Equals("Text") || field.Type.Equals("Link") || field.Type.Equals("LongText") || field.Type.Equals("BigText"))
                {
                    sqlString += " nvarchar(" + field.FieldLenth + ") null";
                }
                else if (field.Type.Equals("Enum"))
                    sqlString += " nvarchar(32) null";
                else if (field.Type.Equals("Ref"))
                    sqlString += " uniqueidentifier ";
                else if (field.Type.Equals("LongDate") || field.Type.Equals("Date"))
                {
                    // Date and LongDate become datetime, except for user-defined fields
                    // (Customer), which are stored as nvarchar(200).
                    if (field.Customer)
                        sqlString += " nvarchar(200) null";//添加用户自定义日期，改成varchar类型，不含时分秒
                    else
                        sqlString += " datetime null";
                }
                else if (field.Type.Equals("Int") || field.Type.Equals("Bool"))
                    sqlString += " int null";
                else if (field.Type.Equals("Double") || field.Type.Equals("Money"))
                    sqlString += " decimal(" + field.FieldLenth + "," + field.FielddeciLenth + ")";
                else if (field.Type.Equals("MulRef"))
                {
                    // MulRef replaces the whole ALTER with a conditional CREATE TABLE for the link
                    // table named MulRefTable. It has two uniqueidentifier columns, for example
                    // [IDCustomer] and [IDProduct] when the object is Customer and LinkObject is
                    // Product. Nothing is added to the main table.
                    sqlString = "if not exists (select * from sysobjects where name = N'" + Esc(field.MulRefTable) + "')  Create Table " + QuoteName(field.MulRefTable);
                    sqlString = sqlString + " (" + QuoteName("ID" + objectName) + " uniqueidentifier not null ,";
                    sqlString = sqlString + QuoteName("ID" + field.LinkObject) + "  uniqueidentifier not null ) ON [PRIMARY]";
                }
                //function类型的字段，只需建立数据字典，不需要添加数据库表里的字段
                //AssistantField辅助字段，用于超链接字段，item依赖，需要加入到数据字典，正常界面显示还是原来的但不能添加，需要保存在处理。
                if (field.Type == "Fun" || field.AssistantField)
                    sqlString = "";
                
                // Fun and AssistantField fields cleared the statement just above, so they get only
                // a dictionary row and no DDL.
                if(sqlString != "")
                    dbSession.execute(sqlString);
                // The new id is written back into the caller's Field, so the caller can read it
                // after the call returns.
                field.ID = TGuid.NewGuid();
                StringBuilder sqlInsert = new StringBuilder();
                // The 24 listed columns must stay in the same order as the values appended below.
                // lSys is always the literal 0, and boolean properties are written as 1 or 0.
                sqlInsert.Append("insert into sys_field( id,object,name,title,type,fieldlength,decilength,lSys,lPos,LinkObject,idEnum,notNull,readOnly,refDispField,lCustomer,showicon,primarykey,limited,fun,mask,defaultvalue,MulRefTable,AssistantField,AllowEditEnum)values(");
                sqlInsert.Append("'").Append(Esc(field.ID)).Append("',");
                sqlInsert.Append("'").Append(Esc(objectName)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Name)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Title)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Type)).Append("',");
                sqlInsert.Append(" ").Append(field.FieldLenth).Append(",");
                sqlInsert.Append(" ").Append(field.FielddeciLenth).Append(",");
                sqlInsert.Append(" 0,").Append(field.LPos).Append(",");
                sqlInsert.Append("'").Append(Esc(field.LinkObject)).Append("', ");
                // A null or empty IDEnum is stored as SQL NULL rather than '', unlike the other
                // text values, which Esc turns into ''.
                if (field.IDEnum == null || field.IDEnum == "")
                    sqlInsert.Append("Null, ");
                else
                    sqlInsert.Append("'").Append(Esc(field.IDEnum)).Append("', ");
                sqlInsert.Append(" ").Append(field.NotNull ? 1 : 0).Append(" , ");
                sqlInsert.Append(" ").Append(field.ReadOnly ? 1 : 0).Append(",  ");
                sqlInsert.Append(" '").Append(Esc(field.RefDispField)).Append("',");
                sqlInsert.Append(field.Customer ? 1 : 0).Append(", ");
                sqlInsert.Append(field.ShowIcon ? 1 : 0 ).Append(",");
                sqlInsert.Append(field.PrimaryKey ? 1 : 0).Append(",");
                sqlInsert.Append("'").Append(Esc(field.Limited)).Append("', ");
                sqlInsert.Append("'").Append(Esc(field.Function)).Append("', ");
                sqlInsert.Append("'").Append(Esc(field.Mask)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.DefauleValue)).Append("', ");
                sqlInsert.Append("'").Append(Esc(field.MulRefTable)).Append("', ");
                sqlInsert.Append(field.AssistantField ? 1 : 0).Append(",");
                sqlInsert.Append(field.AllowEditEnum ? 1 : 0);
                sqlInsert.Append(")");
                dbSession.execute(sqlInsert.ToString());

                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (DatabaseError de)
            {
                // Database errors are logged, rolled back and wrapped in a ServiceError that
                // carries the object name and the original error. Any other exception is rethrown
                // as it is by the next catch.
                log.Warn(de.Message);
                dbSession.rollback();
                ServiceError se = new ServiceError(objectName, "创建字段错误", null, de);
                throw (se);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 增加字段(只是创建了一个数据字典，并没有创建真实字段，而是从存在但未用的字段里取了一个字段名)
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void AddField(string objectName, Field field)
        {
            // Creates no physical column. Instead it takes over the first column of the main table
            // that has no dictionary row yet, has the matching database type and is large enough.
            // field.Name is overwritten with that column's name.
            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                // The duplicate check uses the caller's field.Name against the dictionary,
                // case-insensitively, before the name can be replaced below.
                Field[] fields = getAllFieldByObject(objectName);
                foreach (Field f in fields)
                {
                    if (f.Name.ToLower().Equals(field.Name.ToLower()))
                        throw new Exception("数据字典已存在同样的字段！");
                }

                // Maps the dictionary type to the database type name that a free column must have.
                // Text, date, Enum, Ref and MulRef types all need nvarchar; Int and Bool need int;
                // Money and Double need decimal. Any other type keeps the default nvarchar.
                string type = "nvarchar";
                if (field.Type.Equals("Text") ||
                    field.Type.Equals("LongText") ||
                    field.Type.Equals("Link") ||
                    field.Type.Equals("BigText") ||
                    field.Type.Equals("LongDate") ||
                    field.Type.Equals("Date") ||
                    field.Type.Equals("Enum") ||
                    field.Type.Equals("Ref") ||
                    field.Type.Equals("MulRef"))
                {
                    type = "nvarchar";
                }
                else if (field.Type.Equals("Int") || field.Type.Equals("Bool"))
                {
                    type = "int";
                }
                else if (field.Type.Equals("Money") || field.Type.Equals("Double"))
                {
                    type = "decimal";
                }


                // The transaction starts only after the duplicate check and type mapping. The
                // column metadata below is read through this same session.
                dbSession.beginTransaction();

                ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
                DataTable table = dbSession.TableFieldInfo(ob.MainTable);
                FieldInfo[] columns = new FieldInfo[table.Rows.Count];
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i] = new FieldInfo();

                    DataRow dr = table.Rows[i];
                    columns[i].Name = dr["ColumnName"].ToString();
                    columns[i].Type = dr["DataTypeName"].ToString();
                    columns[i].ColumnSize = StringUtils.object2int(dr["ColumnSize"]);
                    columns[i].NumericPrecision = StringUtils.object2int(dr["NumericPrecision"]);
                    columns[i].NumericScale = StringUtils.object2int(dr["NumericScale"]);
                }

                // Remembers the last size failure, so when no column fits, the "too long" message
                // is thrown instead of the generic "no free column" message.
                bool tooLong = false;
                String showString = "";
                foreach (FieldInfo fi in columns)
                {
                    bool used = false;
                    foreach (Field f in fields)
                    {
                        if (f.Name.ToLower().Equals(fi.Name.ToLower()))
                        {
                            used = true;
                            break;
                        }
                    }

                    // A column is a candidate only if no dictionary row has its name and its
                    // DataTypeName equals the mapped type exactly. The first candidate in table
                    // order that fits wins, and the loop stops there.
                    if (!used)
                    {
                        if (fi.Type.Equals(type))
                        {
                            if (fi.Type.Equals("nvarchar"))
                            {
                                // For nvarchar, the requested length must not exceed ColumnSize.
                                // For example, a Text field of length 100 skips a free
                                // nvarchar(50), setting tooLong, and takes a later free
                                // nvarchar(200).
                                if (field.FieldLenth > fi.ColumnSize)
                                {
                                    showString = "字段长度太长!";
                                    tooLong = true;
                                }
                                else
                                {
                                    field.Name = fi.Name;
                                    break;
                                }
                            }
                            else if (fi.Type.Equals("int") || fi.Type.Equals("decimal"))
                            {
                                // For int and decimal, the requested length is compared with the
                                // precision and the decimal length with the scale. So
                                // decimal(10,2) accepts 10/2 but rejects 12/2 or 10/4.
                                if (field.FieldLenth > fi.NumericPrecision)
                                {
                                    showString = "字段小数位前长度太长!";
                                    tooLong = true;
                                }
                                else if (field.FielddeciLenth > fi.NumericScale)
                                {
                                    showString = "字段小数位后长度太长!";
                                    tooLong = true;
                                }
                                else
                                {
                                    field.Name = fi.Name;
                                    break;
                                }
                            }
                        }
                    }
                }


                // field.Name changes only when a column was taken above, so otherwise this test
                // sees the value the caller passed in.
                if (field.Name == null || field.Name.Equals(""))
                {
                    if (tooLong)
                        throw new Exception(showString);
                    throw new Exception("数据库表没有可用的字段了！");
                }

                field.ID = TGuid.NewGuid();

                StringBuilder sqlInsert = new StringBuilder();
                // Writes 16 columns, with lSys always 0 and lCustomer always 1 (the final
                // literal). Unlike CreateField, this insert has no fun, mask, default value,
                // MulRefTable or AssistantField values.
                sqlInsert.Append("insert into sys_field( id,object,name,title,type,fieldlength,decilength,lSys,lPos,LinkObject,idEnum,notNull,readOnly,refDispField,AllowEditEnum,lCustomer)values(");
                sqlInsert.Append("'").Append(Esc(field.ID)).Append("',");
                sqlInsert.Append("'").Append(Esc(objectName)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Name)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Title)).Append("',");
                sqlInsert.Append("'").Append(Esc(field.Type)).Append("',");
                sqlInsert.Append(" ").Append(field.FieldLenth).Append(",");
                sqlInsert.Append(" ").Append(field.FielddeciLenth).Append(",");
                sqlInsert.Append(" 0,").Append(field.LPos).Append(",");
                sqlInsert.Append("'").Append(Esc(field.LinkObject)).Append("', ");
                if (field.IDEnum == null || field.IDEnum == "")
                    sqlInsert.Append("Null, ");
                else
                    sqlInsert.Append("'").Append(Esc(field.IDEnum)).Append("', ");
                sqlInsert.Append(" ").Append(field.NotNull ? 1 : 0).Append(" , ");
                sqlInsert.Append(" ").Append(field.ReadOnly ? 1 : 0).Append(",  ");
                sqlInsert.Append(" '").Append(Esc(field.RefDispField)).Append("',");
                sqlInsert.Append(" ").Append(field.AllowEditEnum ? 1 : 0).Append(",  ");
                sqlInsert.Append("  1");

                sqlInsert.Append(")");
                dbSession.execute(sqlInsert.ToString());


                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                // The only catch in this file that does not log before rolling back; it rethrows
                // the exception unchanged.
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }

        }

        /// <summary>
        /// 修改字段属性
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void updateField(string objectName, Field field)
        {
            // Updates only the dictionary row, found by field.ID; it never alters the table.
            // Before the update, it checks the new sizes against the physical column of the same
            // name.
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                // Uses BusinessObjectHelper directly, while the other methods go through
                // BusinessObjectService. The column metadata is read through a second session, not
                // dbSession.
                ObjectAttr ob = DBhelper.BusinessObjectHelper.getObjectByName(objectName);
                DataTable table = DBSessionFactory.getDBSession().TableFieldInfo(ob.MainTable);
                FieldInfo[] fields = new FieldInfo[table.Rows.Count];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = new FieldInfo();

                    DataRow dr = table.Rows[i];
                    fields[i].Name = dr["ColumnName"].ToString();
                    fields[i].Type = dr["DataTypeName"].ToString();
                    fields[i].ColumnSize = StringUtils.object2int(dr["ColumnSize"]);
                    fields[i].NumericPrecision = StringUtils.object2int(dr["NumericPrecision"]);
                    fields[i].NumericScale = StringUtils.object2int(dr["NumericScale"]);
                }

                // The same mapping as in AddField, except that Ref and MulRef map to
                // uniqueidentifier here. A column of another type is not size-checked at all.
                string type = "nvarchar";
                if (field.Type.Equals("Text") || field.Type.Equals("LongText") || field.Type.Equals("Link") || field.Type.Equals("BigText") || field.Type.Equals("LongDate") || field.Type.Equals("Date") || field.Type.Equals("Enum"))
                {
                    type = "nvarchar";
                }
                else if (field.Type.Equals("Ref") || field.Type.Equals("MulRef"))
                {
                    type = "uniqueidentifier";
                }
                else if (field.Type.Equals("Int") || field.Type.Equals("Bool"))
                {
                    type = "int";
                }
                else if (field.Type.Equals("Money") || field.Type.Equals("Double"))
                {
                    type = "decimal";
                }

                // Sizes are checked only when the table has a column with this name and the
                // expected type. If there is no such column, the update proceeds without any
                // check.
                foreach (FieldInfo fi in fields)
                {
                    if (field.Name.ToLower().Equals(fi.Name.ToLower()))
                    {
                        if (fi.Type.Equals(type))
                        {
                            if (fi.Type.Equals("nvarchar"))
                            {
                                if (field.FieldLenth > fi.ColumnSize)
                                {
                                    string showString = "字段长度太长!";
                                    throw new Exception(showString);
                                }
                            }
                            else if (fi.Type.Equals("int") || fi.Type.Equals("decimal"))
                            {
                                if (field.FieldLenth > fi.NumericPrecision)
                                {
                                    string showString = "字段小数位前长度太长!";
                                    throw new Exception(showString);
                                }
                                else if (field.FielddeciLenth > fi.NumericScale)
                                {
                                    string showString = "字段小数位后长度太长!";
                                    throw new Exception(showString);
                                }
                            }
                            break;
                        }
                    }
                }

                // A null text property is written as '', except DefauleValue, which is left out of
                // the SET list when null so the stored default is kept. lCustomer, Visible, fun,
                // mask, MulRefTable and assistantfield are not touched here; updateDBField writes
                // those.
                StringBuilder sqlInsert = new StringBuilder();
                sqlInsert.Append("update sys_field set name =").Append("'").Append(Esc(field.Name)).Append("',");
                sqlInsert.Append("title='").Append(Esc(field.Title)).Append("',");
                sqlInsert.Append("type='").Append(Esc(field.Type)).Append("',");
                sqlInsert.Append("fieldlength= ").Append(field.FieldLenth).Append(",");
                sqlInsert.Append("decilength= ").Append(field.FielddeciLenth).Append(", ");
                sqlInsert.Append("lPos= ").Append(field.LPos).Append(", ");
                sqlInsert.Append("linkObject= '").Append(Esc(field.LinkObject)).Append("',  ");
                if (field.IDEnum == null || field.IDEnum == "")
                    sqlInsert.Append("idEnum= Null,  ");
                else
                    sqlInsert.Append("idEnum= '").Append(Esc(field.IDEnum)).Append("',  ");
                sqlInsert.Append("notNull=   ").Append(field.NotNull ? 1 : 0).Append(" ,  ");
                sqlInsert.Append("readOnly=  ").Append(field.ReadOnly ? 1 : 0).Append(" ,   ");
                sqlInsert.Append("refDispField='").Append(Esc(field.RefDispField)).Append("', ");
                sqlInsert.Append("parentField='").Append(Esc(field.ParentField)).Append("', ");
                if(field.DefauleValue != null)
                    sqlInsert.Append("defaultvalue= '").Append(Esc(field.DefauleValue)).Append("', ");
                sqlInsert.Append("primarykey=").Append(field.PrimaryKey ? 1 : 0).Append(",");
                sqlInsert.Append("limited=N'").Append(Esc(field.Limited)).Append("', ");
                sqlInsert.Append("showicon=").Append(field.ShowIcon ? 1 : 0).Append(", ");
                sqlInsert.Append("AllowEditEnum=").Append(field.AllowEditEnum? 1:0).Append(" ");//枚举是否可编辑
                // Only the id selects the row; objectName is not part of the filter.
                sqlInsert.Append(" where id='").Append(Esc(field.ID)).Append("'");
                dbSession.execute(sqlInsert.ToString());


                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }

        }

        /// <summary>
        /// 修改字段属性
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void updateDBField(string objectName, Field field)
        {
            // Changes the physical column with ALTER COLUMN, using the same type mapping as
            // CreateField, then rewrites the full dictionary row by id. There is no size check
            // against the existing column, so the database decides whether the change is allowed.
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);

                string sqlString = "ALTER TABLE " + ob.MainTable + " ALTER COLUMN " + QuoteName(field.Name) + " ";
                if (field.Type.Equals("Text") || field.Type.Equals("LongText") || field.Type.Equals("BigText") || field.Type.Equals("Link"))//超链接
                {
                    sqlString += " nvarchar(" + field.FieldLenth + ") null";
                }
                else if (field.Type.Equals("Enum"))
                    sqlString += " nvarchar(32) null";
                else if (field.Type.Equals("Ref"))
                {
                    sqlString += " uniqueidentifier ";
                }
                else if (field.Type.Equals("LongDate") || field.Type.Equals("Date"))
                {
                    if (field.Customer)
                        sqlString += " nvarchar(200) null";//添加用户自定义日期，改成varchar类型，不含时分秒
                    else
                        sqlString += " datetime null";
                }
                else if (field.Type.Equals("Int") || field.Type.Equals("Bool"))
                    sqlString += " int null";
                else if (field.Type.Equals("Double") || field.Type.Equals("Money"))
                    sqlString += " decimal(" + field.FieldLenth + "," + field.FielddeciLenth + ")";

                // For MulRef, the ALTER COLUMN is replaced by the same conditional link-table
                // CREATE that CreateField uses, so an existing link table is left as it is.
                if (field.Type.Equals("MulRef"))
                {
                    sqlString = "if not exists (select * from sysobjects where name = N'" + Esc(field.MulRefTable) + "')  Create Table " + QuoteName(field.MulRefTable);
                    sqlString = sqlString + " (" + QuoteName("ID" + objectName) + " uniqueidentifier not null ,";
                    sqlString = sqlString + QuoteName("ID" + field.LinkObject) + "  uniqueidentifier not null ) ON [PRIMARY]";
                }
                // Fun and AssistantField fields get no DDL, matching CreateField.
                if (field.Type == "Fun" || field.AssistantField)
                    sqlString = "";
                if (sqlString != "")
                    dbSession.execute(sqlString);

                StringBuilder sqlInsert = new StringBuilder();
                sqlInsert.Append("update sys_field set name =").Append("'").Append(Esc(field.Name)).Append("',");
                sqlInsert.Append("title='").Append(Esc(field.Title)).Append("',");
                sqlInsert.Append("type='").Append(Esc(field.Type)).Append("',");
                sqlInsert.Append("fieldlength= ").Append(field.FieldLenth).Append(",");
                sqlInsert.Append("decilength= ").Append(field.FielddeciLenth).Append(", ");
                sqlInsert.Append("lPos= ").Append(field.LPos).Append(", ");
                sqlInsert.Append("linkObject= '").Append(Esc(field.LinkObject)).Append("',  ");
                if (field.IDEnum == null || field.IDEnum == "")
                    sqlInsert.Append("idEnum= Null,  ");
                else
                    sqlInsert.Append("idEnum= '").Append(Esc(field.IDEnum)).Append("',  ");
                sqlInsert.Append("notNull=   ").Append(field.NotNull ? 1 : 0).Append(" ,  ");
                sqlInsert.Append("readOnly=  ").Append(field.ReadOnly ? 1 : 0).Append(" ,   ");
                sqlInsert.Append("refDispField='").Append(Esc(field.RefDispField)).Append("',");
                // Unlike updateField, this update also writes lCustomer, Visible, Fun, mask,
                // MulRefTable and assistantfield. defaultvalue is always written here, as '' when
                // it is null.
                sqlInsert.Append("lCustomer=").Append(field.Customer ? 1 : 0).Append(", ");
                sqlInsert.Append("Visible=").Append(field.Visible ? 1 : 0).Append(", ");
                sqlInsert.Append("parentField='").Append(Esc(field.ParentField)).Append("', ");
                sqlInsert.Append("primarykey=").Append(field.PrimaryKey ? 1 : 0).Append(",");
                sqlInsert.Append("limited=N'").Append(Esc(field.Limited)).Append("', ");
                sqlInsert.Append("Fun=N'").Append(Esc(field.Function)).Append("', ");
                sqlInsert.Append("mask=N'").Append(Esc(field.Mask)).Append("', ");
                sqlInsert.Append("showicon=").Append(field.ShowIcon ? 1 : 0).Append(", ");
                sqlInsert.Append("defaultvalue=N'").Append(Esc(field.DefauleValue)).Append("', ");
                sqlInsert.Append("MulRefTable=N'").Append(Esc(field.MulRefTable)).Append("', ");
                sqlInsert.Append("assistantfield=").Append(field.AssistantField ? 1 : 0).Append(" ,");
                sqlInsert.Append("AllowEditEnum=").Append(field.AllowEditEnum ? 1: 0).Append(" ");//枚举是否可编辑
                sqlInsert.Append(" where id='").Append(Esc(field.ID)).Append("'");
                dbSession.execute(sqlInsert.ToString());


                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }

        }

        /// <summary>
        /// 删除字段
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void DropField(string objectName, Field field)
        {
            // Drops the physical column only if syscolumns shows it on the main table. Then it
            // removes the dictionary row and every reference to the field id in group membership,
            // per-user list columns and list defaults, all in one transaction.
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
                dbSession.execute("if exists ( select 1 from  syscolumns  where name='" + Esc(field.Name) + "' and id =(object_id('" + Esc(ob.MainTable) + "'))) Alter table " + ob.MainTable + " drop column " + QuoteName(field.Name));
                dbSession.execute("delete from sys_field where id='" + Esc(field.ID) + "'");

                dbSession.execute("delete from sys_UI_FieldGroupField where idField='" + Esc(field.ID) + "'");
                dbSession.execute("delete from Sys_ListViewColumn where idField='" + Esc(field.ID) + "'");
                dbSession.execute("delete from Sys_ListViewDefault where idField='" + Esc(field.ID) + "'");

                dbSession.commit();

                // Three events follow the commit because a dropped field affects the field list,
                // the form groups and the list columns.
                EntityCache.setObjectFieldsChanged(objectName);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "fieldGroup_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "dispfield_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 删除字段,不删除物理字段
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        public void RemoveField(string objectName, Field field)
        {
            // Does the same as DropField but keeps the physical column, so its data stays in the
            // table while the field disappears from the dictionary, forms and lists.
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();

                ObjectAttr ob = new BusinessObjectService().getObjectByName(objectName);
                dbSession.execute("delete from sys_field where id='" + Esc(field.ID) + "'");

                dbSession.execute("delete from sys_UI_FieldGroupField where idField='" + Esc(field.ID) + "'");
                dbSession.execute("delete from Sys_ListViewColumn where idField='" + Esc(field.ID) + "'");
                dbSession.execute("delete from Sys_ListViewDefault where idField='" + Esc(field.ID) + "'");

                dbSession.commit();

                EntityCache.setObjectFieldsChanged(objectName);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "fieldGroup_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "dispfield_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 获取业务对象下所有字段
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public Field[] getFieldByObject(string objectName)
        {
            // Returns only user-visible dictionary rows: lSys 0 or NULL, so rows marked by
            // Add4SysField or TableInfo2DictInfo are left out, ordered by lPos.
            return DBhelper.FieldHelper.getField(" object='" + Esc(objectName) + "'  and (lSys=0 or lsys is null) order by lPos");
        }

        /// <summary>
        /// Returns one string triple per UI group of the object: id, gettitle and lVisible. A NULL
        /// lVisible is returned as "0".
        /// </summary>
        public string[][] getUIFieldGroupByObject(string objectName)
        {
            string sql = " select id,gettitle,lVisible from sys_ui_fieldgroup where object='" + Esc(objectName) + "'";
            IList list = DBSessionFactory.getDBSession().find(sql);
            string[][] result = new string[list.Count][];
            for (int i = 0; i < result.Length; i++)
            {
                IList row = (IList)list[i];
                result[i] = new string[3];
                result[i][0] = row[0].ToString();
                result[i][1] = row[1].ToString();
                result[i][2] = row[2] == null ? "0" : row[2].ToString();
            }


            return result;
        }

        /// <summary>
        /// Each entry of selectedFieldGroup is [id, title], and its array index becomes the group's
        /// position.
        /// </summary>
        public void UpdateFieldGroup(string objectName, string[][] selectedFieldGroup)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                dbSession.beginTransaction();

                // First every group of the object is reset: title back to gettitle, hidden, and
                // lPos 1000. The loop then shows the selected groups. For example,
                // [[g2,"A"],[g1,"B"]] leaves g2 at lPos 0, g1 at lPos 1 and every other group
                // hidden at 1000, after them.
                dbSession.execute("update sys_ui_fieldgroup set title=gettitle, lVisible=0,lPos=1000 where object='" + Esc(objectName) + "'");
                for (int i = 0; i < selectedFieldGroup.Length; i++)
                {
                    dbSession.execute("update sys_ui_fieldgroup  set lVisible=1" +
                                       ",title='" + Esc(selectedFieldGroup[i][1]) + "'" +//实现界面组级修改，名称不需要国际化
                                       ",lPos=" + i + " where id='" + Esc(selectedFieldGroup[i][0]) + "' and object='" + Esc(objectName) + "'");

                    dbSession.execute("update sys_ui_fieldgroup  set title='" + Esc(selectedFieldGroup[i][1]) + "'" +
                                       " where id='" + Esc(selectedFieldGroup[i][0]) + "' and (title is null or title='') and object='" + Esc(objectName) + "'");
                }
                dbSession.commit();

                // Only the group event is sent; EntityCache is not flagged because sys_field is
                // not changed.
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "fieldGroup_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }


        /// <summary>
        /// Returns the form layout: one Field per group membership, ordered by its position in the
        /// form, with the object's ID field placed first. The select list fixes the row indexes
        /// used below: 0 id through 11 refDispField, 12 idGroup, 13 parentField, 14 showicon
        /// through 18 mask, 19 defaultvalue, 20 assistantfield, 21 allowEditEnum, 22 mulreftable
        /// and 23 visible.
        /// </summary>
        public Field[] getUIFieldByObject(string objectName)
        {
            //查询其他分组的字段
            string sql = "select f.id,f.name,f.gettitle ";
            sql += ",f.type,fieldLength,deciLength,f.lPos,f.LinkObject,f.idEnum,f.notNull,f.readOnly,refDispField ,fgf.idGroup,f.parentField ,f.showicon,f.primarykey,f.limited,f.fun,f.mask,f.defaultvalue,f.assistantfield,f.allowEditEnum,f.mulreftable ,f.visible";
            sql += " from sys_field F";
            // Inner joins keep only fields that belong to a group of the same object, so a field
            // without a group never appears here. A field in two groups appears twice.
            sql += " inner join sys_ui_fieldgroupfield fgf on fgf.idField=f.id and f.object=fgf.object";
            sql += " inner join sys_ui_fieldgroup  fg on fg.id=fgf.idGroup and fg.object=fgf.object";
            sql += " where f.object='" + Esc(objectName) + "' ";

            Ufida.T.EAP.Interface.login.LoginUser user = (Ufida.T.EAP.Interface.login.LoginUser)Ufida.T.EAP.Aop.Session.SessionManager.getSession().getAttribute("user");

            sql += "order by fgf.lPos ";

            IList list = DBSessionFactory.getDBSession().find(sql);
            IList fieldList = new System.Collections.ArrayList();
            for (int i = 0; i < list.Count; i++)
            {
                IList row = (IList)list[i];
                Field f = new Field();
                f.ID = row[0].ToString();
                f.Name = row[1].ToString();
                f.Title = row[2].ToString();
                f.Type = row[3].ToString();
                f.FieldLenth = StringUtils.object2int(row[4]);
                f.FielddeciLenth = StringUtils.object2int(row[5]);
                f.LPos = StringUtils.object2int(row[6]);
                f.LinkObject = row[7] == null ? "" : row[7].ToString();
                f.IDEnum = row[8] == null ? "" : row[8].ToString();
                f.NotNull = row[9] == null ? false : (row[9].ToString().Equals("1") ? true : false);
                f.ReadOnly = row[10] == null ? false : (row[10].ToString().Equals("1") ? true : false);
                f.RefDispField = row[11] == null ? "" : row[11].ToString();
                string idGroup = row[12] == null ? "" : row[12].ToString();
                // The stored default is set before the enum block below, so for an enum field the
                // item marked isDefault replaces it.
                f.DefauleValue = row[19] == null ? "" : row[19].ToString();
                f.IdGroup = idGroup;
                f.ParentField = row[13] == null ? "" : row[13].ToString();
                if (!f.IDEnum.Equals(""))
                {
                    // Loads the enum items by object and field name as [key, name] pairs. If more
                    // than one item is flagged isDefault, the last one becomes DefauleValue.
                    EnumItem[] eis = (new FieldEnumService()).getEnumItemByEnum(objectName, f.Name);
                    string[][] ee = new string[eis.Length][];
                    for (int j = 0; j < eis.Length; j++)
                    {
                        ee[j] = new string[2];
                        ee[j][0] = eis[j].Key;
                        ee[j][1] = eis[j].Name;
                        if (eis[j].isDefault)
                            f.DefauleValue = eis[j].Key;
                    }
                    f.EnumList = ee;
                }
                f.ShowIcon = row[14] == null ? false : (row[14].ToString() == "1" ? true : false);
                f.PrimaryKey = row[15] == null ? false : (row[15].ToString() == "1" ? true : false);
                f.Limited = row[16] == null ? "" : row[16].ToString();
                f.Function = row[17] == null ? "" : row[17].ToString();
                f.Mask = row[18] == null ? "" : row[18].ToString();
                f.AssistantField = row[20] == null ? false : (row[20].ToString().Equals("1") ? true : false);
                f.AllowEditEnum = row[21] == null ? false : (row[21].ToString().Equals("1") ? true : false);
                f.MulRefTable = row[22] == null ? "" : row[22].ToString();
                // Visible is true only when the value is a boxed int equal to 1, because
                // object.Equals compares type as well. The other flags compare ToString() with "1"
                // instead.
                f.Visible = row[23] == null ? false : (row[23].Equals(1) ? true : false);
                fieldList.Add(f);
            }

            Field[] result = new Field[fieldList.Count];
            fieldList.CopyTo(result, 0);

            // The result is one slot longer than the grouped fields, and slot 0 holds the object's
            // ID field, hidden, in the first field's group. For example, three grouped fields give
            // [ID, f0, f1, f2]. If getIDbyObject returns null, slot 0 stays null.
            Field[] result2 = new Field[result.Length + 1];
            result2[0] = DBhelper.FieldHelper.getIDbyObject(objectName);
            if (result2[0] != null)
                result2[0].Visible = false;

            if (result2[0] != null && result.Length > 0)
                result2[0].IdGroup = result[0].IdGroup;

            for (int i = 0; i < fieldList.Count; i++)
            {
                result2[i + 1] = result[i];
            }
            result = result2;



            return result;
        }

        /// <summary>
        /// 保存业务对象布局
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <param name="fs">字段</param>
        /// <param name="fieldGroup">界面分组</param>
        public void saveUIFieldOfObject(string objectName, Field[] fs, string[][] fieldGroup)
        {

            // Saves the whole form layout in one transaction. Groups are upserted by id and groups
            // no longer listed are deleted. All memberships are deleted and rebuilt in the order
            // of fs, and each field's title is updated in the current language.
            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                dbSession.beginTransaction();

                //////////1/////////先保存界面分组///////////
                string idgroups = "";
                for (int i = 0; i < fieldGroup.Length; i++)
                {
                    // Collects the quoted group ids, for example 'g1','g2', with the trailing
                    // comma removed below, for the NOT IN filter.
                    idgroups += "'" + Esc(fieldGroup[i][0]) + "',";

                    string insert = "insert into Sys_UI_FieldGroup(id,title,object,lVisible)values('"
                                        + Esc(fieldGroup[i][0]) + "','" + Esc(fieldGroup[i][1]) + "','" + Esc(objectName) + "',1)";
                    string update = "update Sys_UI_FieldGroup set title='" + Esc(fieldGroup[i][1])
                                        + "' where id='" + Esc(fieldGroup[i][0]) + "'";
                    // Inserts a new group as visible. For an existing group it changes only the
                    // title, leaving visibility and position as they were.
                    string upsert = "if exists(select id from Sys_UI_FieldGroup where id='" + Esc(fieldGroup[i][0]) + "') "
                                    + update + " else " + insert;

                    dbSession.execute(upsert);
                }
                if (idgroups.Length > 1)
                    idgroups = idgroups.Remove(idgroups.Length - 1);
                // Deletes the object's groups that were not passed in. With an empty fieldGroup
                // the NOT IN filter is dropped and every group of the object is deleted.
                dbSession.execute("delete from Sys_UI_FieldGroup where object ='" + Esc(objectName)
                                + "'" + (idgroups.Length > 0 ? " and id not in(" + idgroups + ")" : ""));

                // All memberships of the object are removed before the loop, so after the save the
                // form contains exactly the fields in fs.
                dbSession.execute("delete from Sys_UI_FieldGroupField where object ='" + Esc(objectName) + "'");

                //////////2/////////保存分组中的字段信息///////////
                string insertGroupField = "insert into Sys_UI_FieldGroupField(id,idField,object,idGroup,lPos)values(";
                for (int i = 0; i < fs.Length; i++)
                {
                    string sqlGroupField = insertGroupField;
                    string idFIeld = "";
                    string idGroup = "";
                    // A null or empty field id or group id is stored as SQL NULL. The position is
                    // the field's index in fs.
                    if (fs[i].ID == null || fs[i].ID == "")
                        idFIeld = "Null";
                    else
                        idFIeld = "'" + Esc(fs[i].ID) + "'";

                    if (fs[i].IdGroup == null || fs[i].IdGroup == "")
                        idGroup = "Null";
                    else
                        idGroup = "'" + Esc(fs[i].IdGroup) + "'";

                    sqlGroupField += "'" + TGuid.NewGuid() + "'," + idFIeld + ",'"
                                        + Esc(objectName) + "'," + idGroup + "," + i + ")";
                    dbSession.execute(sqlGroupField);

                    //区别按个性字段多语言
                    Ufida.T.EAP.Aop.Session.UserSession s = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
                    // The session attribute "lang" must be set, otherwise ToString throws
                    // NullReferenceException and the whole save is rolled back.
                    String lang = s.getAttribute("lang").ToString();
                    // Updates the title only if an Sys_I18N row already exists for this field and
                    // language; no row is inserted when there is none.
                    string upsertI18N = "if exists(select sourceid from Sys_I18N where sourceid='" + Esc(fs[i].ID) + "' and " +
                    "Language = '" + Esc(lang) + "') update Sys_I18N set title='" + Esc(fs[i].Title) + "' where sourceid='" + Esc(fs[i].ID) + "'" +
                    " and Language = '" + Esc(lang) + "'";
                    dbSession.execute(upsertI18N);
                }
                dbSession.commit();

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "fieldGroup_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                // Every failure reaches the caller as a ServiceError with a fixed message; the
                // original exception is only logged.
                throw new ServiceError("保存界面失败");
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 保存模版信息
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="tempateName"></param>
        public void saveUITemplate(string objectName, string tempateName)
        {
            // Keeps exactly one template row per object: the delete and the insert run in one
            // transaction. No cache flag or broadcast follows.
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();
                dbSession.execute("delete from Sys_UI_Template where object ='" + Esc(objectName) + "'");
                dbSession.execute("insert into Sys_UI_Template(id,object,template)values('" + TGuid.NewGuid() + "','" + Esc(objectName) + "','" + Esc(tempateName) + "')");
                dbSession.commit();
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 获取摸板信息
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public string getUITemplate(string objectName)
        {
            // Returns the template column of the first matching row, or null when the object has
            // none.
            IList list = DBSessionFactory.getDBSession().find("select id,object,template from Sys_UI_Template where object='" + Esc(objectName) + "'");
            if (list.Count > 0)
                return ((IList)list[0])[2].ToString();
            return null;
        }

        /// <summary>
        /// 获取列表界面元数据
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <returns>列表界面字段</returns>
        public ListDataView getListViewColumn(string objectName, string parentObject)
        {
            Ufida.T.EAP.Aop.Session.UserSession session = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            Ufida.T.EAP.Interface.login.LoginUser user = (Ufida.T.EAP.Interface.login.LoginUser)session.getAttribute("user");

            // The per-user column layout is looked up with the current user's UserID.
            return DBhelper.FieldHelper.getListViewColumn(objectName, parentObject, user.UserID);
        }


        public ListDataView getListViewColumnOfAllUser(string objectName, string parentObject)
        {
            Ufida.T.EAP.Aop.Session.UserSession session = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            Ufida.T.EAP.Interface.login.LoginUser user = (Ufida.T.EAP.Interface.login.LoginUser)session.getAttribute("user");

            // Passes null instead of a user id to the same helper, unlike getListViewColumn.
            return DBhelper.FieldHelper.getListViewColumn(objectName, parentObject, null);
        }

        /// <summary>
        /// 保存列表界面元数据
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <param name="parentObject">父对象</param>
        /// <param name="listView">列表界面视图对象</param>
        public void saveDispListCol(string objectName, string parentObject, ListDataView listView)
        {
            // Replaces the current user's list columns for this object and parent. Errors are
            // logged and rolled back but not rethrown, so the caller gets no sign of failure.
            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                Ufida.T.EAP.Interface.login.LoginUser user = (Ufida.T.EAP.Interface.login.LoginUser)Ufida.T.EAP.Aop.Session.SessionManager.getSession().getAttribute("user");
                string whereString = "";
                // A user with no UserID is given a fixed constant id, so every such user saves and
                // reads the same set of rows.
                if (user.UserID == null)
                    user.UserID = "{F973D5D5-A14B-4A60-80D7-22B7715AC000}";
                // A null parentObject matches rows whose parent is NULL or empty. The insert below
                // writes Esc(null), which becomes '', so these rows are stored with an empty
                // parent.
                if (parentObject != null) whereString = " and parentObject='" + Esc(parentObject) + "'";
                else whereString = " and (parentObject is null or parentObject='')";

                dbSession.beginTransaction();

                //如果相应的业务对象、签入人的自定义列数目相同，就只删除当前字段，否则的话，是修改了列的数目，所有相关字段的布局都要清除。
                System.Collections.IList list = dbSession.find("select count(*) from Sys_ListViewColumn where object='" + Esc(objectName) + "' and idEmployee='"
                                                                    + Esc(user.UserID) + "' " + whereString + " ");

                // The count is read before this delete. If the old count differs from the new
                // number of columns, the list-view cache in FieldHelper is cleared below.
                dbSession.execute("delete from Sys_ListViewColumn where object='" + Esc(objectName) + "' and idEmployee='"
                                                                    + Esc(user.UserID) + "' " + whereString + " ");


                string insert = " insert into Sys_ListViewColumn(id,object,parentobject,idEmployee,idField,columWidth,lPos) values(";
                StringBuilder sqlBuffer = new StringBuilder();

                int i = 0;

                // ColumnWidth must have at least as many entries as FieldArray. A shorter array
                // throws IndexOutOfRangeException, which the catch logs while rolling back.
                int[] width = listView.ColumnWidth;
                Field[] FieldArray = listView.FieldArray;

                if (list.Count != 0)
                {
                    IList rs = (ArrayList)list[0];
                    if (int.Parse(rs[0].ToString()) != FieldArray.Length)
                        DBhelper.FieldHelper.ClearListViewHash();
                }

                //更新字段列表 
                foreach (Field f in FieldArray)
                {

                    sqlBuffer.Append(insert);
                    sqlBuffer.Append("'").Append(TGuid.NewGuid()).Append("',");
                    sqlBuffer.Append("'").Append(Esc(objectName)).Append("',");
                    sqlBuffer.Append("'").Append(Esc(parentObject)).Append("',");
                    sqlBuffer.Append("'").Append(Esc(user.UserID)).Append("',");
                    sqlBuffer.Append("'").Append(Esc(f.ID)).Append("',");
                    sqlBuffer.Append(" ").Append(width[i]).Append(" ,");
                    // The post-increment writes the current index as lPos and then advances it, so
                    // the columns get positions 0, 1, 2 and widths in the same order.
                    sqlBuffer.Append(" ").Append(i++).Append(" )");

                    //如果相应的业务对象、签入人的自定义列数目相同，就只删除当前字段重新构造
                    dbSession.execute("delete from Sys_ListViewColumn where object='" + Esc(objectName) + "' and idEmployee='"
                                                                       + Esc(user.UserID) + "' " + whereString + " and idfield='" + Esc(f.ID) + "'");
                    dbSession.execute(sqlBuffer.ToString());
                    sqlBuffer.Length = 0;//清空
                }
                dbSession.commit();

                // This method broadcasts to OTHERFLAT, while saveDispListCol2AllUser uses ALL.
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "dispfield_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.OTHERFLAT);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
            }
            finally
            {
                dbSession.close();
            }
        }


        /// <summary>
        /// 保存列表界面元数据到所有CRM用户
        /// </summary>
        /// <param name="objectName">业务对象</param>
        /// <param name="parentObject">父对象</param>
        /// <param name="listView">列表界面视图对象</param>
        public void saveDispListCol2AllUser(string objectName, string parentObject, ListDataView listView)
        {
            // Resets the object's list layout for everyone. It deletes every per-user column row
            // and every default row for the object, without filtering on parentObject, then writes
            // the new defaults. Like saveDispListCol, it does not rethrow errors.
            DBSession dbSession = DBSessionFactory.getDBSession();

            try
            {
                string whereString = "";
                if (parentObject != null) whereString = " and parentObject='" + Esc(parentObject) + "'";
                else whereString = " and (parentObject is null or parentObject='')";

                dbSession.beginTransaction();
                dbSession.execute(" delete  Sys_ListViewColumn where object='" + Esc(objectName) + "'");
                dbSession.execute(" delete  Sys_ListViewDefault where object='" + Esc(objectName) + "'");

                string insert = " insert into Sys_ListViewDefault(object,idField,columWidth,lPos)values(";
                StringBuilder buf = new StringBuilder();
                int index = 0;

                int[] width = listView.ColumnWidth;
                Field[] FieldArray = listView.FieldArray;

                //更新字段列表 
                foreach (Field fd in FieldArray)
                {
                    buf.Append(insert);
                    buf.Append("'").Append(Esc(objectName)).Append("',");
                    buf.Append("'").Append(Esc(fd.ID)).Append("',");
                    buf.Append(" ").Append(width[index]).Append(" ,");
                    // lPos follows the order of FieldArray, and widths are read by the same index,
                    // so ColumnWidth must be at least as long as FieldArray.
                    buf.Append(" ").Append(index++).Append(" )");

                    dbSession.execute(buf.ToString());
                    buf.Length = 0;//清空
                }
                dbSession.commit();

                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "dispfield_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 新增用户自定义输入项
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool AddUserDefineField(string objectName, Field field)
        {
            // Takes the first free customerDefInput slot from Sys_UserDefine for the object,
            // registers it as a dictionary field with the caller's title and marks the slot used.
            // The method either returns true or throws.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                // The slots are ordered as strings, so for example customerDefInput10 comes before
                // customerDefInput2.
                sql = "select top 1 userDefFieldName,id from Sys_UserDefine where ObjectName='" + Esc(objectName) + "' and isUse = 0  and userDefFieldName like 'customerDefInput%' order by userDefFieldName asc";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)//是否存在可用的自定义输入字段
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    field.Name = iRow[0].ToString();
                    // The position is the object's dictionary row count plus one. If the count is
                    // not a boxed int, the cast throws, the empty catch swallows it, and the
                    // position stays 0.
                    sql = "select Count(*) from Sys_Field  where Object = '" + Esc(objectName) + "'";
                    System.Collections.IList list2 = dbSession.find(sql);
                    System.Collections.IList iRow2 = (System.Collections.IList)list2[0];
                    int Ipos = 0;
                    try
                    {
                        Ipos = (int)iRow2[0] + 1;
                    }
                    catch { }
                    field.LPos = Ipos;
                    //增加关系表的同名检查支持
                    Field[] fs = DBhelper.FieldHelper.getField(" object='" + Esc(objectName) + "' order by lPos");
                    // Rejects a title already used by any field of the object, system rows
                    // included, ignoring case. This check reads through FieldHelper, not through
                    // the transaction's session.
                    foreach (Field f in fs)
                    {
                        if (f.Title.ToLower().Equals(field.Title.ToLower()))
                            throw new ServiceError("AlreadyHaveField");
                    }
                    field.ID = TGuid.NewGuid();
                    StringBuilder sqlInsert = new StringBuilder();
                    // lSys is 0, idEnum is NULL, and lCustomer and visible are both 1. The field
                    // name is the slot name, which already exists as a column.
                    sqlInsert.Append("insert into sys_field( id,object,name,title,type,fieldlength,decilength,lSys,lPos,LinkObject,idEnum,notNull,readOnly,refDispField,AllowEditEnum,lCustomer,visible)values(");
                    sqlInsert.Append("'").Append(Esc(field.ID)).Append("',");
                    sqlInsert.Append("'").Append(Esc(objectName)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Name)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Title)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Type)).Append("',");
                    sqlInsert.Append(" ").Append(field.FieldLenth).Append(",");
                    sqlInsert.Append(" ").Append(field.FielddeciLenth).Append(",");
                    sqlInsert.Append(" 0,").Append(field.LPos).Append(",");
                    sqlInsert.Append("'").Append(Esc(field.LinkObject)).Append("', ");
                    sqlInsert.Append("Null, ");
                    sqlInsert.Append(" ").Append(field.NotNull ? 1 : 0).Append(" , ");
                    sqlInsert.Append(" ").Append(field.ReadOnly ? 1 : 0).Append(",  ");
                    sqlInsert.Append(" '").Append(Esc(field.RefDispField)).Append("',");
                    sqlInsert.Append(" ").Append(field.AllowEditEnum ? 1 : 0).Append(",  ");
                    sqlInsert.Append("  1,1");
                    sqlInsert.Append(")");
                    dbSession.execute(sqlInsert.ToString());

                    // Marks the slot used in the same transaction, so a failed insert also leaves
                    // the slot free.
                    sql = "update Sys_UserDefine set isUse = 1 where id = '" + Esc(iRow[1].ToString()) + "'";
                    dbSession.execute(sql);
                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                    return true;
                }
                else//没有可用字段，则不能新增并抛出错误
                {
                    throw new Ufida.T.EAP.ErrorInfo.ServiceError("UserDefineNumberMaxError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 删除用户个性化字段
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="id"></param>
        public void DelUserDefineInputField(string objectName, string id)
        {
            // Frees a user-defined input field only if its column in the data table, named "CRM_"
            // followed by the object name, holds no data and no form group uses the field. If the
            // id is not found, nothing is deleted and no event is sent.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select Name from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    string fieldName = iRow[0].ToString();
                    iRow.Clear();
                    // Any returned row counts as use, and the method throws "UsedIn_Table".
                    sql = "select " + QuoteName(fieldName) + " from " + QuoteName("CRM_" + objectName) + " where (" + QuoteName(fieldName) + "<> null  OR " + QuoteName(fieldName) + "<> '')";
                    list = dbSession.find(sql);
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_Table");
                    }
                    list.Clear();
                    sql = "select object from Sys_UI_FieldGroupField where object = '" + Esc(objectName) + "' and idField = '" + Esc(id) + "'";
                    list = dbSession.find(sql);
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_UI_FieldGroupField");
                    }
                    // Deletes the dictionary row and sets the slot of the same name back to free;
                    // the data column itself stays in the table.
                    sql = "delete from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                    dbSession.execute(sql);
                    sql = "update Sys_UserDefine set isUse = 0  where ObjectName = '" + Esc(objectName) + "' and  userDefFieldName = '" + Esc(fieldName) + "'";
                    dbSession.execute(sql);

                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                }
            }
            catch (ServiceError se)
            {
                // The two "UsedIn" errors are rethrown unchanged after rollback. Any other
                // exception is replaced by the generic delete error below.
                if (se != null)
                {
                    log.Warn(se.Message);
                    dbSession.rollback();
                    throw (se);
                }
                else
                {
                    throw new ServiceError("customerDefineDelError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();

                throw new ServiceError("customerDefineDelError");
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 修改用户自定义的输入类型值
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="width"></param>
        public void UpdataUserDefineInputField(string objectName, string id, string title, string width)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                // Another field of the object with the same title, compared by the database's own
                // string comparison, fails with "customerDefineHaveItem".
                sql = "select ID from Sys_Field where Title = '" + Esc(title) + "' and Object = '" + Esc(objectName) + "' and ID <> '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                    throw new ServiceError("customerDefineHaveItem");

                // int.Parse throws FormatException on a non-numeric width. The catch turns that,
                // like any other failure here, into "customerDefineUpdataError".
                sql = "update Sys_Field set Title = '" + Esc(title) + "' " +
                    ",FieldLength = " + int.Parse(width) + " where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                dbSession.execute(sql);

                dbSession.commit();
                EntityCache.setObjectFieldsChanged(objectName);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw new ServiceError("customerDefineUpdataError");
            }
            finally
            {
                dbSession.close();
            }
        }
        /// <summary>
        /// 新增用户自定义枚举项<主表>
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool AddUserDefineEnumFieldMain(string objectName, Field field)
        {
            // Same slot procedure as AddUserDefineField, but it uses customerDefEnum slots and
            // also creates a Sys_Enum header row that the new field points to.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select top 1 userDefFieldName,id from Sys_UserDefine where ObjectName='" + Esc(objectName) + "' and isUse = 0  and userDefFieldName like 'customerDefEnum%' order by userDefFieldName asc";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)//是否存在可用的自定义枚举字段
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    field.Name = iRow[0].ToString();
                    sql = "select Count(*) from Sys_Field  where Object = '" + Esc(objectName) + "'";
                    System.Collections.IList list2 = dbSession.find(sql);
                    System.Collections.IList iRow2 = (System.Collections.IList)list2[0];
                    int Ipos = 0;
                    try
                    {
                        Ipos = (int)iRow2[0] + 1;
                    }
                    catch { }
                    field.LPos = Ipos;
                    //增加关系表的同名检查支持
                    Field[] fs = DBhelper.FieldHelper.getField(" object='" + Esc(objectName) + "' order by lPos");
                    foreach (Field f in fs)
                    {
                        if (f.Title.ToLower().Equals(field.Title.ToLower()))
                            throw new ServiceError("AlreadyHaveField");
                    }
                    field.ID = TGuid.NewGuid();//字段ID
                    // Forces the type to Enum and creates a new enum id. ID and IDEnum are both
                    // written back into the caller's Field.
                    field.Type = "Enum";
                    field.IDEnum = TGuid.NewGuid();//字段下拉框的所有选项的ID，不包含字段ID
                    // The Sys_Enum row takes the field title as both name and tip and is tagged
                    // UserDefineEnum, which the delete and update methods below use to find it.
                    sql = "insert into Sys_Enum(id,name,tip,object) values('" + Esc(field.IDEnum) + "','" + Esc(field.Title) + "','" + Esc(field.Title) + "','UserDefineEnum')";
                    dbSession.execute(sql);//增加下拉框表(Sys_Enum)的默认记录
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("insert into sys_field( id,object,name,title,type,fieldlength,decilength,lSys,lPos,LinkObject,idEnum,notNull,readOnly,refDispField,AllowEditEnum,lCustomer,visible)values(");
                    sqlInsert.Append("'").Append(Esc(field.ID)).Append("',");
                    sqlInsert.Append("'").Append(Esc(objectName)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Name)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Title)).Append("',");
                    sqlInsert.Append("'").Append("Enum").Append("',");
                    sqlInsert.Append(" ").Append(field.FieldLenth).Append(",");
                    sqlInsert.Append(" ").Append(field.FielddeciLenth).Append(",");
                    sqlInsert.Append(" 0,").Append(field.LPos).Append(",");
                    sqlInsert.Append("'").Append(Esc(field.LinkObject)).Append("', ");
                    sqlInsert.Append("'").Append(Esc(field.IDEnum)).Append("', ");
                    sqlInsert.Append(" ").Append(field.NotNull ? 1 : 0).Append(" , ");
                    sqlInsert.Append(" ").Append(field.ReadOnly ? 1 : 0).Append(",  ");
                    sqlInsert.Append(" '").Append(Esc(field.RefDispField)).Append("',");
                    sqlInsert.Append(" ").Append(field.AllowEditEnum ? 1 : 0).Append(",  ");
                    sqlInsert.Append("  1,1");
                    sqlInsert.Append(")");
                    dbSession.execute(sqlInsert.ToString());

                    sql = "update Sys_UserDefine set isUse = 1 where id = '" + Esc(iRow[1].ToString()) + "'";
                    dbSession.execute(sql);
                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                    return true;
                }
                else//没有可用字段，则不能新增并抛出错误
                {
                    throw new Ufida.T.EAP.ErrorInfo.ServiceError("UserDefineNumberMaxError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 删除用户外挂枚举列<主表>
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="id"></param>
        public void DelUserDefineEnumFieldMain(string objectName, string id)
        {
            // Same usage checks as DelUserDefineInputField. It also deletes the field's Sys_Enum
            // header row, but only the row tagged UserDefineEnum.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select Name,idEnum from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    string fieldName = iRow[0].ToString();
                    string idEnum = iRow[1].ToString();
                    iRow.Clear();
                    sql = "select " + QuoteName(fieldName) + " from " + QuoteName("CRM_" + objectName) + " where (" + QuoteName(fieldName) + "<> null  OR " + QuoteName(fieldName) + "<> '')";
                    list = dbSession.find(sql);//检查字段是否被用过
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_Table");
                    }
                    list.Clear();
                    sql = "select object from Sys_UI_FieldGroupField where object = '" + Esc(objectName) + "' and idField = '" + Esc(id) + "'";
                    list = dbSession.find(sql);
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_UI_FieldGroupField");
                    }
                    sql = "delete from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                    dbSession.execute(sql);
                    sql = "delete from Sys_Enum where object = 'UserDefineEnum' and id = '" + Esc(idEnum) + "'";
                    dbSession.execute(sql);
                    sql = "update Sys_UserDefine set isUse = 0  where ObjectName = '" + Esc(objectName) + "' and  userDefFieldName = '" + Esc(fieldName) + "'";
                    dbSession.execute(sql);

                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                }
            }
            catch (ServiceError se)
            {
                if (se != null)
                {
                    log.Warn(se.Message);
                    dbSession.rollback();
                    throw (se);
                }
                else
                {
                    throw new ServiceError("customerDefineDelError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();

                throw new ServiceError("customerDefineDelError");
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 修改用户自定义的枚举类型值<主表>
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="width"></param>
        public void UpdataUserDefineEnumFieldMain(string objectName, string id, string title, string width)
        {
            // Renames the field and its enum header together, giving the Sys_Enum row's name and
            // tip the new title. If the id is not found, the title check still runs, nothing is
            // updated, and the commit and broadcast still happen.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select ID from Sys_Field where Title = '" + Esc(title) + "' and Object = '" + Esc(objectName) + "' and ID <> '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                    throw new ServiceError("customerDefineHaveItem");

                sql = "select idEnum from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                System.Collections.IList list2 = dbSession.find(sql);
                if (list2.Count > 0)
                {
                    System.Collections.IList iRow = (System.Collections.IList)list2[0];
                    string idEnum = iRow[0].ToString();//字段下拉框的所有选项的ID，不包含字段ID
                    sql = "update Sys_Enum set name = '" + Esc(title) + "',tip = '" + Esc(title) + "' where object = 'UserDefineEnum' and id = '" + Esc(idEnum) + "'";//修改枚举表名称
                    dbSession.execute(sql);//修改下拉框表(Sys_Enum)名称

                    sql = "update Sys_Field set Title = '" + Esc(title) + "' " +
                        " , FieldLength = " + int.Parse(width) + " where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                    dbSession.execute(sql);
                }
                dbSession.commit();
                EntityCache.setObjectFieldsChanged(objectName);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw new ServiceError("customerDefineUpdataError");
            }
            finally
            {
                dbSession.close();
            }
        }


        /// <summary>
        /// 查询用户自定义项列表
        /// </summary>
        /// <returns></returns>
        public System.Collections.IList UserDefineList()
        {
            DBSession dbSession = DBSessionFactory.getDBSession();

            // Lists the user-defined fields of the fixed objects Customer, CustomerContactMan and
            // Product for the three slot prefixes, ordered by object and then type descending.
            // Each row holds id, Object, getTitle, notNull, Name, Type and FieldLength, in that
            // order.
            string sql = "select id,Object,getTitle,notNull,Name,Type,FieldLength from Sys_Field  WHERE (Object = 'Customer' OR  Object = 'CustomerContactMan' OR Object = 'Product')  AND (Name LIKE 'customerDefInput%' OR Name LIKE 'customerDefEnum%' OR Name LIKE 'customerDefDate%') order by Object,Type desc";
            System.Collections.IList iResult = dbSession.find(sql);
            dbSession.close();
            return iResult;
        }


        /// <summary>
        /// 新增用户自定义日期项
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool AddUserDefineDate(string objectName, Field field)
        {
            // Same slot procedure as AddUserDefineField, using customerDefDate slots; the type
            // comes from the caller's Field.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select top 1 userDefFieldName,id from Sys_UserDefine where ObjectName='" + Esc(objectName) + "' and isUse = 0  and userDefFieldName like 'customerDefDate%' order by userDefFieldName asc";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)//是否存在可用的自定义日期字段
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    field.Name = iRow[0].ToString();
                    sql = "select Count(*) from Sys_Field  where Object = '" + Esc(objectName) + "'";
                    System.Collections.IList list2 = dbSession.find(sql);
                    System.Collections.IList iRow2 = (System.Collections.IList)list2[0];
                    int Ipos = 0;
                    try
                    {
                        Ipos = (int)iRow2[0] + 1;
                    }
                    catch { }
                    field.LPos = Ipos;
                    //增加关系表的同名检查支持
                    Field[] fs = DBhelper.FieldHelper.getField(" object='" + Esc(objectName) + "' order by lPos");
                    foreach (Field f in fs)
                    {
                        if (f.Title.ToLower().Equals(field.Title.ToLower()))
                            throw new ServiceError("AlreadyHaveField");
                    }
                    field.ID = TGuid.NewGuid();
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("insert into sys_field( id,object,name,title,type,fieldlength,decilength,lSys,lPos,LinkObject,idEnum,notNull,readOnly,refDispField,AllowEditEnum,lCustomer,visible)values(");
                    sqlInsert.Append("'").Append(Esc(field.ID)).Append("',");
                    sqlInsert.Append("'").Append(Esc(objectName)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Name)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Title)).Append("',");
                    sqlInsert.Append("'").Append(Esc(field.Type)).Append("',");
                    sqlInsert.Append(" ").Append(field.FieldLenth).Append(",");
                    sqlInsert.Append(" ").Append(field.FielddeciLenth).Append(",");
                    sqlInsert.Append(" 0,").Append(field.LPos).Append(",");
                    sqlInsert.Append("'").Append(Esc(field.LinkObject)).Append("', ");
                    sqlInsert.Append("Null, ");
                    sqlInsert.Append(" ").Append(field.NotNull ? 1 : 0).Append(" , ");
                    sqlInsert.Append(" ").Append(field.ReadOnly ? 1 : 0).Append(",  ");
                    sqlInsert.Append(" '").Append(Esc(field.RefDispField)).Append("',");
                    sqlInsert.Append(" ").Append(field.AllowEditEnum ? 1 : 0).Append(",  ");
                    sqlInsert.Append("  1,1");
                    sqlInsert.Append(")");
                    dbSession.execute(sqlInsert.ToString());

                    sql = "update Sys_UserDefine set isUse = 1 where id = '" + Esc(iRow[1].ToString()) + "'";
                    dbSession.execute(sql);
                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                    return true;
                }
                else//没有可用字段，则不能新增并抛出错误
                {
                    throw new Ufida.T.EAP.ErrorInfo.ServiceError("UserDefineNumberMaxError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw e;
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 删除用户个性化字段
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="id"></param>
        public void DelUserDefineDate(string objectName, string id)
        {
            // Same checks and steps as DelUserDefineInputField, applied to a date field.
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select Name from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                {
                    System.Collections.IList iRow = (System.Collections.IList)list[0];
                    string fieldName = iRow[0].ToString();
                    iRow.Clear();
                    sql = "select " + QuoteName(fieldName) + " from " + QuoteName("CRM_" + objectName) + " where (" + QuoteName(fieldName) + "<> null  OR " + QuoteName(fieldName) + "<> '')";
                    list = dbSession.find(sql);
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_Table");
                    }
                    list.Clear();
                    sql = "select object from Sys_UI_FieldGroupField where object = '" + Esc(objectName) + "' and idField = '" + Esc(id) + "'";
                    list = dbSession.find(sql);
                    if (list.Count > 0)
                    {
                        throw new ServiceError("UsedIn_UI_FieldGroupField");
                    }
                    sql = "delete from Sys_Field where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                    dbSession.execute(sql);
                    sql = "update Sys_UserDefine set isUse = 0  where ObjectName = '" + Esc(objectName) + "' and  userDefFieldName = '" + Esc(fieldName) + "'";
                    dbSession.execute(sql);

                    dbSession.commit();
                    EntityCache.setObjectFieldsChanged(objectName);
                    Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
                }
            }
            catch (ServiceError se)
            {
                if (se != null)
                {
                    log.Warn(se.Message);
                    dbSession.rollback();
                    throw (se);
                }
                else
                {
                    throw new ServiceError("customerDefineDelError");
                }
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();

                throw new ServiceError("customerDefineDelError");
            }
            finally
            {
                dbSession.close();
            }
        }

        /// <summary>
        /// 修改用户自定义的日期类型值
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        public void UpdataUserDefineDate(string objectName, string id, string title)
        {
            DBSession dbSession = DBSessionFactory.getDBSession();
            string sql = string.Empty;
            try
            {
                dbSession.beginTransaction();
                sql = "select ID from Sys_Field where Title = '" + Esc(title) + "' and Object = '" + Esc(objectName) + "' and ID <> '" + Esc(id) + "'";
                System.Collections.IList list = dbSession.find(sql);
                if (list.Count > 0)
                    throw new ServiceError("customerDefineHaveItem");

                // Unlike the input and enum versions, the length is always set to 8 and no width
                // is taken from the caller.
                sql = "update Sys_Field set Title = '" + Esc(title) + "' " +
                    ",FieldLength = 8 where Object = '" + Esc(objectName) + "' and ID = '" + Esc(id) + "'";
                dbSession.execute(sql);

                dbSession.commit();
                EntityCache.setObjectFieldsChanged(objectName);
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, objectName, "field_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.ALL);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                dbSession.rollback();
                throw new ServiceError("customerDefineUpdataError");
            }
            finally
            {
                dbSession.close();
            }
        }

    }

}
