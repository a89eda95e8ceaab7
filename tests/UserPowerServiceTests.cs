/*
 * Checks role management through IUserPowerService as admin. Roles are added, renamed, deleted and
 * listed, and users are listed with the fields Login gave them. A role's saved menu items, button
 * rights and data power are read back after a double save.
 */
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class UserPowerServiceTests
    {
        private readonly ServerFixture server;

        public UserPowerServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void RolesAreAddedRenamedListedAndDeleted()
        {
            UserSession admin = server.Login("admin");
            // upr1 is renamed and upr2 deleted, so the listing must show the new name and no upr2.
            server.Call(admin, "IUserPowerService.addRole", new UserPower { id = "upr1", name = "店员" });
            server.Call(admin, "IUserPowerService.addRole", new UserPower { id = "upr2", name = "经理" });
            server.Call(admin, "IUserPowerService.updateRole", new UserPower { id = "upr1", name = "营业员" });
            server.Call(admin, "IUserPowerService.delRole", new UserPower { id = "upr2" });

            UserPower[] roles = (UserPower[])server.Call(admin, "IUserPowerService.getAllRoles");
            Assert.Equal("营业员", roles.Single(r => r.id == "upr1").name);
            Assert.DoesNotContain(roles, r => r.id == "upr2");
            Assert.Equal("admin", ((LoginUser)server.Call(admin, "IUserPowerService.getCurUser")).LoginID);

            // Logging in adds upclerk to Sys_LoginUser, with its login as the name and 简体中文 as the
            // language.
            server.Login("upclerk");
            LoginUser[] users = (LoginUser[])server.Call(admin, "IUserPowerService.getAllUsers");
            LoginUser clerk = users.Single(u => u.LoginID == "upclerk");
            Assert.Equal(new[] { "upclerk", "简体中文" }, new[] { clerk.UserName, clerk.Language });
            // ServerFixture.Login would give a missing admin a random Guid, so this fixed id shows
            // that the admin row came with the database.
            Assert.Equal("00000000-0000-0000-0000-000000000001", users.Single(u => u.LoginID == "admin").UserID);
        }

        [Fact]
        public void RightsSavedForARoleReadBackAndTheMenuItemsKeepTheirIds()
        {
            UserSession admin = server.Login("admin");
            // Two top menu rows: a customer entry and a Line separator.
            server.Execute("insert into Sys_TopMenu(id, name, title, lLevel, lPos) values ('upt1', 'menuUpCustomer', N'客户', 0, 0), ('upt2', 'Line', '-', 0, 1)");
            server.Call(admin, "IUserPowerService.addRole", new UserPower { id = "upr3", name = "店员" });
            UserPower saved = new UserPower
            {
                id = "upr3",
                name = "营业员",
                menuitems = new[] { new NavItem { Id = "upt1", Name = "menuUpCustomer" } },
                buttons = new[] { new sbutton { objectname = "UpCustomer", buttons = "buttonnew,buttonsave" }, new sbutton { objectname = "UpOrder", buttons = "" } },
                DataPower = 2
            };
            server.Call(admin, "IUserPowerService.saveUser", saved);
            // Saving twice must not duplicate rows; Single below would throw on a second
            // UpCustomer entry.
            server.Call(admin, "IUserPowerService.saveUser", saved);

            UserPower read = (UserPower)server.Call(admin, "IUserPowerService.getUser", "upr3");
            // Both menu ids come back, although only upt1 was saved.
            Assert.Equal(new[] { "upt1", "upt2" }, read.menuitems.Select(m => m.Id).OrderBy(x => x));
            // The UpOrder entry, which has no buttons, isn't returned.
            Assert.Equal("UpCustomer", read.buttons.Single().objectname);
            Assert.Equal("buttonnew,buttonsave", read.buttons.Single().buttons);
            Assert.Equal(2, read.DataPower);
            Assert.Equal(2, server.Call(admin, "IUserPowerService.getUserDataPower", "upr3"));
            // A role with no saved data power reads as 0.
            Assert.Equal(0, server.Call(admin, "IUserPowerService.getUserDataPower", "nobody"));
            // saveUser also renamed the role to 营业员.
            Assert.Equal("营业员", ((UserPower[])server.Call(admin, "IUserPowerService.getAllRoles")).Single(r => r.id == "upr3").name);
        }
    }
}
