/*
 * Declares the services that save, update, delete and read business objects as ObjectAttr values,
 * and that manage the objects related to an object.
 */
using System.Collections;
using Ufida.T.EAP.Entity.DBhelper;

namespace Ufida.T.EAP.Interface
{
    public interface IBusinessObjectService
    {
        void SaveBO(ObjectAttr oa);
        void UpdateBO(ObjectAttr oa);
        void DeleteBO(ObjectAttr oa);
        void DeleteBO(ObjectAttr oa, bool delTable);
        ObjectAttr[] getAllObject();
        ObjectAttr[] getAllMainObject();
        ObjectAttr[] getAllRelationObject(string objectName);
        /// <summary>
        /// Relations come back as string[][], the same shape that VisibleRelation takes back.
        /// </summary>
        string[][] getRelationByObject(string objectName);
        void VisibleRelation(string objectName, string[][] item);
        ObjectAttr[] getRelationObject(string objectName);
        void SaveRelationObject(string objectName, string relationObject);
        void SaveRelationObjectOrder(string objectName, ObjectAttr[] oas);
        void DeleteRelationObject(string objectName, string relationObject);
        ObjectAttr getObjectByName(string objectName);
        IList GetTables();
        /// <summary>
        /// Returns a VOORM, the type that EntityHelper.GetVOORMByObject builds from an ObjectAttr
        /// and the object's fields.
        /// </summary>
        VOORM GetVOORMByObject(string objectName);
    }
}
