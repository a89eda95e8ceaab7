using System;
using Ufida.T.EAP.Interface;

namespace Ufida.T.EAP.Entity.DBhelper
{
    /// <summary>
    /// How the values of a business object map onto the database: the object, its table and
    /// its fields.
    /// </summary>
    [Serializable]
    public class VOORM
    {
        private string objectName;
        private string tableName;
        private Field[] fields;

        public string ObjectName { get { return objectName; } set { objectName = value; } }
        public string TableName { get { return tableName; } set { tableName = value; } }
        public Field[] Fields { get { return fields; } set { fields = value; } }
    }

    public static class EntityHelper
    {
        /// <summary>
        /// The mapping of the object, or null when there is no such object.
        /// </summary>
        public static VOORM GetVOORMByObject(string objectName)
        {
            ObjectAttr oa = BusinessObjectHelper.getObjectByName(objectName);
            if (oa == null)
                return null;
            VOORM orm = new VOORM();
            orm.ObjectName = oa.Name;
            orm.TableName = oa.MainTable;
            orm.Fields = FieldHelper.getAllFieldByObject(objectName);
            return orm;
        }
    }
}
