/*
 * Declares the enumerations as FieldEnum and their items as EnumItem, read by id, by enum key, by
 * object, or by an object's field, and saved, updated and deleted.
 */
namespace Ufida.T.EAP.Interface
{
    public interface IFieldEnumService
    {
        FieldEnum getEnumByID(string id);
        FieldEnum[] getAllEnum();
        FieldEnum[] getEnumByObject(string objectName);
        EnumItem[] getEnumItemByEnumKey(string EnumKey);
        EnumItem[] getEnumItemByEnum(string enumID);
        EnumItem[] getEnumItemByEnum(string objectName, string FieldName);
        /// <summary>
        /// Returns string[][], the type of Field.EnumList, for the given parentID and idEnum.
        /// </summary>
        string[][] getChildEnumList(string parentID, string idEnum);
        EnumItem getEnumItem(string objectName, string keyValue);
        void saveEnum(FieldEnum fe);
        void updateEnum(FieldEnum fe);
        void delEnum(FieldEnum fe);
        void updateEnumItem(EnumItem ei);
        void saveEnumItem(EnumItem ei);
        void delEnumItem(EnumItem ei);
    }
}
