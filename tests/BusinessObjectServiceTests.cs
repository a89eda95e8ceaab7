/*
 * Saves, reads, updates and deletes business objects and their relations through the shared
 * server. Each test checks both the service answers and the system tables behind them: sys_field,
 * Sys_I18n, Sys_EnumItem and sys_usermenuitems. Meta builds object and field records and checks
 * for a table through sysobjects. Each test uses object names no other test in the class uses,
 * since the database is shared.
 */
using System;
using System.Collections;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Business objects and fields as the tests of the metadata services make them.
    /// </summary>
    internal static class Meta
    {
        public static ObjectAttr Obj(string name, string title, string table, int main)
        {
            // Type is always "Base". Main is passed as given: the tests use 1 for objects that get
            // a new main table and 0 for BoOld, which lies over an existing table, and for BoItem
            // as a detail.
            return new ObjectAttr { Name = name, Title = title, MainTable = table, Type = "Base", Main = main };
        }

        public static Field Fld(string name, string title, string type, int length)
        {
            return new Field { Name = name, Title = title, Type = type, FieldLenth = length };
        }

        /// <summary>
        /// Names compare ignoring case; the result is null when no field matches.
        /// </summary>
        public static Field Named(Field[] fields, string name)
        {
            return fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static bool TableExists(ServerFixture server, string table)
        {
            // Any sysobjects row with that name counts, and the name is compared as given.
            return server.Query("select name from sysobjects where name='" + table + "'").Count > 0;
        }
    }

    [Collection("server")]
    public class BusinessObjectServiceTests
    {
        private const string S = "IBusinessObjectService.";
        private readonly ServerFixture server;

        public BusinessObjectServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void RegisteredObjectGetsItsTableAndStandardFields()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, S + "SaveBO", Meta.Obj("BoReg", "登记", "T_BoReg", 1));

            ObjectAttr oa = (ObjectAttr)server.Call(admin, S + "getObjectByName", "BoReg");
            Assert.Equal("T_BoReg", oa.MainTable);
            Assert.Equal("登记", oa.Title);
            Assert.Contains("t_boreg", ((IList)server.Call(admin, S + "GetTables")).Cast<object>().Select(n => n.ToString().ToLower()));
            Assert.Contains((ObjectAttr[])server.Call(admin, S + "getAllMainObject"), o => o.Name == "BoReg");

            Field[] fields = (Field[])server.Call(admin, "IFieldService.getAllFieldByObject", "BoReg");
            // SaveBO adds these six standard fields, in this order.
            Assert.Equal(new[] { "ID", "Created", "CreatedBy", "Updated", "UpdatedBy", "idDep" }, fields.Select(f => f.Name));
            Assert.Equal("创建时间", ((IList)server.Query("select title_cn from sys_field where object='BoReg' and name='Created'")[0])[0]);
            // The Sys_I18n row keyed by the object name holds its title and, as SourceID, the
            // object's id; both are compared as strings.
            IList i18n = (IList)server.Query("select title, SourceID from Sys_I18n where ResourceId='BoReg'")[0];
            Assert.Equal(new object[] { "登记", oa.ID }, i18n.Cast<object>().Select(v => v.ToString()));

            // A second object of the same name is refused, not taken as saved.
            Assert.Throws<DatabaseError>(() => server.Call(admin, S + "SaveBO", Meta.Obj("BoReg", "再登记", "T_BoReg2", 1)));
            // The title is still 登记, so the refused save changed nothing.
            Assert.Equal("登记", ((ObjectAttr)server.Call(admin, S + "getObjectByName", "BoReg")).Title);

            VOORM orm = (VOORM)server.Call(admin, S + "GetVOORMByObject", "BoReg");
            Assert.Equal("T_BoReg", orm.TableName);
            // The six ORM fields are the six standard fields.
            Assert.Equal(6, orm.Fields.Length);
        }

        [Fact]
        public void ObjectOverAnExistingTableKeepsItWithoutStandardFields()
        {
            UserSession admin = server.Login("admin");
            // The table exists before the object. Saving it with Main 0 keeps the table and adds
            // no standard fields, while getTableFieldByObject still finds its one column, code.
            server.Execute("create table T_BoOld(code nvarchar(20) null)");
            server.Call(admin, S + "SaveBO", Meta.Obj("BoOld", "旧表", "t_boold", 0));

            // MainTable comes back as it was passed, in lower case.
            Assert.Equal("t_boold", ((ObjectAttr)server.Call(admin, S + "getObjectByName", "BoOld")).MainTable);
            Assert.Empty((Field[])server.Call(admin, "IFieldService.getAllFieldByObject", "BoOld"));
            Assert.Single((Field[])server.Call(admin, "IFieldService.getTableFieldByObject", "BoOld"));
        }

        [Fact]
        public void UpdateLinksTheDetailObjectToItsHead()
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, S + "SaveBO", Meta.Obj("BoHead", "订单", "T_BoHead", 1));
            server.Call(admin, S + "SaveBO", Meta.Obj("BoItem", "订单行", "T_BoItem", 1));
            ObjectAttr item = Meta.Obj("BoItem", "订单明细", "T_BoItem", 0);
            item.BillHead = "BoHead";
            item.BillItemRefField = "idHead";
            // Updating the detail also sets the head's BillItem, and Main 0 keeps BoItem out of
            // getAllMainObject.
            server.Call(admin, S + "UpdateBO", item);

            ObjectAttr head = (ObjectAttr)server.Call(admin, S + "getObjectByName", "BoHead");
            Assert.Equal("BoItem", head.BillItem);
            ObjectAttr got = ((ObjectAttr[])server.Call(admin, S + "getAllObject")).Single(o => o.Name == "BoItem");
            Assert.Equal(new[] { "订单明细", "BoHead", "idHead" }, new[] { got.Title, got.BillHead, got.BillItemRefField });
            Assert.DoesNotContain((ObjectAttr[])server.Call(admin, S + "getAllMainObject"), o => o.Name == "BoItem");
        }

        [Fact]
        public void DeleteRemovesTheMetadataAndDropsTheTableOnlyWhenAsked()
        {
            UserSession admin = server.Login("admin");
            ObjectAttr keep = Meta.Obj("BoKeep", "保留表", "T_BoKeep", 1);
            ObjectAttr drop = Meta.Obj("BoDrop", "删表", "T_BoDrop", 1);
            server.Call(admin, S + "SaveBO", keep);
            server.Call(admin, S + "SaveBO", drop);
            string idEnum = Guid.NewGuid().ToString();
            // The enum's Type is the object name, and the delete below also removes that enum's
            // items.
            server.Call(admin, "IFieldEnumService.saveEnum", new FieldEnum { ID = idEnum, Name = "状态", Type = "BoKeep" });
            server.Call(admin, "IFieldEnumService.saveEnumItem", new EnumItem { ID = Guid.NewGuid().ToString(), IdEnum = idEnum, Key = "on", Name = "开" });
            Assert.NotEmpty((Field[])server.Call(admin, "IFieldService.getAllFieldByObject", "BoKeep"));

            // With false, the metadata, fields and enum items go but T_BoKeep stays.
            server.Call(admin, S + "DeleteBO", keep, false);
            Assert.True(Meta.TableExists(server, "T_BoKeep"));
            Assert.Null(server.Call(admin, S + "getObjectByName", "BoKeep"));
            Assert.Empty((Field[])server.Call(admin, "IFieldService.getAllFieldByObject", "BoKeep"));
            Assert.Empty(server.Query("select id from Sys_EnumItem where idEnum='" + idEnum + "'"));

            // Called without the flag, DeleteBO drops the table as well.
            server.Call(admin, S + "DeleteBO", drop);
            Assert.False(Meta.TableExists(server, "T_BoDrop"));
            Assert.Empty(server.Query("select id from sys_field where object='BoDrop'"));
        }

        [Fact]
        public void RelationsAreAddedOrderedHiddenAndShownToTheUsersGivenThem()
        {
            UserSession admin = server.Login("admin");
            foreach (string name in new[] { "RelA", "RelB", "RelC" })
                server.Call(admin, S + "SaveBO", Meta.Obj(name, name + "表", "T_" + name, 1));
            server.Call(admin, S + "SaveRelationObject", "RelA", "RelB");
            server.Call(admin, S + "SaveRelationObject", "RelA", "RelC");
            string[][] rel = (string[][])server.Call(admin, S + "getRelationByObject", "RelA");
            // In each row r[0] is the relation id, r[2] the related object and r[3] its shown
            // flag; both new relations start shown.
            Assert.Equal(new[] { "1", "1" }, rel.Select(r => r[3]));
            string idC = rel.Single(r => r[2] == "RelC")[0];

            // Given only RelC's id, VisibleRelation shows RelC and hides RelB, and the listing
            // then puts RelC first.
            server.Call(admin, S + "VisibleRelation", "RelA", new[] { new[] { idC } });
            rel = (string[][])server.Call(admin, S + "getRelationByObject", "RelA");
            Assert.Equal(new[] { "RelC 1", "RelB 0" }, rel.Select(r => r[2] + " " + r[3]));

            // Saving the order B then C lists them in that order and marks both shown again.
            server.Call(admin, S + "SaveRelationObjectOrder", "RelA", new[] { Meta.Obj("RelB", "", "", 1), Meta.Obj("RelC", "", "", 1) });
            Assert.Equal(new[] { "RelB", "RelC" }, ((ObjectAttr[])server.Call(admin, S + "getRelationObject", "RelA")).Select(o => o.Name));
            rel = (string[][])server.Call(admin, S + "getRelationByObject", "RelA");
            Assert.Equal(new[] { "1", "1" }, rel.Select(r => r[3]));

            UserSession user = server.Login("reluser");
            // reluser sees no relation until it is granted rel[1][0], which after the reorder is
            // RelC's id.
            Assert.Empty((string[][])server.Call(user, S + "getRelationByObject", "RelA"));
            server.Execute("insert into sys_usermenuitems(userid, menuitemid) select id, '" + rel[1][0] + "' from Sys_LoginUser where loginID='reluser'");
            Assert.Equal("RelC", ((string[][])server.Call(user, S + "getRelationByObject", "RelA")).Single()[2]);

            server.Call(admin, S + "DeleteRelationObject", "RelA", "RelC");
            Assert.Equal("RelB", ((ObjectAttr[])server.Call(admin, S + "getRelationObject", "RelA")).Single().Name);

            // Every object made by SaveBO has idDep, a field that links to Department.
            ObjectAttr[] linking = (ObjectAttr[])server.Call(admin, S + "getAllRelationObject", "Department");
            Assert.NotEmpty(linking.Single(o => o.Name == "RelA").ID);
            // An empty object name still yields a list that includes RelB.
            Assert.Contains((ObjectAttr[])server.Call(admin, S + "getAllRelationObject", ""), o => o.Name == "RelB");
        }
    }
}
