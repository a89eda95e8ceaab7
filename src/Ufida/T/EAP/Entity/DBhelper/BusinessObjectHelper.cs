/*
 * Looks up a business object's row in sys_Object on the default data source of the current call
 * and copies it into an ObjectAttr.
 */
using System.Collections;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Entity.DBhelper
{
    public static class BusinessObjectHelper
    {
        /// <summary>
        /// The business object of that name as sys_Object registers it, with "" for its empty
        /// columns, or null when there is none.
        /// </summary>
        public static ObjectAttr getObjectByName(string objectName)
        {
            // The order of the select list fixes the row indexes read below; the name is bound as
            // the parameter @name, not joined into the SQL.
            IList rows = DBSessionFactory.getDBSession().find("select name,getTitle,mainTable,type,lMain,billItem,billItemRefField,billHead,id "
                + "from sys_Object where name=@name", "name", objectName);
            if (rows.Count == 0)
                return null;
            IList row = (IList)rows[0];
            ObjectAttr oa = new ObjectAttr();
            oa.Name = FieldHelper.text(row[0]);
            oa.Title = FieldHelper.text(row[1]);
            oa.MainTable = FieldHelper.text(row[2]);
            oa.Type = FieldHelper.text(row[3]);
            // lMain is the one column that is read as a number instead of text.
            oa.Main = StringUtils.object2int(row[4]);
            oa.BillItem = FieldHelper.text(row[5]);
            oa.BillItemRefField = FieldHelper.text(row[6]);
            oa.BillHead = FieldHelper.text(row[7]);
            oa.ID = FieldHelper.text(row[8]);
            return oa;
        }
    }
}
