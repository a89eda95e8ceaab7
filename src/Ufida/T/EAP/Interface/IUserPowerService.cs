/*
 * Declares the reading and changing of roles as UserPower and of users as LoginUser;
 * getUserDataPower returns an int, the type of UserPower.DataPower.
 */
using Ufida.T.EAP.Interface.login;

namespace Ufida.T.EAP.Interface
{
    public interface IUserPowerService
    {
        UserPower[] getAllRoles();
        UserPower getUser(string roldID);
        int getUserDataPower(string userid);
        void saveUser(UserPower r);
        LoginUser getCurUser();
        LoginUser[] getAllUsers();
        void addRole(UserPower Role);
        void delRole(UserPower Role);
        void updateRole(UserPower Role);
    }
}
