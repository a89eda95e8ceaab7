/*
 * Reads and writes per-user permission data: role rows in sys_role, granted menu item ids in
 * sys_usermenuitems, button lists in sys_userbuttons and a numeric data level in sys_userdata,
 * plus the user list in Sys_LoginUser. getUser assembles three per-user loaders into one
 * UserPower. saveUser writes the same shape back by deleting the user's existing rows and
 * inserting fresh ones. The loaders getUser calls match their argument against userid columns
 * whatever the parameter is named. Text values enter the SQL through sqlValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop.Session;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 用户权限服务接口实现
    /// </summary>
    public class UserPowerService:IUserPowerService
    {
        /// <summary>
        /// Doubles single quotes so a value fits inside a '...' literal, e.g. O'Neil becomes
        /// O''Neil; null stays null.
        /// </summary>
        private static string sqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region 用户角色
        /// 列出所有角色
        public UserPower[] getAllRoles() {
           // Only id and name are loaded; the other UserPower fields keep their defaults.
           string  sql="select id,name from sys_role";
           IList rs = DBSessionFactory.getDBSession().find(sql);
           UserPower[] E10RoleInfo = new UserPower[rs.Count];

            int i = 0;
            foreach (IList r  in rs) {
                E10RoleInfo[i] = new UserPower();
                E10RoleInfo[i].id = r[0].ToString();
                E10RoleInfo[i].name = r[1].ToString();
                
                i++;
            }

            return E10RoleInfo;
        }
        /// 取用户
        public UserPower getUser(string roldID) {
            // Builds one UserPower from three separate queries keyed on the same id; the name
            // field is not loaded.
            UserPower result = new UserPower();
            result.id = roldID;
            
            result.menuitems = getUserMenuitems(roldID);
            result.buttons = getUserButtons(roldID);
            result.DataPower = getUserDataPower(roldID);
            return result;
        }

        /// 取用户数据权限
       
        public int getUserDataPower(string userid) {
            // Only the first row counts. data is parsed with Int16.Parse, so text outside
            // -32768..32767 or non-numeric text throws, and a user with no row gets 0.
            string sql = "select userid,data from sys_userdata where userid='" + sqlValue(userid) + "'";
            IList rs = DBSessionFactory.getDBSession().find(sql);
            if (rs.Count > 0) {
                IList r = rs[0] as IList;
                return Int16.Parse(r[1].ToString());
            }
            return 0;
        }
        
        /// 保存角色基本属性
        public void saveUser(UserPower r) {

            //更新sys_Role表记录
            updateRole(r);

            
            //添加用户数据权限
            DBSessionFactory.getDBSession().execute("delete sys_userdata where userid='" + sqlValue(r.id) + "'");
            // Together with the sys_userdata delete above, this clears the user's menu and button
            // grants so the inserts below fully replace them. No beginTransaction is called around
            // these statements.
            DBSessionFactory.getDBSession().execute("delete sys_usermenuitems where userid='" + sqlValue(r.id) + "'");
            DBSessionFactory.getDBSession().execute("delete sys_userbuttons where userid='" + sqlValue(r.id) + "'");
            DBSessionFactory.getDBSession().execute("insert sys_userdata(userid,data) values('" + sqlValue(r.id) + "'," + r.DataPower + ")");

            //添加功能授权功能权限记录
            for (int i = 0; i < r.menuitems.GetLength(0); i++)
            {
                // One row per granted item, using only each NavItem's Id. menuitems must be
                // non-null because GetLength(0) is read.
                DBSessionFactory.getDBSession().execute("insert sys_usermenuitems(userid,menuitemid) values('" + sqlValue(r.id) + "','" + sqlValue(r.menuitems[i].Id) + "')");
            }
            // Every sys_topmenu entry named Line is granted as well. Entries with that name
            // therefore pass the sys_usermenuitems join in getAllTopMenu for this user.
            IList rs2 = DBSessionFactory.getDBSession().find("select id from sys_topmenu where name = 'Line'");
            for (int i = 0; i < rs2.Count; i++) {
                IList r2 = rs2[i] as IList;
                DBSessionFactory.getDBSession().execute("insert sys_usermenuitems(userid,menuitemid) values('" + sqlValue(r.id) + "','" + sqlValue(r2[0].ToString()) + "')");
            }
            //添加按钮授权记录
            for (int i = 0; i < r.buttons.GetLength(0); i++)
            {
                // Objects whose buttons string is empty get no row, so only objects with at least
                // some button text are stored.
                if (r.buttons[i].buttons != "")
                    DBSessionFactory.getDBSession().execute("insert Sys_userbuttons(userid,objectname,buttons) values('" + sqlValue(r.id) + "','" + sqlValue(r.buttons[i].objectname) + "','" + sqlValue(r.buttons[i].buttons) + "')");
            }
        }
        #endregion
        #region 用户
        

        //取当前用户
        public LoginUser getCurUser() {
 
            // Returns the LoginUser kept under the "user" key of the current session.
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            return (LoginUser)(us.getAttribute("user"));

        }
        /// 列出所有用户
        public LoginUser[] getAllUsers()
        {
            // Aliases line columns up with LoginUser fields. Convert.ToString turns a null name or
            // language into an empty string instead of throwing.
            string sql = "SELECT id AS UserID, loginID, name AS UserName, language FROM Sys_LoginUser";
            IList rs = DBSessionFactory.getDBSession().find(sql);

            LoginUser[] result = new LoginUser[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;

                result[i] = new LoginUser();
                result[i].UserID = r[0].ToString();
                result[i].LoginID = r[1].ToString();
                result[i].UserName = Convert.ToString(r[2]);
                result[i].Language = Convert.ToString(r[3]);
            }
            return result;
        }
        //取角色用户
        private LoginUser[] getRoleUsers(string RoleID)
        {
            // Joins users to roles through sys_UserRole. Only columns 2 to 4 are copied; the role
            // id and name in columns 0 and 1 are not stored.
            string sql = "SELECT  sys_Role.id AS RoleID,sys_Role.Name AS RoleName,   Sys_LoginUser.id AS UserID , Sys_LoginUser.loginID,Sys_LoginUser.name AS UserName FROM Sys_LoginUser INNER JOIN  sys_UserRole ON Sys_LoginUser.id = sys_UserRole.UserID INNER JOIN  sys_Role ON sys_UserRole.RoleID = sys_Role.id where sys_Role.id='"+sqlValue(RoleID)+"'";
            IList rs = DBSessionFactory.getDBSession().find(sql);

            LoginUser[] result = new LoginUser[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;

                result[i] = new LoginUser();
                result[i].UserID = r[2].ToString();
                result[i].LoginID = r[3].ToString();
                result[i].UserName = r[4].ToString();
            }
            return result;
        }
        #endregion
        #region 角色相关方法
        //取角色功能菜单项权限
        private NavItem[] getUserMenuitems(string UserID)
        {
            // Only Id is filled on each NavItem, which is all saveUser reads back from menuitems.
            string sql = "SELECT menuitemid from SYS_UserMenuitems where userid='"+sqlValue(UserID)+"'";
            IList rs = DBSessionFactory.getDBSession().find(sql);

            NavItem[] result = new NavItem[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;

                result[i] = new NavItem();
                result[i].Id = r[0].ToString();
            }
            return result;
        }
        //取角色按钮权限
        private sbutton[] getUserButtons(string RoleID)
        {
            // Each row becomes one sbutton pairing an object name with its stored buttons text.
            string sql = "SELECT objectname,buttons from sys_userbuttons where userid='"+sqlValue(RoleID)+"'";
            IList rs = DBSessionFactory.getDBSession().find(sql);

            sbutton[] result = new sbutton[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;

                result[i] = new sbutton();
                result[i].objectname = r[0].ToString();
                result[i].buttons = r[1].ToString();
            }
            return result;
        }

        //取角色字段权限标识
        private sfield[] getUserFields(string RoleID)
        {
            // The inner join with Sys_MenuItem keeps only field rules whose objectname matches a
            // menu item name; the role id in column 0 is not copied.
            string sql = "SELECT sys_rolefields.roleid, sys_rolefields.objectname, sys_rolefields.fields, sys_rolefields.condition  FROM sys_rolefields INNER JOIN sys_Role ON sys_rolefields.roleid = sys_Role.id INNER JOIN  Sys_MenuItem ON sys_rolefields.objectname = Sys_MenuItem.name where sys_Role.id='"+sqlValue(RoleID)+"'";
            IList rs = DBSessionFactory.getDBSession().find(sql);

            sfield[] result = new sfield[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;

                result[i] = new sfield();
                result[i].objectname = r[1].ToString();
                result[i].fields = r[2].ToString();
                result[i].conditions = r[3].ToString();
            }
            return result;
        }
        #endregion
        #region 角色
        //添加角色
        public void addRole(UserPower Role)
        {
            // Inserts the role with its id and name as given.
            DBSessionFactory.getDBSession().execute("insert sys_role(id,name) values('" + sqlValue(Role.id) + "','" + sqlValue(Role.name) + "')");	

        }
        //删除角色
        public void delRole(UserPower Role)
        {
            //删除角色
            DBSessionFactory.getDBSession().execute("delete sys_role where id='" + sqlValue(Role.id) + "'");	
        }
        //修改角色
        public void updateRole(UserPower Role)
        {
            // Only the name changes. Because saveUser calls this first, saving a UserPower whose
            // id has no sys_role row updates nothing here but still rewrites the permission rows.
            DBSessionFactory.getDBSession().execute("update sys_role set name = '" + sqlValue(Role.name) + "' where id ='"+sqlValue(Role.id)+"'");	

        }
       
        #endregion
    }
}
