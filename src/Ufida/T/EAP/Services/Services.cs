/*
 * Reads and maintains enumeration definitions in Sys_enum and their items in Sys_enumItem, and
 * saves a bill as one head row plus one row per body line. FieldEnumService builds SQL text
 * through SqlText, runs it on a session from DBSessionFactory, and maps each positional result row
 * onto FieldEnum or EnumItem objects. After every write it broadcasts "fe_changed" or
 * "fei_changed" so other parts of the application can react. Multi-statement writes begin a
 * transaction, roll back and rethrow on any exception, and always close the session.
 * CommonBillNewSaveService checks head fields against field metadata and inserts the head and body
 * rows in a single transaction.
 */
using System;
using System.Collections;
using System.Text;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Aop.Session;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// Every query here reads result columns by position, so the column order in each select must
    /// match the row indexes used below. Id, title and key columns are converted with ToString
    /// directly; a null in them throws NullReferenceException. The optional columns become an empty
    /// string when null.
    /// </summary>
    class FieldEnumService : IFieldEnumService
    {
        /// <summary>
        /// Returns only the first matching row, or null when no enum has this id.
        /// </summary>
        public FieldEnum getEnumByID(string id)
        {
            string sql = "select id,gettitle,object,tip,parentid,keyvalue from Sys_enum where id='" + SqlText(id)
                          + "' order by object";
            IList list = DBSessionFactory.getDBSession().find(sql);
            FieldEnum enumeration = new FieldEnum();
            // The FieldEnum created above is dropped on this path, so callers get null rather than
            // an empty object.
            if (list.Count == 0)
                return null;
            else
            {
                IList row = (IList)list[0];
                enumeration.ID = row[0].ToString();
                enumeration.Name = row[1].ToString();
                enumeration.Type = row[2] == null ? "" : row[2].ToString();
                enumeration.Tip = row[3] == null ? "" : row[3].ToString();
                enumeration.ParentID = row[4] == null ? "" : row[4].ToString();
                enumeration.Key = row[5] == null ? "" : row[5].ToString();
                return enumeration;
            }
        }
        /// <summary>
        /// Returns every enum sorted by object. An empty table gives an empty array, never null.
        /// </summary>
        public FieldEnum[] getAllEnum()
        {
            string sql = "select id,gettitle,object,tip,parentid,keyvalue from Sys_enum order by object";
            IList list = DBSessionFactory.getDBSession().find(sql);
            FieldEnum[] ret = new FieldEnum[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                ret[i] = new FieldEnum();
                IList row = (IList)list[i];
                ret[i].ID = row[0].ToString();
                ret[i].Name = row[1].ToString();
                ret[i].Type = row[2] == null ? "" : row[2].ToString();
                ret[i].Tip = row[3] == null ? "" : row[3].ToString();
                ret[i].ParentID = row[4] == null ? "" : row[4].ToString();
                ret[i].Key = row[5] == null ? "" : row[5].ToString();
            }

            return ret;
        }

        /// <summary>
        /// Only five columns are selected here, so Key is never filled on the returned objects.
        /// </summary>
        public FieldEnum[] getEnumByObject(string objectName)
        {
            // Besides enums owned by objectName, the filter also returns enums whose object is
            // null, empty or 'common'. Those shared enums therefore appear in every object's list.
            string sql = "select id,gettitle,object,tip,parentid from Sys_enum where (object='" + SqlText(objectName)
                          + "' or object is null or object='' or object='common') order by object,name";
            IList list = DBSessionFactory.getDBSession().find(sql);
            FieldEnum[] ret = new FieldEnum[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                ret[i] = new FieldEnum();
                IList row = (IList)list[i];
                ret[i].ID = row[0].ToString();
                ret[i].Name = row[1].ToString();
                ret[i].Type = row[2] == null ? "" : row[2].ToString();
                ret[i].Tip = row[3] == null ? "" : row[3].ToString();
                ret[i].ParentID = row[4] == null ? "" : row[4].ToString();
            }
            return ret;
        }
        /// <summary>
        /// Looks items up through the key of their parent enum rather than its id. Ordering puts
        /// the default item first, then follows enumorder and then key. A null or empty key returns
        /// null, not an empty array.
        /// </summary>
        public EnumItem[] getEnumItemByEnumKey(string EnumKey)
        {
            if (EnumKey == null || EnumKey == "")
                return null;
            string sql = "select sys_enumitem.id,sys_enumitem.keyvalue,sys_enumitem.gettitle,idEnum,sys_enumitem.tip,sys_enumitem.lDefault,sys_enumitem.parentid,sys_enumitem.enumorder,sys_enumitem.visible from Sys_enumItem inner join sys_enum on sys_enum.id= sys_enumitem.idenum where sys_enum.keyvalue='"
                          + SqlText(EnumKey)
                          + "' order by sys_enumitem.ldefault desc , sys_enumitem.enumorder,sys_enumitem.keyvalue";
            IList list = DBSessionFactory.getDBSession().find(sql);
            EnumItem[] ret = new EnumItem[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                ret[i] = new EnumItem();
                IList row = (IList)list[i];
                ret[i].ID = row[0].ToString();
                ret[i].Name = row[2].ToString();
                ret[i].Key = row[1].ToString();
                ret[i].IdEnum = row[3] == null ? "" : row[3].ToString();
                ret[i].Tip = row[4] == null ? "" : row[4].ToString();
                // Only a value whose text is exactly "1" counts as default. Null, "0" or any other
                // text gives false.
                ret[i].isDefault = (row[5] == null ? 0 : (row[5].ToString() == "1" ? 1 : 0)) == 1;
                ret[i].ParentID = row[6] == null ? "" : row[6].ToString();
                // A null enumorder gives 0. Text that int.Parse rejects is ignored, and EnumOrder
                // keeps whatever value the new EnumItem already had.
                try
                {
                    ret[i].EnumOrder = row[7] == null ? 0 : int.Parse(row[7].ToString());
                }
                catch
                {
                }
                // Visibility comes from the key prefix and not from a stored flag. For example,
                // key "xt.A" gives Visible false and key "A" gives true; the save methods add or
                // strip this prefix to match.
                ret[i].Visible = !ret[i].Key.StartsWith("xt.");
            }
            return ret;
        }
        /// <summary>
        /// Works like getEnumItemByEnumKey but filters directly on idEnum. It uses the same row
        /// mapping, ordering and "xt." visibility rule.
        /// </summary>
        public EnumItem[] getEnumItemByEnum(string enumID)
        {
            if (enumID == null || enumID == "")
                return null;
            string sql = "select id,keyvalue,gettitle,idEnum,tip,lDefault,parentid,enumorder,visible from Sys_enumItem where idEnum='"
                          + SqlText(enumID) + "' order by ldefault desc,enumorder,keyvalue";

            IList list = DBSessionFactory.getDBSession().find(sql);
            EnumItem[] ret = new EnumItem[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                ret[i] = new EnumItem();
                IList row = (IList)list[i];
                ret[i].ID = row[0].ToString();
                ret[i].Name = row[2].ToString();
                ret[i].Key = row[1].ToString();
                ret[i].IdEnum = row[3] == null ? "" : row[3].ToString();
                ret[i].Tip = row[4] == null ? "" : row[4].ToString();
                ret[i].isDefault = (row[5] == null ? 0 : (row[5].ToString() == "1" ? 1 : 0)) == 1;
                ret[i].ParentID = row[6] == null ? "" : row[6].ToString();
                try
                {
                    ret[i].EnumOrder = row[7] == null ? 0 : int.Parse(row[7].ToString());
                }
                catch
                {
                }
                ret[i].Visible = !ret[i].Key.StartsWith("xt.");
            }
            return ret;
        }

        /// <summary>
        /// Finds the enum bound to a field through sys_field.iDEnum, matching on both object and
        /// field name. A null or empty field name returns null, but a null objectName is still sent
        /// to the query.
        /// </summary>
        public EnumItem[] getEnumItemByEnum(string objectName, string FieldName)
        {
            if (FieldName == null || FieldName == "")
                return null;
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select sys_enumitem.id,sys_enumitem.keyvalue,sys_enumitem.gettitle,sys_enumitem.idEnum,sys_enumitem.tip,sys_enumitem.lDefault,sys_enumitem.parentid,sys_enumitem.enumorder,sys_enumitem.visible from sys_enumitem \n");
            strSql.Append("inner join sys_field on sys_field.iDEnum=sys_enumitem.idEnum \n");
            strSql.Append("where sys_field.object='" + SqlText(objectName) + "' and sys_field.name='" + SqlText(FieldName) + "' \n");

            strSql.Append("order by sys_enumitem.ldefault desc,sys_enumitem.enumorder,sys_enumitem.keyValue \n");
            IList list = DBSessionFactory.getDBSession().find(strSql.ToString());
            EnumItem[] ret = new EnumItem[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                ret[i] = new EnumItem();
                IList row = (IList)list[i];
                ret[i].ID = row[0].ToString();
                ret[i].Name = row[2].ToString();
                ret[i].Key = row[1].ToString();
                ret[i].IdEnum = row[3] == null ? "" : row[3].ToString();
                ret[i].Tip = row[4] == null ? "" : row[4].ToString();
                ret[i].isDefault = (row[5] == null ? 0 : (row[5].ToString() == "1" ? 1 : 0)) == 1;
                ret[i].ParentID = row[6] == null ? "" : row[6].ToString();
                try
                {
                    ret[i].EnumOrder = row[7] == null ? 0 : int.Parse(row[7].ToString());
                }
                catch
                {
                }
                ret[i].Visible = !ret[i].Key.StartsWith("xt.");

            }
            return ret;
        }

        /// <summary>
        /// Returns the direct children of one parent key inside one enum. Each entry is a
        /// two-element pair, and both ids must be non-empty or the result is null.
        /// </summary>
        public string[][] getChildEnumList(string parentID, string idEnum)
        {
            if (parentID == null || parentID == "")
                return null;
            if (idEnum == null || idEnum == "")
            {
                return null;
            }
            string sql = "select id,keyvalue,gettitle,idEnum,tip,lDefault,parentid from Sys_enumItem where parentid='" + SqlText(parentID) + "' and idenum='" + SqlText(idEnum) +
                                  "' order by lDefault desc, keyvalue";
            IList list = DBSessionFactory.getDBSession().find(sql);
            string[][] ret = new string[list.Count][];
            for (int i = 0; i < list.Count; i++)
            {
                IList row = (IList)list[i];
                // Element 0 holds the item key and element 1 holds its title. The other selected
                // columns are not copied.
                ret[i] = new string[2];
                ret[i][0] = row[1].ToString();
                ret[i][1] = row[2].ToString();
            }
            return ret;
        }
        /// <summary>
        /// Finds an item by key within any enum whose object equals objectName. The query has no
        /// ordering, so when several enums of that object share the key, which row comes first is
        /// up to the database.
        /// </summary>
        public EnumItem getEnumItem(string objectName, string keyValue)
        {
            if (objectName == null || objectName == "")
                return null;
            if (keyValue == null || keyValue == "")
            {
                return null;
            }
            // The string before "and Sys_EnumItem.idEnum" ends with a quote and no space, so the
            // join condition directly follows the closing quote of the object value.
            string sql = "select sys_enumitem.id,sys_enumitem.keyvalue,sys_enumitem.gettitle,sys_enumitem.idEnum,sys_enumitem.tip,sys_enumitem.lDefault,sys_enumitem.parentid " +
                                  " from Sys_EnumItem,Sys_Enum where Sys_EnumItem.keyvalue = '" + SqlText(keyValue) +
                                  "' and Sys_Enum.object = '" + SqlText(objectName) + "'" +
                                  "and Sys_EnumItem.idEnum = Sys_Enum.id";
            IList list = DBSessionFactory.getDBSession().find(sql);
            // Unlike the list methods, this one fills neither EnumOrder nor Visible.
            if (list.Count > 0)
            {
                EnumItem ei = new EnumItem();
                IList row = (IList)list[0];
                ei.ID = row[0].ToString();
                ei.Name = row[2].ToString();
                ei.Key = row[1].ToString();
                ei.IdEnum = row[3] == null ? "" : row[3].ToString();
                ei.Tip = row[4] == null ? "" : row[4].ToString();
                ei.isDefault = (row[5] == null ? 0 : (row[5].ToString() == "1" ? 1 : 0)) == 1;
                ei.ParentID = row[6] == null ? "" : row[6].ToString();
                return ei;
            }
            else
                return null;

        }
        /// <summary>
        /// The caller's FieldEnum is changed in place. An empty ParentID stays replaced by the
        /// sentinel after the call.
        /// </summary>
        public void saveEnum(FieldEnum fe)
        {
            // SqlText passes this sentinel through unescaped. Once it is wrapped in the
            // surrounding quotes, the value slot reads ''+null+'', a string concatenation with
            // null rather than the literal text.
            if (fe.ParentID == null || fe.ParentID == "")
                fe.ParentID = "'+null+'";
            string sql = " insert into Sys_Enum(id,name,object,tip,parentid,keyvalue)values("
                          + "'" + SqlText(fe.ID) + "','" + SqlText(fe.Name) + "','" + SqlText(fe.Type) + "','" + SqlText(fe.Tip) + "','"
                          + SqlText(fe.ParentID) + "','" + SqlText(fe.Key) + "')";
            DBSessionFactory.getDBSession().execute(sql);
            // The broadcast runs only after execute returns without throwing, so listeners never
            // see a change that failed.
            Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fe_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
           
        }
        /// <summary>
        /// Uses the same ParentID sentinel as saveEnum and updates every column except id and
        /// object.
        /// </summary>
        public void updateEnum(FieldEnum fe)
        {
            if (fe.ParentID == null || fe.ParentID == "")
                fe.ParentID = "'+null+'";
            string sql = " update Sys_Enum set name='" + SqlText(fe.Name) + "',tip='" + SqlText(fe.Tip) + "',parentid='" + SqlText(fe.ParentID) + "',keyvalue='" + SqlText(fe.Key) + "' where id='"
                          + SqlText(fe.ID) + "' ";
            DBSessionFactory.getDBSession().execute(sql);
            Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fe_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
            
        }
        /// <summary>
        /// The items are deleted before their enum, inside one transaction. If either delete fails,
        /// both are rolled back and no broadcast is sent.
        /// </summary>
        public void delEnum(FieldEnum fe)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                string sql = "delete from Sys_EnumItem where idEnum ='" + SqlText(fe.ID) + "'";
                session.execute(sql);
                sql = " delete from Sys_Enum where id='" + SqlText(fe.ID) + "' ";
                session.execute(sql);
                session.commit();
                // The broadcast follows the commit, so it is sent only once both deletes have been
                // stored.
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fe_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                session.rollback();
                throw e;
            }
            finally
            {
                session.close();
            }
           
        }
        /// <summary>
        /// The order of steps matters here. First the key is normalised, then duplicates are
        /// checked, then the stored old key is read, and finally one batch updates the item, its
        /// default flag, its child items and any business rows that still hold the old key.
        /// </summary>
        public void updateEnumItem(EnumItem ei)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                // These sentinels are left unescaped by SqlText, and the caller's EnumItem keeps
                // them after the call.
                if (ei.ParentID == null || ei.ParentID == "")
                    ei.ParentID = "'+null+'";
                if (ei.IdEnum == null || ei.IdEnum == "")
                    ei.IdEnum = "' + Null + '";
                // Makes the stored key agree with Visible. A visible "xt.A" becomes "A", and a
                // hidden "A" becomes "xt.A", so the duplicate check below compares the key as it
                // will actually be stored.
                if (ei.Visible && ei.Key.StartsWith("xt."))
                {
                    ei.Key = ei.Key.Substring(3, ei.Key.Length - 3);
                }
                if (!ei.Visible && !ei.Key.StartsWith("xt."))
                {
                    ei.Key = "xt." + ei.Key;
                }
                // Excluding this item's own id means that saving an item with an unchanged key
                // does not count as a duplicate of itself.
                string sql = "select id from Sys_EnumItem where idenum = '" + SqlText(ei.IdEnum) + "' and keyvalue = '"
                             + SqlText(ei.Key) + "' and id <> '" + SqlText(ei.ID) + "'";
                IList list = session.find(sql);
                if (list.Count > 0)
                    throw new Ufida.T.EAP.ErrorInfo.ServiceError("RepeatError");
                sql = "select idenum,keyvalue from sys_enumitem where id='" + SqlText(ei.ID) + "'";
                list = session.find(sql);
                // If the item id no longer exists, the method returns without committing,
                // broadcasting or throwing. The finally block still closes the session.
                if (list.Count < 1)
                    return;
                IList row = (IList)list[0];
                // The old key must be read before the update, because the child and business-table
                // updates below search for rows that still hold it.
                string oldKey = row[1].ToString();
                sql = sql + " update Sys_EnumItem set name='" + SqlText(ei.Name) + "',keyvalue='" + SqlText(ei.Key)
                      + "',tip='" + SqlText(ei.Tip) + "',parentid='" + SqlText(ei.ParentID) + "',visible=" + (ei.Visible ? 1 : 0) + ",enumorder=" + ei.EnumOrder.ToString() + " where id='" + SqlText(ei.ID)
                      + "' ";
                // A default item clears lDefault on every other item of the same enum and sets it
                // on itself, so each enum keeps at most one default. Each statement also copies
                // gettitle into name.
                if (ei.isDefault)
                {
                    sql += "\r   update sys_EnumItem set lDefault=0,name=gettitle where id<>'" + SqlText(ei.ID) + "' and idenum='"
                          + SqlText(ei.IdEnum) + "'";
                    sql += "\r   update sys_EnumItem set lDefault=1,name=gettitle where id='" + SqlText(ei.ID) + "'";
                }
                else
                {
                    sql += "\r   update sys_EnumItem set lDefault=0,name=gettitle where id='" + SqlText(ei.ID) + "'";
                }
                // Child items in enums whose parentid is this item's enum are re-pointed from the
                // old key to the new one. This update runs even when the key is unchanged.
                sql += "\r update sys_EnumItem set parentid='" + SqlText(ei.Key) + "',name=gettitle where idenum in ( select id from sys_enum where parentid='" + SqlText(ei.IdEnum) + "' ) and parentid='" + SqlText(oldKey) + "' ";
                // Only a changed key rewrites business data. sys_object and sys_field tell which
                // table and column use this enum, and each matching column value is moved from the
                // old key to the new one.
                if (oldKey != ei.Key)
                {
                    string getTable = "select o.maintable ,  f.name from sys_object o inner join sys_field f on o.name= f.object where idenum= '" + SqlText(ei.IdEnum) + "'";
                    list = session.find(getTable);
                    for (int j = 0; j < list.Count; j++)
                    {
                        row = (IList)list[j];
                        // The table and column names come straight from the metadata row; only the
                        // two key values go through SqlText.
                        sql = sql + "\r update " + row[0] + " set " + row[1] + "='" + SqlText(ei.Key) + "' where " + row[1] + "='" + SqlText(oldKey) + "' ";
                    }
                }
                // The statements are separated by carriage returns and sent as one batch in a
                // single execute call. They run and are committed within the transaction opened
                // above.
                session.execute(sql);
                session.commit();
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fei_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                session.rollback();
                throw e;
            }
            finally
            {
                session.close();
            }
            
                 
        }
        /// <summary>
        /// Inserts an item after running the same sentinel and "xt." normalisation as
        /// updateEnumItem, then sets the default flags in the same batch.
        /// </summary>
        public void saveEnumItem(EnumItem ei)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                if (ei.ParentID == null || ei.ParentID == "")
                    ei.ParentID = "'+null+'";
                if (ei.IdEnum == null || ei.IdEnum == "")
                    ei.IdEnum = "' + Null + '";
                // The visible/hidden prefix rule is applied before the duplicate check so that the
                // check sees the key in its stored form.
                if (ei.Visible && ei.Key.StartsWith("xt."))
                {
                    ei.Key = ei.Key.Substring(3, ei.Key.Length - 3);
                }
                if (!ei.Visible && !ei.Key.StartsWith("xt."))
                {
                    ei.Key = "xt." + ei.Key;
                }
                // A new item is rejected when either its key or its name already exists in the
                // same enum. updateEnumItem checks only the key.
                string sql = "select id from Sys_EnumItem where idEnum='" + SqlText(ei.IdEnum) + "' and  (keyvalue = '" + SqlText(ei.Key) + "' or name = '" + SqlText(ei.Name) + "')";
                IList list = session.find(sql);
                if (list.Count > 0)
                    throw new Ufida.T.EAP.ErrorInfo.ServiceError("RepeatError");
                sql = " insert into Sys_EnumItem(id,keyvalue,name,idEnum,tip,ldefault,parentid,visible,enumorder)values("
                      + "'" + SqlText(ei.ID) + "','" + SqlText(ei.Key) + "','" + SqlText(ei.Name) + "','" + SqlText(ei.IdEnum) + "','"
                      + SqlText(ei.Tip) + "'," + (ei.isDefault ? 1 : 0) + ",'" + SqlText(ei.ParentID) + "'," + (ei.Visible ? 1 : 0) + "," + ei.EnumOrder + ")";
                // When the new item is the default, every other item in the enum is cleared, and
                // its own lDefault comes from the insert. Otherwise its own flag is set to 0
                // again, and that statement copies gettitle into name.
                if (ei.isDefault)
                {
                    sql = sql + "\r\n   update sys_EnumItem set lDefault=0,name=gettitle where id<>'" + SqlText(ei.ID) +
                          "' and idenum='"
                          + SqlText(ei.IdEnum) + "'";
                }
                else
                    sql = sql + "\r\n   update sys_EnumItem set lDefault=0,name=gettitle where id='" + SqlText(ei.ID) + "'";
                session.execute(sql);
                session.commit();
                Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fei_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                session.rollback();
                throw e;
            }
            finally
            {
                session.close();
            }
             
        }
        /// <summary>
        /// Deletes a single item by id without a transaction. Child items and rows that reference
        /// its key are left untouched.
        /// </summary>
        public void delEnumItem(EnumItem ei)
        {
            string sql = " delete from Sys_EnumItem where id='" + SqlText(ei.ID) + "' ";
            DBSessionFactory.getDBSession().execute(sql);
            Ufida.T.EAP.Aop.Imp.BroadCastWorker.broadcast(null, null, "fei_changed", Ufida.T.EAP.Aop.Imp.BroadCastTarget.APP);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example O'Neil
        /// becomes O''Neil. Null and the two parent/enum sentinels are returned unchanged, so a
        /// sentinel is spliced in as written.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null || value == "'+null+'" || value == "' + Null + '")
                return value;
            return value.Replace("'", "''");
        }
        /// <summary>
        /// The logger is shared by every instance and is used only to warn before a failed
        /// transaction is rolled back.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("FieldEnumService");
    }

    /// <summary>
    /// Saves a new bill. The head object's main table gets one row, and the object named by its
    /// BillItem gets one row per body line.
    /// </summary>
    class CommonBillNewSaveService : ICommonBillNewSaveService
    {
        /// <summary>
        /// fsInput holds the head fields with values, fsCol describes the body columns, and lBody
        /// holds one IList of values per body line. Each body line must list its values in fsCol
        /// order. The logged-in user comes from the "user" session attribute and is written as
        /// CreatedBy. Types are copied from metadata onto the passed Field objects, so callers see
        /// those changes afterwards.
        /// </summary>
        public void Save(string objectName, Field[] fsInput, Field[] fsCol, IList lBody)
        {
            UserSession session = SessionManager.getSession();
            LoginUser lu = (LoginUser)session.getAttribute("user");
            ObjectAttr oa = BusinessObjectHelper.getObjectByName(objectName);
            Field[] fs = FieldHelper.getAllFieldByObject(objectName);
            StringBuilder sbMain = new StringBuilder(" insert into " + oa.MainTable + "(");
            StringBuilder sbMainValue = new StringBuilder(")values(");
            DBSession dbSession = DBSessionFactory.getDBSession();
            try
            {
                dbSession.beginTransaction();
                string headId = null;
                foreach (Field f in fsInput)
                {
                    // Fields of type MulRef or Fun and assistant fields have no column of their
                    // own, so they are left out of both the column list and the value list.
                    if (f.Type != "MulRef" && f.Type != "Fun" && !f.AssistantField)
                    {
                        string columnName = null;
                        // The ID field needs no metadata match. It is forced to Text, and its
                        // value is kept as headId so it can be written into each body row's
                        // reference field.
                        if (f.Name.ToUpper() == "ID")
                        {
                            f.Type = "Text";
                            headId = f.Value.ToString();
                            columnName = f.Name;
                        }
                        else
                        {
                            foreach (Field f1 in fs)
                            {
                                if (f.ID == f1.ID)
                                {
                                    columnName = f1.Name;
                                    f.Type = f1.Type;
                                    // The value is formatted once with the metadata type and then
                                    // reused for the key and limit checks below.
                                    string FieldValue = DBSessionFactory.getFieldValueString(f.Type, f.Value);
                                    if (f1.NotNull)
                                    {
                                        if (f.Value == null || f.Value.ToString() == "")
                                            throw new Exception("notnullerror");
                                    }
                                    if (f1.PrimaryKey)
                                    {
                                        // A primary-key field fails with "keyerror" as soon as the
                                        // main table already has a row with the same value.
                                        if (dbSession.getCount(oa.MainTable, f1.Name + "=" + FieldValue) > 0)
                                        {
                                            throw new Exception("keyerror");
                                        }
                                    }
                                    if (f1.Limited != null && f1.Limited != "")
                                    {
                                        // Every occurrence of the field name in the Limited
                                        // expression is replaced by the formatted value, and the
                                        // result runs as a bare select. For example, the rule
                                        // Qty>0 with a formatted value of 5 becomes "select 1
                                        // where 5>0". No row returned means "limitederr".
                                        if (dbSession.find("select 1 where " + f1.Limited.Replace(f1.Name, FieldValue)).Count == 0)
                                        {
                                            throw new Exception("limitederr");
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        // A head field whose ID matches no metadata field stops the save with
                        // "fielderror", before anything has been executed.
                        if (columnName == null)
                            throw new Exception("fielderror");
                        sbMain.Append(columnName).Append(",");
                        string vstr = DBSessionFactory.getFieldValueString(f.Type, f.Value);
                        sbMainValue.Append(vstr).Append(",");
                    }
                }
                // Each field appended a trailing comma, so Created and CreatedBy finish both
                // lists. The creation time uses DateTime.Now in the current culture's default text
                // format.
                sbMain.Append("Created,CreatedBy");
                sbMain.Append(sbMainValue);
                sbMain.Append("'").Append(System.DateTime.Now.ToString()).Append("','");
                sbMain.Append(lu.UserID).Append("')");
                dbSession.execute(sbMain.ToString());
                // The body table and its fields are looked up through the service classes, while
                // the head was looked up through the helper classes.
                ObjectAttr bioa = new BusinessObjectService().getObjectByName(oa.BillItem);
                Field[] bifs = new FieldService().getAllFieldByObject(oa.BillItem);
                sbMain.Length = 0;
                sbMain.Append(" insert into " + bioa.MainTable + " (");
                // Body columns are matched to metadata by Name, whereas head fields are matched by
                // ID. An unknown name fails with "fielderror" before any body row is inserted,
                // although the head insert has already run inside the transaction.
                foreach (Field f in fsCol)
                {
                    if (f.Name.ToUpper() == "ID")
                    {
                        f.Type = "Text";
                    }
                    else
                    {
                        bool known = false;
                        foreach (Field f1 in bifs)
                        {
                            if (f.Name == f1.Name)
                            {
                                f.Type = f1.Type;
                                known = true;
                                break;
                            }
                        }
                        if (!known)
                            throw new Exception("fielderror");
                    }
                    if (f.Type != "MulRef" && f.Type != "Fun" && !f.AssistantField)
                        sbMain.Append(f.Name).Append(",");
                }
                // The column prefix is built only once. BillItemRefField is the last column, so it
                // receives headId.
                sbMain.Append("Created,CreatedBy,").Append(bioa.BillItemRefField).Append(")values(");
                // Each line copies the shared prefix into a new builder, so the values of one line
                // never leak into the next.
                for (int i = 0; i < lBody.Count; i++)
                {
                    StringBuilder sbCols = new StringBuilder();
                    sbCols.Append(sbMain);
                    IList bodys = (IList)lBody[i];
                    for (int j = 0; j < bodys.Count; j++)
                    {
                        // Values are matched to fsCol by position, so index j in a line must refer
                        // to the same column as fsCol[j]. Any value supplied for the ID column is
                        // ignored, and a new TGuid takes its place.
                        if (fsCol[j].Name.ToUpper() == "ID")
                            sbCols.Append("'").Append(TGuid.NewGuid()).Append("',");
                        else
                        {
                            if (fsCol[j].Type != "MulRef" && fsCol[j].Type != "Fun" && !fsCol[j].AssistantField)
                            {
                                // The value is stored on the shared fsCol Field object, so after
                                // the loop those Fields hold the values of the last body line.
                                fsCol[j].Value = bodys[j];
                                string vstr = DBSessionFactory.getFieldValueString(fsCol[j].Type, fsCol[j].Value);
                                sbCols.Append(vstr).Append(",");
                            }
                        }
                    }
                    sbCols.Append("'").Append(System.DateTime.Now.ToString()).Append("','");
                    // A null headId appends nothing, so the reference field gets an empty string
                    // literal. Otherwise its quotes are doubled here, because this value does not
                    // pass through any escaping helper.
                    sbCols.Append(lu.UserID).Append("','").Append(headId == null ? null : headId.Replace("'", "''")).Append("')");
                    dbSession.execute(sbCols.ToString());
                }


                // The head and all body rows are committed together. Any exception above rolls
                // back all of them, and the session is closed in every case.
                dbSession.commit();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                dbSession.rollback();
                throw ex;
            }
            finally
            {
                dbSession.close();
            }
        }
        private static readonly ILog log = LogManager.GetLogger("CommonBillNewSaveService");
        
    }

    /// <summary>
    /// Holds shared BaseError descriptors as static fields. Instances carry no state.
    /// </summary>
    internal class ErrorLibrary
    {
        public ErrorLibrary()
        {

		}
        /// <summary>
        /// DatabaseError entries for query and execution failures take the failing object or
        /// statement as {0}.
        /// </summary>
        public static BaseError CoreFindError = new DatabaseError("devowner", "findlist", "查询错误", "查询对象{0}出错");
        public static BaseError CommonExcuteError = new DatabaseError("devowner", "Excute", "执行sql错误", "执行{0} 出错");
        /// <summary>
        /// The save-validation errors use sequential codes 100001 to 100003. Their templates take
        /// the field as {0}, and the limited error also takes its condition as {1}.
        /// </summary>
        public static BaseError CommonSaveServiceNotNullError = new BaseError(100001, "不允许空", "NotNull", "{0}必须填写！", "devowner");
        public static BaseError CommonSaveServiceKeyError = new BaseError(100002, "不允许重复", "KeyError", "{0}不允许重复！", "devowner");
        public static BaseError CommonSaveServiceLimitedError = new BaseError(100003, "不满足条件", "LimitedError", "{0}不满足条件{1}！", "devowner");
        
    }
}
