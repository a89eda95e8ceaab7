using System;
using System.Collections;
using System.Collections.Generic;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Entity.DBhelper
{
    /// <summary>
    /// Reads the field dictionary (sys_field) and the list views made of its fields. The rows of
    /// each object's fields stay in EntityCache.objectFieldsHs until the services say the fields
    /// changed; every call hands out Field objects of its own.
    /// </summary>
    public static class FieldHelper
    {
        private const string FieldColumns = "select id,name,gettitle,type,fieldlength,decilength,lPos,linkObject,idEnum,notNull,readOnly,"
            + "refDispField,parentField,showicon,primarykey,limited,fun,mask,defaultvalue,assistantfield,allowEditEnum,mulreftable,visible,lCustomer from sys_field";

        /// <summary>
        /// The fields that the condition picks (an order by may follow it), or null when none.
        /// </summary>
        public static Field[] getField(string where)
        {
            Field[] fields = toFields(DBSessionFactory.getDBSession().find(FieldColumns + " where " + where));
            return fields.Length == 0 ? null : fields;
        }

        /// <summary>
        /// The object's fields in lPos order.
        /// </summary>
        public static Field[] getAllFieldByObject(string objectName)
        {
            IList rows = (IList)EntityCache.objectFieldsHs[objectName];
            if (rows == null)
            {
                rows = DBSessionFactory.getDBSession().find(FieldColumns + " where object=@object order by lPos", "object", objectName);
                EntityCache.objectFieldsHs[objectName] = rows;
            }
            return toFields(rows);
        }

        /// <summary>
        /// The object's fields as the user with that login id sees them. No table that the
        /// services write limits a user's fields, so each user sees them all.
        /// </summary>
        public static Field[] getAllFieldByObject(string objectName, string loginId)
        {
            return getAllFieldByObject(objectName);
        }

        /// <summary>
        /// The object's ID field, or null.
        /// </summary>
        public static Field getIDbyObject(string objectName)
        {
            foreach (Field f in getAllFieldByObject(objectName))
            {
                if (f.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// The columns of the object's list (under parentObject, null for its own list) that the
        /// user saved in Sys_ListViewColumn; without them, or for userId null, the columns saved
        /// for all users in Sys_ListViewDefault; without those, no columns.
        /// </summary>
        public static ListDataView getListViewColumn(string objectName, string parentObject, string userId)
        {
            DBSession db = DBSessionFactory.getDBSession();
            List<IList> columns = new List<IList>();
            if (userId != null)
            {
                foreach (IList row in db.find("select idField,columWidth,idEmployee,parentobject from Sys_ListViewColumn where object=@object order by lPos", "object", objectName))
                {
                    if (same(row[2], userId) && same(row[3], parentObject))
                        columns.Add(row);
                }
            }
            if (columns.Count == 0)
            {
                foreach (IList row in db.find("select idField,columWidth from Sys_ListViewDefault where object=@object order by lPos", "object", objectName))
                    columns.Add(row);
            }

            Field[] all = getAllFieldByObject(objectName);
            List<Field> fields = new List<Field>();
            List<int> widths = new List<int>();
            foreach (IList column in columns)
            {
                foreach (Field f in all)
                {
                    if (same(column[0], f.ID))
                    {
                        fields.Add(f);
                        widths.Add(StringUtils.object2int(column[1]));
                        break;
                    }
                }
            }
            ListDataView view = new ListDataView();
            view.FieldArray = fields.ToArray();
            view.ColumnWidth = widths.ToArray();
            return view;
        }

        /// <summary>
        /// The list views are made of the objects' cached fields: drops them all, so that the next
        /// list view reads sys_field again.
        /// </summary>
        public static void ClearListViewHash()
        {
            EntityCache.objectFieldsHs.Clear();
        }

        /// <summary>
        /// Makes a value typed into an Enum field whose enumeration the users may extend an item
        /// of that enumeration, unless it has an item of that key already.
        /// </summary>
        public static void insertEnumItem(string value, string idEnum)
        {
            if (value == null || value == "" || idEnum == null || idEnum == "")
                return;
            DBSessionFactory.getDBSession().execute("if not exists (select id from Sys_EnumItem where idEnum=@idEnum and keyvalue=@key) "
                + "insert into Sys_EnumItem(id,keyvalue,name,idEnum,lDefault,visible,enumorder) values (@id,@key,@key,@idEnum,0,1,0)",
                "id", TGuid.NewGuid(), "key", value, "idEnum", idEnum);
        }

        private static Field[] toFields(IList rows)
        {
            Field[] fields = new Field[rows.Count];
            for (int i = 0; i < fields.Length; i++)
            {
                IList row = (IList)rows[i];
                Field f = new Field();
                f.ID = text(row[0]);
                f.Name = text(row[1]);
                f.Title = text(row[2]);
                f.Type = text(row[3]);
                f.FieldLenth = StringUtils.object2int(row[4]);
                f.FielddeciLenth = StringUtils.object2int(row[5]);
                f.LPos = StringUtils.object2int(row[6]);
                f.LinkObject = text(row[7]);
                f.IDEnum = text(row[8]);
                f.NotNull = flag(row[9]);
                f.ReadOnly = flag(row[10]);
                f.RefDispField = text(row[11]);
                f.ParentField = text(row[12]);
                f.ShowIcon = flag(row[13]);
                f.PrimaryKey = flag(row[14]);
                f.Limited = text(row[15]);
                f.Function = text(row[16]);
                f.Mask = text(row[17]);
                f.DefauleValue = text(row[18]);
                f.AssistantField = flag(row[19]);
                f.AllowEditEnum = flag(row[20]);
                f.MulRefTable = text(row[21]);
                f.Visible = flag(row[22]);
                f.Customer = flag(row[23]);
                fields[i] = f;
            }
            return fields;
        }

        /// <summary>
        /// A text column's value, "" for NULL.
        /// </summary>
        internal static string text(object value)
        {
            return value == null ? "" : value.ToString();
        }

        private static bool flag(object value)
        {
            return StringUtils.object2int(value) == 1;
        }

        private static bool same(object value, string text)
        {
            return string.Equals(value == null ? "" : value.ToString(), text ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
