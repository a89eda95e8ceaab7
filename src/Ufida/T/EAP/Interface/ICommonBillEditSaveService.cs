/*
 * Declares saving an edited bill in the three parts that BillData holds.
 */
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface ICommonBillEditSaveService
    {
        void Save(string objectName, Field[] fsInput, Field[] fsCol, IList lBody);
    }
}
