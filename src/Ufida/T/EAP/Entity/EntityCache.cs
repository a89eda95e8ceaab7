using System.Collections;

namespace Ufida.T.EAP.Entity
{
    /// <summary>
    /// The fields of each business object as read from sys_field, by object name, until the
    /// services say they changed.
    /// </summary>
    public static class EntityCache
    {
        public static Hashtable objectFieldsHs = Hashtable.Synchronized(new Hashtable());

        public static void setObjectFieldsChanged(string objectName)
        {
            objectFieldsHs.Remove(objectName);
        }
    }
}
