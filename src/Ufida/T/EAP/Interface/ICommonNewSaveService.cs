/*
 * Declares saving a new record from Field values, with the same signature as
 * ICommonEditSaveService.Save.
 */
namespace Ufida.T.EAP.Interface
{
    public interface ICommonNewSaveService
    {
        void Save(string objectName, Field[] fsInput);
    }
}
