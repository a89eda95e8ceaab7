/*
 * Declares deleting one bill, named by its object and id.
 */
namespace Ufida.T.EAP.Interface
{
    public interface ICommonBillDelService
    {
        void delete(string objectName, string id);
    }
}
