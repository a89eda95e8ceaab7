/*
 * Holds four strings about a logged-in user. UserDataPower takes it from the session's "user"
 * attribute and filters records by its UserID.
 */
using System;

namespace Ufida.T.EAP.Interface.login
{
    /// <summary>
    /// The user a session belongs to, as Sys_LoginUser holds it.
    /// </summary>
    [Serializable]
    public class LoginUser
    {
        private string userID;
        private string loginID;
        private string userName;
        private string language;

        /// <summary>
        /// Matched against Sys_userdata.userid and the main table's createdby column.
        /// </summary>
        public string UserID { get { return userID; } set { userID = value; } }
        public string LoginID { get { return loginID; } set { loginID = value; } }
        public string UserName { get { return userName; } set { userName = value; } }
        public string Language { get { return language; } set { language = value; } }
    }
}
