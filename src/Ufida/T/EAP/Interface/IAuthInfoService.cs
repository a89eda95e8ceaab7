/*
 * Declares one parameterless check, authInfo, which returns a bool.
 */
namespace Ufida.T.EAP.Interface
{
    public interface IAuthInfoService
    {
        bool authInfo();
    }
}
