/*
 * Gives services the logged-in user by reading the "user" attribute of the current session from
 * SessionManager and casting it to LoginUser.
 */
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.Permission;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Services
{
    class BaseService
    {
        public LoginUser GetUser()
        {
            UserSession session = SessionManager.getSession();
            return (LoginUser)session.getAttribute("user");
        }
    }
}
