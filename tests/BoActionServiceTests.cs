/*
 * Exercises the button service through the shared server. Saving a button set for an object
 * replaces the earlier set, and the read-back, the action map and the default list follow it. A
 * user with granted buttons sees only those, plus refresh and cancel, and a subset of the
 * shortcuts; an AllButtons grant lifts the filter. Button builds records that are visible, shown
 * in lists, and never set for cards.
 */
using System.Collections;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class BoActionServiceTests
    {
        private readonly ServerFixture server;

        public BoActionServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        private static BoButton Button(string id, string name, string title)
        {
            // ActionClazz is "Act." plus the name, e.g. "Act.buttonnew", which the action-map
            // check later matches.
            return new BoButton { ID = id, Name = name, Title = title, Visible = 1, ListVisible = true, ActionClazz = "Act." + name };
        }

        [Fact]
        public void SavedButtonsReadBackInOrderAndASaveDropsTheMissingOnes()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, "IBoActionService.saveBoButton", "BoaOrder",
                new[] { Button("o1", "buttonnew", "新增"), Button("o2", "buttonaudit", "审核"), Button("o3", "buttondel", "删除") });
            // This save lists o3 before o1 and leaves out o2. The read order and buttonaudit's
            // absence from the map therefore show that a save replaces the whole set, in the order
            // given.
            server.Call(admin, "IBoActionService.saveBoButton", "BoaOrder",
                new[] { Button("o3", "buttondel", "作废"), Button("o1", "buttonnew", "新增") });

            BoButton[] read = (BoButton[])server.Call(admin, "IBoActionService.getBoButtonByObjectName", "BoaOrder");
            Assert.Equal(new[] { "o3", "o1" }, read.Select(b => b.ID));
            Assert.Equal("作废", read[0].Title);
            Assert.Equal(1, read[0].Visible);
            Assert.True(read[0].ListVisible);
            // Button never sets CardVisible, so false is the default carried through the save.
            Assert.False(read[0].CardVisible);
            Assert.Equal("Act.buttondel", read[0].ActionClazz);

            IList map = (IList)server.Call(admin, "IBoActionService.GetActionMapButton");
            Assert.Contains(map.Cast<IList>(), r => "BoaOrder".Equals(r[0]) && "buttonnew".Equals(r[1]) && "Act.buttonnew".Equals(r[2]));
            Assert.DoesNotContain(map.Cast<IList>(), r => "BoaOrder".Equals(r[0]) && "buttonaudit".Equals(r[1]));

            BoButton[] defaults = (BoButton[])server.Call(admin, "IBoActionService.getDefaultButton");
            // Only the first default entry is checked.
            Assert.Equal("buttonnew", defaults[0].Name);
            Assert.Equal("新增", defaults[0].Title);
        }

        [Fact]
        public void SavingNoButtonsRemovesThemAll()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, "IBoActionService.saveBoButton", "BoaNone", new[] { Button("n1", "buttonnew", "新增") });
            server.Call(admin, "IBoActionService.saveBoButton", "BoaNone", new BoButton[0]);
            Assert.Empty((BoButton[])server.Call(admin, "IBoActionService.getBoButtonByObjectName", "BoaNone"));
        }

        [Fact]
        public void AUserGetsOnlyTheGrantedButtonsAndShortcutsPlusRefreshAndCancel()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, "IBoActionService.saveBoButton", "BoaCustomer",
                new[] { Button("c1", "buttonnew", "新增"), Button("c2", "buttonaudit", "审核"), Button("c3", "buttondel", "删除") });
            server.Execute("insert into Sys_ShortCutMenu(object, name, title, lLevel, lPos) values "
                + "('BoaCustomer', 'view', N'查看', 0, 0), ('BoaCustomer', 'buttonnew', N'新增', 0, 1), "
                + "('BoaCustomer', 'buttondel', N'删除', 0, 2), ('BoaCustomer', 'mail', N'邮件', 0, 3), ('BoaCustomer', 'buttonprint', N'打印', 0, 4)");
            // The clerk logs in once before its language is changed, then again so the session
            // carries us_english; the "Refresh" title below depends on that.
            server.Login("boaclerk");
            server.Execute("update Sys_LoginUser set language='us_english' where loginID='boaclerk'");
            UserSession clerk = server.Login("boaclerk");
            string userID = ((LoginUser)clerk.getAttribute("user")).UserID;
            // Grants are a comma-separated list. buttonprintcard names no saved button, so of the
            // object's three only buttonnew and buttonaudit pass.
            server.Execute("insert into SYS_UserButtons(userid, objectname, buttons) values ('" + userID + "', 'BoaCustomer', 'buttonnew,buttonaudit,buttonprintcard')");

            // The stored list comes back with a trailing comma added.
            Assert.Equal("buttonnew,buttonaudit,buttonprintcard,", server.Call(clerk, "IBoActionService.getUserButtons", "BoaCustomer"));
            BoButton[] buttons = (BoButton[])server.Call(clerk, "IBoActionService.getBoButtonByObjectName", "BoaCustomer");
            // refresh and cancel follow the granted buttons, though neither was saved or granted.
            Assert.Equal(new[] { "buttonnew", "buttonaudit", "buttonrefresh", "buttoncancel" }, buttons.Select(b => b.Name));
            Assert.Equal("Refresh", buttons[2].Title);
            // Of the five shortcuts inserted above, the clerk keeps only buttonnew and mail.
            TMenuItem[] menu = (TMenuItem[])server.Call(clerk, "IBoActionService.GetShortCutMenuByObject", "BoaCustomer");
            // Granted buttonprintcard is no right to the buttonprint shortcut.
            Assert.Equal(new[] { "buttonnew", "mail" }, menu.Select(m => m.Name));

            // Admin gets the three saved buttons with no refresh or cancel added, and all five
            // shortcuts.
            Assert.Equal(3, ((BoButton[])server.Call(admin, "IBoActionService.getBoButtonByObjectName", "BoaCustomer")).Length);
            Assert.Equal(5, ((TMenuItem[])server.Call(admin, "IBoActionService.GetShortCutMenuByObject", "BoaCustomer")).Length);

            // With this second grant row the clerk's five buttons are the three saved plus refresh
            // and cancel, and all five shortcuts come back.
            server.Execute("insert into SYS_UserButtons(userid, objectname, buttons) values ('" + userID + "', 'BoaCustomer', 'AllButtons')");
            Assert.Equal(5, ((BoButton[])server.Call(clerk, "IBoActionService.getBoButtonByObjectName", "BoaCustomer")).Length);
            Assert.Equal(5, ((TMenuItem[])server.Call(clerk, "IBoActionService.GetShortCutMenuByObject", "BoaCustomer")).Length);
        }
    }
}
