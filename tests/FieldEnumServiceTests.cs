/*
 * Drives the field enumeration service: creating enums and their items, and binding an enum to a
 * field of a registered business object. It reads items by enum ID, by key and by object, changes
 * an item's key, and deletes. Item builds an EnumItem with a fresh GUID ID and defaults to
 * visible, not default and no parent. Each test uses its own object name and enum key, so the
 * tests can share the server without clashing.
 */
using System;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class FieldEnumServiceTests
    {
        /// <summary>
        /// Prefix joined to each method name to form the call name, for example
        /// IFieldEnumService.saveEnum.
        /// </summary>
        private const string S = "IFieldEnumService.";
        private readonly ServerFixture server;

        public FieldEnumServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        private static EnumItem Item(string idEnum, string key, string name, bool visible = true, bool isDefault = false, string parent = null)
        {
            return new EnumItem { ID = Guid.NewGuid().ToString(), IdEnum = idEnum, Key = key, Name = name, Visible = visible, isDefault = isDefault, ParentID = parent };
        }

        [Fact]
        public void SavedEnumIsReadWithItsItemsDefaultFirstAndHiddenMarked()
        {
            UserSession admin = server.Login("admin");
            string id = Guid.NewGuid().ToString();
            server.Call(admin, S + "saveEnum", new FieldEnum { ID = id, Name = "颜色", Type = "EnObj", Key = "color" });
            server.Call(admin, S + "saveEnumItem", Item(id, "red", "红"));
            server.Call(admin, S + "saveEnumItem", Item(id, "blue", "蓝", isDefault: true));
            server.Call(admin, S + "saveEnumItem", Item(id, "grey", "灰", visible: false));
            server.Call(admin, "IBusinessObjectService.SaveBO", Meta.Obj("EnObj", "枚举对象", "T_EnObj", 1));
            Field color = Meta.Fld("color", "颜色", "Text", 50);
            color.IDEnum = id;
            // Binding the enum to EnObj's color field is what lets the lookups by object name
            // below find it.
            server.Call(admin, "IFieldService.CreateField", "EnObj", color);

            FieldEnum fe = (FieldEnum)server.Call(admin, S + "getEnumByID", id);
            // An enum saved without a parent reads back with an empty ParentID, not null.
            Assert.Equal(new[] { "颜色", "EnObj", "color", "" }, new[] { fe.Name, fe.Type, fe.Key, fe.ParentID });
            Assert.Contains((FieldEnum[])server.Call(admin, S + "getAllEnum"), e => e.ID == id);
            Assert.Contains((FieldEnum[])server.Call(admin, S + "getEnumByObject", "EnObj"), e => e.ID == id);

            EnumItem[] items = (EnumItem[])server.Call(admin, S + "getEnumItemByEnum", id);
            // Blue, the default, comes first although it was saved second. The hidden item's key
            // comes back prefixed with xt. and its Visible flag is false.
            Assert.Equal(new[] { "blue", "red", "xt.grey" }, items.Select(i => i.Key));
            Assert.Equal(new[] { true, false, false }, items.Select(i => i.isDefault));
            Assert.Equal(new[] { true, true, false }, items.Select(i => i.Visible));
            Assert.Equal(3, ((EnumItem[])server.Call(admin, S + "getEnumItemByEnumKey", "color")).Length);
            // The overload that takes an object name and a field key resolves to the same three
            // items.
            Assert.Equal(3, ((EnumItem[])server.Call(admin, S + "getEnumItemByEnum", "EnObj", "color")).Length);
            Assert.Equal("蓝", ((EnumItem)server.Call(admin, S + "getEnumItem", "EnObj", "blue")).Name);

            // Reusing the key red within the same enum is refused with RepeatError, even under
            // another name.
            Assert.Equal("RepeatError", Assert.IsType<ServiceError>(Record.Exception(() => server.Call(admin, S + "saveEnumItem", Item(id, "red", "赤")))).Message);
            server.Call(admin, S + "saveEnumItem", Item(id, "green", "绿", isDefault: true));
            // Saving green as default leaves it the only default item, so blue's flag is cleared.
            Assert.Equal(new[] { "green" }, ((EnumItem[])server.Call(admin, S + "getEnumItemByEnum", id)).Where(i => i.isDefault).Select(i => i.Key));
        }

        [Fact]
        public void NewKeyOfAnItemReachesChildItemsAndBoundColumns()
        {
            UserSession admin = server.Login("admin");
            string parent = Guid.NewGuid().ToString(), child = Guid.NewGuid().ToString();
            server.Call(admin, S + "saveEnum", new FieldEnum { ID = parent, Name = "省", Type = "EnCas", Key = "prov" });
            server.Call(admin, S + "saveEnum", new FieldEnum { ID = child, Name = "市", Type = "EnCas", Key = "city", ParentID = parent });
            EnumItem zj = Item(parent, "zj", "浙江");
            server.Call(admin, S + "saveEnumItem", zj);
            // The child item's parent is the key zj, not the parent item's ID, which is why the
            // key change below must reach it.
            server.Call(admin, S + "saveEnumItem", Item(child, "hz", "杭州", parent: "zj"));
            server.Call(admin, "IBusinessObjectService.SaveBO", Meta.Obj("EnCas", "地址", "T_EnCas", 1));
            Field prov = Meta.Fld("prov", "省", "Text", 50);
            prov.IDEnum = parent;
            server.Call(admin, "IFieldService.CreateField", "EnCas", prov);
            // The data row stores the old key directly in the bound prov column.
            server.Execute("insert into T_EnCas(id, prov) values ('" + Guid.NewGuid() + "', 'zj')");

            zj.Key = "zhejiang";
            zj.Name = "浙江省";
            zj.isDefault = true;
            // One update changes key, name and default flag. It is expected to rewrite the stored
            // column value and the child link as well as the item.
            server.Call(admin, S + "updateEnumItem", zj);
            EnumItem got = ((EnumItem[])server.Call(admin, S + "getEnumItemByEnum", parent)).Single();
            Assert.Equal(new[] { "zhejiang", "浙江省", "True" }, new[] { got.Key, got.Name, got.isDefault.ToString() });
            Assert.Equal("zhejiang", ((System.Collections.IList)server.Query("select prov from T_EnCas")[0])[0]);
            // Asked with the new key and the child enum ID, getChildEnumList still finds hz. Each
            // entry is an array whose first item is the key.
            Assert.Equal("hz", ((string[][])server.Call(admin, S + "getChildEnumList", "zhejiang", child)).Single()[0]);

            // updateEnum replaces name and tip and keeps the parent link as given.
            server.Call(admin, S + "updateEnum", new FieldEnum { ID = child, Name = "城市", Tip = "市级", Key = "city", ParentID = parent });
            FieldEnum fe = (FieldEnum)server.Call(admin, S + "getEnumByID", child);
            Assert.Equal(new[] { "城市", "市级", parent }, new[] { fe.Name, fe.Tip, fe.ParentID });
        }

        [Fact]
        public void DeletedEnumTakesItsItemsAlong()
        {
            UserSession admin = server.Login("admin");
            string id = Guid.NewGuid().ToString();
            FieldEnum fe = new FieldEnum { ID = id, Name = "尺码", Type = "EnDel", Key = "size" };
            server.Call(admin, S + "saveEnum", fe);
            EnumItem s = Item(id, "s", "小");
            server.Call(admin, S + "saveEnumItem", s);
            server.Call(admin, S + "saveEnumItem", Item(id, "m", "中"));

            server.Call(admin, S + "delEnumItem", s);
            Assert.Equal("m", ((EnumItem[])server.Call(admin, S + "getEnumItemByEnum", id)).Single().Key);
            // Deleting the enum also removes its remaining items from Sys_EnumItem, as the direct
            // query confirms.
            server.Call(admin, S + "delEnum", fe);
            Assert.Null(server.Call(admin, S + "getEnumByID", id));
            Assert.Empty(server.Query("select id from Sys_EnumItem where idEnum='" + id + "'"));
        }
    }
}
