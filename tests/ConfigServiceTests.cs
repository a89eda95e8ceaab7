/*
 * Tests the configuration service through the shared fixture. Tabs and menu items are written and
 * read back, and the top menu and menu items are filtered by a session's grants. Links and a
 * per-user toolbar are stored, and translation tables are read only for users whose language was
 * changed from the default. Each test uses ids with its own prefix and filters lists by it, since
 * the database is shared by the whole collection.
 */
using System;
using System.Collections;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class ConfigServiceTests
    {
        private readonly ServerFixture server;

        public ConfigServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The first Login comes before the update of that user's language, and the second Login
        /// yields a session started after the change.
        /// </summary>
        private UserSession EnglishUser(string loginID)
        {
            server.Login(loginID);
            server.Execute("update Sys_LoginUser set language='us_english' where loginID='" + loginID + "'");
            return server.Login(loginID);
        }

        [Fact]
        public void TabsAndMenuItemsAreSavedUpdatedSortedAndDeleted()
        {
            UserSession admin = server.Login("admin");
            const string c = "IConfigService.";
            // cn1 is saved as the default tab, and cn2 is saved without a default.
            server.Call(admin, c + "SaveMenu", new Nav { Id = "cn1", Name = "cfgCrm", Title = "客户关系", Ldefault = 1, ClassName = "C.Crm", Dll = "crm.dll" });
            server.Call(admin, c + "SaveMenu", new Nav { Id = "cn2", Name = "cfgSales", Title = "销售" });
            // Making cn2 default clears cn1: the tabs read back as {1, 0}.
            server.Call(admin, c + "UpdateModule", new Nav { Id = "cn2", Name = "cfgSales", Title = "销售管理", Ldefault = 1 });
            // The cast to object passes the array as one argument instead of letting it fill the
            // call's argument list. The array's order becomes the tab order: cn2 then cn1.
            server.Call(admin, c + "SortMenu", (object)new[] { new Nav { Id = "cn2" }, new Nav { Id = "cn1" } });
            Nav[] tabs = ((Nav[])server.Call(admin, c + "getAllMenu")).Where(n => n.Id.StartsWith("cn")).ToArray();
            Assert.Equal(new[] { "cn2", "cn1" }, tabs.Select(n => n.Id));
            Assert.Equal(new[] { 1, 0 }, tabs.Select(n => n.Ldefault));
            Assert.Equal("销售管理", tabs[0].Title);
            Assert.Equal("crm.dll", tabs[1].Dll);

            server.Call(admin, c + "AddMenuItem", "cfgCrm", new NavItem { Id = "ci1", Name = "customer", Title = "客户", Popup = 1 });
            // No cast is needed here, because the array follows a string argument.
            server.Call(admin, c + "SaveMenuItem", "cfgCrm", new[] { new NavItem { Id = "ci2", Name = "contact", Title = "联系人" }, new NavItem { Id = "ci3", Name = "visit", Title = "拜访" } });
            // Making an item of cfgCrm default moves the default to that tab, so the tabs later
            // read {0, 1}. ci3 is stored as not visible, since Visible is left false here, while
            // ci1 from AddMenuItem reads as visible.
            server.Call(admin, c + "UpdateMenuItem", new NavItem { Id = "ci3", Name = "visit", Title = "拜访记录", Ldefault = 1, IdMenu = "cfgCrm" });
            server.Call(admin, c + "SortMenuItem", (object)new[] { new NavItem { Id = "ci3" }, new NavItem { Id = "ci2" }, new NavItem { Id = "ci1" } });
            // Removes ci2 by tab name and item name; ci3 and ci1 stay in the sorted order.
            server.Call(admin, c + "DeleteMenuItem", "cfgCrm", "contact");
            NavItem[] items = ((NavItem[])server.Call(admin, c + "getAllMenuItem")).Where(n => n.Id.StartsWith("ci")).ToArray();
            Assert.Equal(new[] { "ci3", "ci1" }, items.Select(n => n.Id));
            Assert.Equal("拜访记录", items[0].Title);
            Assert.False(items[0].Visible);
            Assert.Equal(1, items[0].Ldefault);
            Assert.Equal(1, items[1].Popup);
            Assert.True(items[1].Visible);
            Assert.Equal("cfgCrm", items[1].IdMenu);
            tabs = ((Nav[])server.Call(admin, c + "getAllMenu")).Where(n => n.Id.StartsWith("cn")).ToArray();
            Assert.Equal(new[] { 0, 1 }, tabs.Select(n => n.Ldefault));

            // Removes ci1 by item id.
            server.Call(admin, c + "DeleteMenuItem", new NavItem { Id = "ci1" });
            // DelModule removes cn2 by its name, and DelTab removes cn1 by its id.
            server.Call(admin, c + "DelModule", "cfgSales");
            server.Call(admin, c + "DelTab", "cn1");
            Assert.DoesNotContain((Nav[])server.Call(admin, c + "getAllMenu"), n => n.Id.StartsWith("cn"));
            // ci3 remains after its tab cn1 is deleted.
            Assert.Equal(new[] { "ci3" }, ((NavItem[])server.Call(admin, c + "getAllMenuItem")).Where(n => n.Id.StartsWith("ci")).Select(n => n.Id));
        }

        [Fact]
        public void AdminSeesTheWholeTopMenuAndAUserTheGrantedEntries()
        {
            UserSession admin = server.Login("admin");
            // cft2 is a level-1 child whose parent is given by the name cfgOrders; cft3 is a root
            // left ungranted.
            server.Execute("insert into Sys_TopMenu(id, name, title, parent, lLevel, lPos) values ('cft1', 'cfgOrders', N'订单', null, 0, 5), "
                + "('cft2', 'cfgOrderNew', N'新订单', 'cfgOrders', 1, 0), ('cft3', 'cfgReports', N'报表', null, 0, 6)");
            server.Execute("insert into Sys_NavItem(id, name, title, idMenu, lVisible, lPos) values ('cfi1', 'orders', N'订单', 'crm', 1, 0), ('cfi2', 'reports', N'报表', 'crm', 1, 1)");
            UserSession clerk = server.Login("cfgclerk");
            string userID = ((LoginUser)clerk.getAttribute("user")).UserID;
            // Grants cft2, cft1 and cfi2 to the clerk, with an empty button list.
            server.Call(admin, "IUserPowerService.saveUser", new UserPower
            {
                id = userID,
                menuitems = new[] { new NavItem { Id = "cft2" }, new NavItem { Id = "cft1" }, new NavItem { Id = "cfi2" } },
                buttons = new sbutton[0]
            });

            // The admin gets every top menu entry, including the ungranted cft3.
            TMenuItem[] all = (TMenuItem[])server.Call(admin, "IConfigService.getAllTopMenu");
            Assert.All(all, m => Assert.NotNull(m));
            Assert.Contains(all, m => m.ID == "cft3");
            TMenuItem[] granted = (TMenuItem[])server.Call(clerk, "IConfigService.getAllTopMenu");
            // The clerk gets only the granted entries, listed cft1 before cft2 although they were
            // granted the other way round.
            Assert.Equal(new[] { "cft1", "cft2" }, granted.Select(m => m.ID).Where(id => id.StartsWith("cf")));
            Assert.Equal("cfgOrders", granted.Single(m => m.ID == "cft2").Parent);
            // With no prefix filter, the clerk's items are exactly cfi2, so no entry from other
            // tests is granted; the admin still sees cfi1.
            Assert.Equal(new[] { "cfi2" }, ((NavItem[])server.Call(clerk, "IConfigService.getAllMenuItem")).Select(n => n.Id));
            Assert.Contains((NavItem[])server.Call(admin, "IConfigService.getAllMenuItem"), n => n.Id == "cfi1");
        }

        [Fact]
        public void LinksAndTheUserToolbarAreKept()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, "IConfigService.addLink", new Link { ID = "cl1", LinkName = "首页", Address = "http://localhost/", Icon = "home.png" });
            Link link = ((Link[])server.Call(admin, "IConfigService.getLinks")).Single(l => l.ID == "cl1");
            Assert.Equal("首页", link.LinkName);
            // The service fills UserName from the admin's user record.
            Assert.Equal("系统管理员", link.UserName);
            server.Call(admin, "IConfigService.delLink", new Link { ID = "cl1" });
            Assert.DoesNotContain((Link[])server.Call(admin, "IConfigService.getLinks"), l => l.ID == "cl1");

            server.Execute("insert into Sys_TopMenu(id, name, title, lLevel, lPos) values ('cfb1', 'cfgToolA', N'工具甲', 0, 0), ('cfb2', 'cfgToolB', N'工具乙', 0, 1)");
            UserSession user = server.Login("cfgtools");
            // A user with no toolbar gets null, not an empty array.
            Assert.Null(server.Call(user, "IConfigService.getUserToolbar"));
            UserToolbar[] tools =
            {
                new UserToolbar { ButtonName = "tb.cfgToolB", ToolBarName = "main", MenuName = "m", lPos = 1 },
                new UserToolbar { ButtonName = "tb.cfgToolA", ToolBarName = "main", MenuName = "m", lPos = 0, Visible = true }
            };
            // Saving the same buttons twice still reads back two, so a save replaces the user's
            // previous buttons.
            server.Call(user, "IConfigService.SaveUserToolBar", (object)tools);
            server.Call(user, "IConfigService.SaveUserToolBar", (object)tools);
            UserToolbar[] read = (UserToolbar[])server.Call(user, "IConfigService.getUserToolbar");
            // The buttons come back in lPos order, A at 0 and B at 1, and each text is the title
            // of the top menu entry named after "tb.".
            Assert.Equal(new[] { "tb.cfgToolA", "tb.cfgToolB" }, read.Select(t => t.ButtonName));
            Assert.Equal(new[] { "工具甲", "工具乙" }, read.Select(t => t.Text));
            Assert.Equal(new[] { true, false }, read.Select(t => t.Visible));
            // Toolbars are per user: the admin still has none.
            Assert.Null(server.Call(admin, "IConfigService.getUserToolbar"));

            // A button whose menu entry is gone reads with an empty text.
            server.Execute("delete from Sys_TopMenu where id='cfb2'");
            Assert.Equal(new[] { "工具甲", "" }, ((UserToolbar[])server.Call(user, "IConfigService.getUserToolbar")).Select(t => t.Text));
        }

        [Fact]
        public void TranslationsAreForUsersWhoseLanguageIsNotChinese()
        {
            server.Execute("insert into sys_statici18n(ID, resourceID, sourceUI) values ('cs1', 'btnOk', 'cfgForm'), ('cs2', 'btnNo', 'cfgOther')");
            // Only cs1 in us_english matches both the form and the language, so the dictionary has
            // one entry keyed by resourceID.
            server.Execute("insert into sys_i18n(id, Sourceid, Language, title) values ('" + Guid.NewGuid() + "', 'cs1', 'us_english', 'OK'), ('" + Guid.NewGuid() + "', 'cs1', 'jp', N'はい'), ('" + Guid.NewGuid() + "', 'cs2', 'us_english', 'No')");
            // Only the us_english word reaches the English user, keyed by its source word.
            server.Execute("insert into sys_baseword(fromword, toword, language) values (N'客户', 'Customer', 'us_english'), (N'订单', N'注文', 'jp')");
            UserSession english = EnglishUser("cfgenglish");

            IDictionary i18n = (IDictionary)server.Call(english, "IConfigService.getStaticI18n", "us_english", "cfgForm");
            Assert.Equal(1, i18n.Count);
            Assert.Equal("OK", i18n["btnOk"]);
            Hashtable words = (Hashtable)server.Call(english, "IConfigService.getBaseWord");
            Assert.Equal(1, words.Count);
            Assert.Equal("Customer", words["客户"]);

            UserSession chinese = server.Login("cfgchinese");
            // A user whose language wasn't changed gets empty results, not null, even when asking
            // for us_english.
            Assert.Equal(0, ((IDictionary)server.Call(chinese, "IConfigService.getStaticI18n", "us_english", "cfgForm")).Count);
            Assert.Equal(0, ((Hashtable)server.Call(chinese, "IConfigService.getBaseWord")).Count);
        }
    }
}
