using System.Collections;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;

namespace Ufida.T.EAP.Utils
{
    /// <summary>
    /// The records the session's user may see, by the data right of Sys_userdata (as
    /// CommonFindListService.getUserCondition reads it): no row, none; 1, those the user created;
    /// 2, those created by the employees of the departments the user heads (CRM_Principal);
    /// 3, all. The administrator sees all.
    /// </summary>
    public static class UserDataPower
    {
        /// <summary>
        /// The condition on the object's main table, without "where"; "" when the user sees all.
        /// </summary>
        public static string GetListViewWhere(string objectName)
        {
            return Where(BusinessObjectHelper.getObjectByName(objectName).MainTable);
        }

        /// <summary>
        /// A query of the ids of the customers (object Customer, table CRM_Customer) the user
        /// may see.
        /// </summary>
        public static string GetCustomerIDSql()
        {
            ObjectAttr customer = BusinessObjectHelper.getObjectByName("Customer");
            string table = customer == null ? "CRM_Customer" : customer.MainTable;
            string where = Where(table);
            return "select " + table + ".id from " + table + (where == "" ? "" : " where " + where);
        }

        private static string Where(string table)
        {
            UserSession session = SessionManager.getSession();
            object admin = session.getAttribute("admin");
            if (admin != null && (bool)admin)
                return "";
            string userId = ((LoginUser)session.getAttribute("user")).UserID;
            IList rows = DBSessionFactory.getDBSession().find("select data from Sys_userdata where userid=@userid", "userid", userId);
            if (rows.Count == 0)
                return "1=0";
            string quoted = "'" + userId.Replace("'", "''") + "'";
            string where = "";
            foreach (IList row in rows)
            {
                string data = row[0] == null ? "" : row[0].ToString();
                if (data == "1")
                    where = table + ".createdby=" + quoted;
                else if (data == "2")
                    where = table + ".createdby in (select CRM_Employee.id from CRM_Employee inner join CRM_Principal"
                        + " on CRM_Employee.idDepartment=CRM_Principal.idDepartment where CRM_Principal.idEmployee=" + quoted + ")";
                else if (data == "3")
                    return "";
            }
            return where;
        }
    }
}
