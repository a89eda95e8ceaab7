/*
 * Declares the deletion of records by id or of a tree by Pathid, along with the checks that look
 * up ids in other objects' fields or tables.
 */
namespace Ufida.T.EAP.Interface
{
    public interface ICommonDelService
    {
        void delete(string objectName, string id);
        void deleteTree(string objectName, string Pathid);
        bool delRefCheck(string id, string objectName);
        bool Isfind(string id, string field, string objectName);
        string delRefFieldCheck(string objectName, string id);
        string delRefFieldCheck(string objectName, string[] idList);
        string DelRefCheck(string paraTableName, string paraFieldName, string[] paraValues);
    }
}
