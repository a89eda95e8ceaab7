/*
 * Declares saving an edited record of an object from its Field values.
 */
namespace Ufida.T.EAP.Interface
{
    public interface ICommonEditSaveService
    {
        void Save(string objectName, Field[] fsInput);
    }
}
