using System.Collections;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;

namespace Ufida.T.EAP.Utils
{
    /// <summary>
    /// The records a user may see, by their levels in sys_userdata.data, as
    /// CommonFindListService.getUserCondition reads them: 1 those they created, 2 those that the
    /// employees of the departments they head created, 3 all; a user without a level sees none.
    /// The administrator sees all.
    /// </summary>
    public static class UserDataPower
    {
        /// <summary>
        /// SQL that selects the ids of the customers the session's user may see.
        /// </summary>
        public static string GetCustomerIDSql()
        {
            return "select id from CRM_Customer" + getUserWhere();
        }

        private static string getUserWhere()
        {
            UserSession session = SessionManager.getSession();
            if (true.Equals(session.getAttribute("admin")))
                return "";
            string userID = (string)session.getAttribute("userid");
            string user = "'" + userID.Replace("'", "''") + "'";
            IList levels = DBSessionFactory.getDBSession().find("select data from sys_userdata where userid=@userid", "userid", userID);
            string where = levels.Count == 0 ? " where 1=0" : "";
            foreach (IList level in levels)
            {
                string data = System.Convert.ToString(level[0]);
                if (data == "1")
                    where = " where createdby=" + user;
                else if (data == "2")
                    where = " where createdby in (select CRM_Employee.id from CRM_Department inner join CRM_Employee on CRM_Department.id=CRM_Employee.idDepartment"
                        + " inner join CRM_Principal on CRM_Department.id=CRM_Principal.idDepartment where CRM_Principal.idEmployee=" + user + ")";
                else if (data == "3")
                    return "";
            }
            return where;
        }
    }
}
