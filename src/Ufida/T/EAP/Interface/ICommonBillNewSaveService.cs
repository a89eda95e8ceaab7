/*
 * Declares saving a new bill in the three parts that BillData holds.
 */
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface ICommonBillNewSaveService
    {
        void Save(string objectName, Field[] fsInput, Field[] fsCol, IList lBody);
    }
}
