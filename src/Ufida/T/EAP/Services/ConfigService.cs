/*
 * Reads and edits navigation data (tabs in Sys_Nav, items in Sys_NavItem, top menus, shortcut
 * links, per-user toolbar buttons and translation tables). It does this by building SQL text and
 * passing it to the DBSession returned by DBSessionFactory.getDBSession(). Every string value
 * spliced into that SQL goes through sqlValue first. Several methods read the LoginUser stored
 * under the "user" key of the current UserSession, so a logged-in session must exist before they
 * are called. Edits that send several statements through separate execute calls wrap them in
 * beginTransaction and commit on the same session.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.ErrorInfo;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 获取配置信息的服务实现
    /// </summary>
    class ConfigService : IConfigService
        
    {
        /// <summary>
        /// Shared logger, used only by SaveUserToolBar to record a failure before rethrowing it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("配置服务(ConfigService)");

        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null stays null, and concatenating null between two quotes yields an
        /// empty literal ''.
        /// </summary>
        private static string sqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region 功能菜单方法

    	
        /// <summary>
        ///  取功能菜单
        /// </summary>
        /// <returns>功能菜单集合</returns>
        public Nav[] getAllMenu()
        {
            // Columns are read back by position, so the select list order must match the indexes
            // used in the loop below.
            string sql = "select id,name,getTitle,ldefault,classname,dll from Sys_Nav order by lPos";
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            IList rs = DBSessionFactory.getDBSession().find(sql);
            // The array is sized from the row count, and each row fills the next slot in lPos
            // order.
            Nav[] navs = new Nav[rs.Count];

            int i = 0;
            foreach (IList r in rs)
            {
                navs[i] = new Nav();
                navs[i].Id = r[0].ToString();
                navs[i].Name = r[1].ToString();
                navs[i].Title = r[2].ToString();
                navs[i].Ldefault = StringUtils.object2int(r[3]);
                // A null classname or dll is turned into an empty string instead of calling
                // ToString on it.
                navs[i].ClassName = r[4] == null ? "" : r[4].ToString();
                navs[i].Dll = r[5] == null ? "" : r[5].ToString();
                i++;
            }
            return navs;
        }
        public NavItem[] getAllMenuItem()
        {
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            string sql="";
            // The literal loginID admin gets every item. Any other user gets only the items joined
            // through sys_usermenuitems to their UserID, and both queries keep the same column
            // order because the loop reads by index.
            if (user.LoginID == "admin")
            {
                sql = "select id,name,getTitle,ldefault,idMenu,lPopup,lVisible,className,dll from Sys_NavItem order by lPos";
            }
            else {
                sql = "select n.id,n.name,n.getTitle,n.ldefault,n.idMenu,n.lPopup,n.lVisible,n.className,n.dll from Sys_NavItem n inner join  sys_usermenuitems u on u.menuitemid=n.id where u.userid='"+sqlValue(user.UserID)+"' order by n.lPos";
            }
            IList rs = DBSessionFactory.getDBSession().find(sql);
            NavItem[] navs = new NavItem[rs.Count];
            int i = 0;
            foreach (IList r in rs)
            {
                navs[i] = new NavItem();
                navs[i].Id = r[0].ToString();
                navs[i].Name = r[1].ToString();
                navs[i].Title = r[2].ToString();
                navs[i].Ldefault = StringUtils.object2int(r[3]);
                navs[i].IdMenu = r[4].ToString();
                navs[i].Popup = StringUtils.object2int(r[5]);
                // Visible is true only when lVisible converts to exactly 1; a value such as 2
                // gives false.
                navs[i].Visible = (StringUtils.object2int(r[6]) == 1 ? true : false);
                navs[i].ClassName = r[7] == null ? "" : r[7].ToString();
                navs[i].Dll = r[8] == null ? "" : r[8].ToString();
                i++;
            }
            return navs;
        }

        #region 编辑菜单


        /// <summary>
        /// Deletes the tab row by id in a single statement, outside any transaction.
        /// </summary>
        public void DelTab(string idtab) {
            DBSession session = DBSessionFactory.getDBSession();
            session.execute("delete from Sys_Nav where id ='" + sqlValue(idtab) + "'");
        }


        public void DelModule(string moduleName )
        {
            DBSession session = DBSessionFactory.getDBSession();
            // Both deletes match on the module name and are committed together, removing the tab
            // and its Sys_Plug row as one unit.
            session.beginTransaction();
            session.execute("delete from Sys_Nav where name ='" + sqlValue(moduleName) + "'");
            session.execute("delete from Sys_Plug where name='" + sqlValue(moduleName) + "'");
            session.commit();
        }

        public void UpdateModule(Nav m)
        {
            DBSession session = DBSessionFactory.getDBSession();
            
            session.beginTransaction();

            // ldefault is concatenated as a bare number, so Ldefault is written as whatever int it
            // holds, e.g. 0 or 1.
            string s = " update Sys_Nav set name='" + sqlValue(m.Name) + "',title='" + sqlValue(m.Title) + "',ldefault="+m.Ldefault+       
                      " where id='" + sqlValue(m.Id) + "'";
            session.execute(s);

            // When this tab becomes the default, every other Sys_Nav row is reset to 0 in the same
            // transaction, so this tab ends up the only default.
            if (m.Ldefault == 1)
            {
                s = " update Sys_Nav set Ldefault=0 where   id<>'" + sqlValue(m.Id) + "'";
                session.execute(s);
            }
            
            session.commit();

        }

        public void SortMenu(Nav[] ms)
        {            
            DBSession session = DBSessionFactory.getDBSession();
            session.beginTransaction();
            // Array position becomes lPos: ms[0] gets 0, ms[1] gets 1, and so on. Passing the tabs
            // in display order therefore sets the order getAllMenu returns them in.
            for (int i = 0; i < ms.Length; i++)
            {
                string s= " update Sys_Nav set lPos=" + i +
                             " where id='" + sqlValue(ms[i].Id) + "'  ";
               
                session.execute(s);
            }
           session.commit();
        }

        public void SortMenuItem(NavItem[] mis)
        {
          
            DBSession session = DBSessionFactory.getDBSession();
            session.beginTransaction();
            // Same scheme as SortMenu: each item's index in mis is written as its lPos, which
            // getAllMenuItem orders by.
            for (int i = 0; i < mis.Length; i++)
            {
                string s = " update Sys_NavItem set lPos=" + i +
                             " where id='" + sqlValue(mis[i].Id) + "'  ";
                session.execute(s);
            }
            session.commit();
        }

        public void UpdateMenuItem(NavItem mi)
        {

            DBSession session = DBSessionFactory.getDBSession();
            session.beginTransaction();

        

            string s = " update Sys_NavItem set name='" + sqlValue(mi.Name) + "',title='" + sqlValue(mi.Title) + "',lPopup= " + mi.Popup +" ,ldefault="+mi.Ldefault+",lVisible="+(mi.Visible?1:0)+
                        " where id='" + sqlValue(mi.Id) + "'";

            session.execute(s);
           
        	// Making an item the default clears the flag on every other item. It then marks the
        	// Sys_Nav row whose name equals the item's IdMenu and clears all other tabs, e.g. an
        	// item with IdMenu Sales makes the tab named Sales the only default.
        	if (mi.Ldefault == 1)
            {

                s = " update Sys_NavItem set Ldefault=0 where   id<>'" + sqlValue(mi.Id) + "'";
                session.execute(s);

                s = " update Sys_Nav set Ldefault=1 where name='" + sqlValue(mi.IdMenu) + "'";
                session.execute(s);

                s = " update Sys_Nav set Ldefault=0 where name<>'" + sqlValue(mi.IdMenu) + "'";
                session.execute(s);
            }
        
            session.commit();

        }
        /// <summary>
        /// 保存菜单
        /// </summary>
        /// <param name="menu">菜单</param>
        public void SaveMenu(Nav menu)
        {
            DBSession session = DBSessionFactory.getDBSession();
            
            session.beginTransaction();

            // lPos is not supplied here; SortMenu is what assigns positions to tabs.
            string s ="insert into Sys_Nav( id,name,title,ldefault,classname,dll)values( '"
                +sqlValue(menu.Id)+"','"+sqlValue(menu.Name)+"','"+sqlValue(menu.Title)+"', "
                +menu.Ldefault+",'"+sqlValue(menu.ClassName)+"','"+sqlValue(menu.Dll)+"'  );";
            session.execute(s);
           
            
            session.commit();
        }
        /// <summary>
        /// 增加菜单项
        /// </summary>
        /// <param name="curMenu">菜单名</param>
        /// <param name="mi">菜单项</param>
        public void AddMenuItem(string curMenu,NavItem mi)
        {
            DBSession session = DBSessionFactory.getDBSession();
           
            // The item is filed under curMenu rather than mi.IdMenu and is always inserted with
            // lVisible 1. This runs as one statement with no transaction.
            string s = "insert into Sys_NavItem( id,name,title,ldefault,idMenu,lPopup,lVisible,classname,dll)values(  "
                + "'" + sqlValue(mi.Id) + "','" + sqlValue(mi.Name) + "','" + sqlValue(mi.Title) + "', "
                + mi.Ldefault + ",'" + sqlValue(curMenu) + "'," + mi.Popup + ",1,'"+sqlValue(mi.ClassName)+"','"+sqlValue(mi.Dll)+"');";
            session.execute(s);                       

        }
        /// <summary>
        /// 增加菜单
        /// </summary>
        /// <param name="mis">菜单项数组</param>
        public void SaveMenuItem(string curMenu,NavItem[] mis)
        {
           
            DBSession session = DBSessionFactory.getDBSession();
            session.beginTransaction();
            // The initial value is overwritten on each pass, so every item gets its own insert. An
            // empty array just opens and commits the transaction.
            string s = "insert into Sys_NavItem( id,name,title,ldefault,idMenu,lPopup,lVisible,classname,dll)values(  ";
            foreach (NavItem mi in mis) { 
                s = "insert into Sys_NavItem( id,name,title,ldefault,idMenu,lPopup,lVisible,classname,dll)values(  "
                    + "'" + sqlValue(mi.Id) + "','" + sqlValue(mi.Name) + "','" + sqlValue(mi.Title) + "', "
                    + mi.Ldefault + ",'" + sqlValue(curMenu) + "'," + mi.Popup + ",1,'"+sqlValue(mi.ClassName)+"','"+sqlValue(mi.Dll)+"');";
                session.execute(s);
            }
            session.commit();
        }
        /// <summary>
        /// 删除菜单项
        /// </summary>
        /// <param name="mi">菜单项</param>
        public void DeleteMenuItem(NavItem mi)
        {
            // Removes the single item whose id matches.
            DBSessionFactory.getDBSession().execute("delete from Sys_NavItem where id ='" + sqlValue(mi.Id) + "'");
        }

        public void DeleteMenuItem(string idmenu,string itemname)
        {
            // Matches on menu id plus item name, so every row sharing that pair within the menu is
            // removed.
            DBSessionFactory.getDBSession().execute("delete from Sys_NavItem where idmenu ='" + sqlValue(idmenu) + "' and name='"+sqlValue(itemname)+"'");

        }

        #endregion


        #endregion
        #region 快捷栏操作

        public Link[] getLinks() {
            // Returns the links of all users ordered by lPos; the username column is only read
            // back, never filtered on.
            string sql = "select id,getTitle,address,icon,username from Sys_Link order by lPos";
            IList rs = DBSessionFactory.getDBSession().find(sql);
            Link[] lks = new Link[rs.Count];

            int i = 0;
            foreach (IList r in rs)
            {
                lks[i] = new Link();
                lks[i].ID = r[0].ToString();
                lks[i].LinkName = r[1].ToString();
                lks[i].Address = r[2].ToString();
                lks[i].Icon = r[3].ToString();
                lks[i].UserName = r[4].ToString();
                i++;
            }
            return lks;
        }

        public void addLink(Link link) {
            // The owner recorded with the link is the session user's UserName, not any value
            // carried on the passed Link.
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            string sql = "insert into sys_link(id,title,address,icon,username) values";
            sql += " ('" + sqlValue(link.ID) + "','" + sqlValue(link.LinkName) + "','" + sqlValue(link.Address) + "','" + sqlValue(link.Icon) + "','"+sqlValue(user.UserName)+"')";
            DBSessionFactory.getDBSession().execute(sql);

        }
        public void delLink(Link link) {
            DBSessionFactory.getDBSession().execute("delete sys_link where id='"+sqlValue(link.ID)+"'");
        }
        #endregion

        #region 功能模块
        public TMenuItem[] getAllTopMenu()
        {
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));

            string sql="";
            // Admin rows are ordered by level then position, while other users' rows are ordered
            // by level, parent, then position. Both select lists keep the same column order
            // because the loop reads by index.
            if (user.LoginID == "admin")
            {
                sql = "select name,getTitle,parent,lLevel,lPos,shortcutkey,dll,class,id from Sys_TopMenu order by lLevel,lPos";

            }
            else {
                  sql = "select name,getTitle,parent,lLevel,lPos,shortcutkey,dll,class,n.id from Sys_TopMenu n inner join  sys_usermenuitems u on u.menuitemid=n.id where u.userid='"+sqlValue(user.UserID)+"' order by n.lLevel,n.parent,n.lPos";
            }
            IList rs = DBSessionFactory.getDBSession().find(sql);
            TMenuItem[] menus = new TMenuItem[rs.Count];

            int i = 0;
            foreach (IList r in rs)
            {
                menus[i] = new TMenuItem();
                menus[i].Name = r[0].ToString();
                menus[i].Title = r[1].ToString();
                // Null parent, shortcut key, dll and class values become empty strings; name,
                // title and id are converted directly.
                menus[i].Parent = r[2]==null?"":r[2].ToString();
                menus[i].Level = StringUtils.object2int(r[3]);
                menus[i].LPos = StringUtils.object2int(r[4]);
                menus[i].ShortcutKey = r[5]==null?"":r[5].ToString();
                menus[i].Dll = r[6] == null ? "" : r[6].ToString();
                menus[i].Classname = r[7] == null ? "" : r[7].ToString();
                menus[i].ID = r[8].ToString();
                i++;
            }
            return menus;
        }
        #endregion

        #region 常用功能设置
        /// <summary>
        /// 保存用户工具条按钮
        /// </summary>
        public void SaveUserToolBar(UserToolbar[] tools) {
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            // All statements are joined into one batch: the delete of this user's rows first, then
            // one insert per button. The stored set is therefore replaced, not merged, and an
            // empty array leaves only the delete.
            string sql = "delete sys_usertoolbar where idemployee='" + sqlValue(user.UserID) + "'";
            for (int i = 0; i < tools.Length; i++)
            {
                UserToolbar t = tools[i];
                sql += " insert into sys_usertoolbar(idemployee,buttonname,toolbar,menuname,lpos,visible) values ("
                    + "'" + sqlValue(user.UserID) + "','"+sqlValue(t.ButtonName)+"','"+sqlValue(t.ToolBarName)+"','"+sqlValue(t.MenuName)+"',"+t.lPos+","+(t.Visible?1:0)+")";
            }
            // Both handlers log the message and rethrow the original exception unchanged, so the
            // caller still receives the failure.
            try
            {
                DBSessionFactory.getDBSession().execute(sql);
            }
            catch (BaseError e)
            {
                log.Warn(e.Message);
                throw;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw;
            }
        }

        public UserToolbar[] getUserToolbar() {
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            // The Text column is a correlated subquery where the unqualified [name] resolves to
            // sys_topmenu. It picks the title whose name follows a dot at the end of buttonname,
            // e.g. buttonname Main.Save matches name Save.
            string sql = "select idemployee,buttonname,toolbar,menuname,lpos,visible,text=(select gettitle from sys_topmenu where buttonname  like '%.' + [name] ) from sys_usertoolbar where idemployee='" + sqlValue(user.UserID) + "' order by lpos ";
           
            IList rs = DBSessionFactory.getDBSession().find(sql);

            // No rows gives null rather than an empty array, so callers must check for null.
            if(rs.Count==0)return null;
            UserToolbar[] tols = new UserToolbar[rs.Count];
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = rs[i] as IList;
                tols[i] = new UserToolbar();
                tols[i].ButtonName = r[1].ToString();
                tols[i].ToolBarName = r[2].ToString();
                tols[i].MenuName = r[3].ToString();
                // lpos goes through Int32.Parse, so non-numeric text throws FormatException;
                // visible counts as true only when its text is exactly 1.
                tols[i].lPos = Int32.Parse(r[4].ToString());
                tols[i].Visible = r[5].ToString()=="1"?true:false;
                tols[i].Text = r[6] == null ? "" : r[6].ToString();
            }
            return tols;
        }
        #endregion

        #region 国际化
        /// <summary>
        /// When the session user's language equals 简体中文 (case-insensitive), an empty table is
        /// returned without querying. Otherwise the language argument, not the user's own language,
        /// selects translations for the UI named by type.
        /// </summary>
        public IDictionary getStaticI18n(string language,string type) {
            IDictionary hsh = new Hashtable();
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            if (user.Language.Equals("简体中文", StringComparison.CurrentCultureIgnoreCase))
                return hsh;
            string sql = "select sys_statici18n.resourceID,sys_i18n.title "+
            " from sys_statici18n inner join sys_i18n on sys_i18n.Sourceid = sys_statici18n.ID and sys_i18n.Language='" + sqlValue(language)+ "'" +
            " where sourceUI  ='" + sqlValue(type) + "'";
            IList rs = DBSessionFactory.getDBSession().find(sql);
            foreach (IList r in rs)
            {
                // When a resourceID appears more than once, the title from the first row is kept.
                if(hsh.Contains(r[0])==false)
                    hsh.Add(r[0], r[1]);
            }
            return hsh;
        }

        /// <summary>
        /// Unlike getStaticI18n, this uses the session user's own language. It returns an empty
        /// table for 简体中文, but null when that language has no sys_baseword rows.
        /// </summary>
        public Hashtable getBaseWord() {
            Hashtable hsh = new Hashtable();
            UserSession us = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            LoginUser user = (LoginUser)(us.getAttribute("user"));
            if (user.Language.Equals("简体中文", StringComparison.CurrentCultureIgnoreCase))
                return hsh;
            string sql = "select fromword,toword from sys_baseword where [language]='" + sqlValue(user.Language)+ "'";
            IList rs = DBSessionFactory.getDBSession().find(sql);
            if (rs.Count == 0) return null;
            for (int i = 0; i < rs.Count; i++)
            {
                IList r = (IList)rs[i];
                // Hashtable.Add throws ArgumentException if the same fromword appears twice.
                hsh.Add(r[0].ToString(), r[1].ToString());
            }
            return hsh;
        }
        #endregion

    }
}
