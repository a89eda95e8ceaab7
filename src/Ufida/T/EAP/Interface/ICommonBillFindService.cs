/*
 * Declares reading one bill, by object and id, as a BillData.
 */
namespace Ufida.T.EAP.Interface
{
    public interface ICommonBillFindService
    {
        BillData find(string objectName, string id);
    }
}
