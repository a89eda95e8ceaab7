/*
 * Tests the field dictionary service against real tables. It covers creating fields with their
 * columns, then updating, removing and dropping them. It also covers importing columns of an
 * existing table, saving form layouts and list columns per object and per user, and placing
 * user-defined fields into free column slots listed in Sys_UserDefine. Register stores a business
 * object for a table and returns the admin session. Get reads all fields of an object and picks
 * one by name through Meta.Named, which the tests expect to yield null when nothing matches.
 */
using System;
using System.Collections;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class FieldServiceTests
    {
        /// <summary>
        /// Prefix joined to each method name to form the call name, for example
        /// IFieldService.CreateField.
        /// </summary>
        private const string S = "IFieldService.";
        private readonly ServerFixture server;

        public FieldServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Saves the business object through Meta.Obj and returns the admin session used. The field
        /// calls below name the object, so each test registers first.
        /// </summary>
        private UserSession Register(string name, string table)
        {
            UserSession admin = server.Login("admin");
            server.Call(admin, "IBusinessObjectService.SaveBO", Meta.Obj(name, name, table, 1));
            return admin;
        }

        /// <summary>
        /// Reads through getAllFieldByObject, which also lists system fields such as ID, Created
        /// and idDep, unlike getFieldByObject.
        /// </summary>
        private Field Get(UserSession s, string objectName, string name)
        {
            return Meta.Named((Field[])server.Call(s, S + "getAllFieldByObject", objectName), name);
        }

        [Fact]
        public void CreatedFieldHasItsColumnAndChangesReachBoth()
        {
            UserSession admin = Register("FdObj", "T_FdObj");
            server.Call(admin, S + "CreateField", "FdObj", Meta.Fld("note", "备注", "Text", 20));
            Field note = Get(admin, "FdObj", "note");
            Assert.Equal("备注", ((Field)server.Call(admin, S + "getFieldByID", note.ID)).Title);
            // getTableFieldByObject reports the table's columns, so the 20 here is the column
            // length.
            Assert.Equal(20, Meta.Named((Field[])server.Call(admin, S + "getTableFieldByObject", "FdObj"), "note").FieldLenth);
            Assert.Contains((Field[])server.Call(admin, S + "getFieldByObject", "FdObj"), f => f.Name == "note");
            // getFieldByObject leaves out the ID field that getAllFieldByObject includes.
            Assert.DoesNotContain((Field[])server.Call(admin, S + "getFieldByObject", "FdObj"), f => f.Name == "ID");

            note.Title = "说明";
            note.FieldLenth = 40;
            // updateDBField changes both the dictionary title and the column length, from 20 to 40
            // here.
            server.Call(admin, S + "updateDBField", "FdObj", note);
            Assert.Equal("说明", Get(admin, "FdObj", "note").Title);
            Assert.Equal(40, Meta.Named((Field[])server.Call(admin, S + "getTableFieldByObject", "FdObj"), "note").FieldLenth);

            note.FieldLenth = 50;
            // With the length raised to 50, updateField throws, and the exact message text is
            // asserted.
            Assert.Equal("字段长度太长!", Record.Exception(() => server.Call(admin, S + "updateField", "FdObj", note)).Message);
            // Creating a field whose name already exists as a column fails, even with another
            // title and length.
            Assert.Equal("数据库表已存在同样的字段！", Record.Exception(() => server.Call(admin, S + "CreateField", "FdObj", Meta.Fld("note", "x", "Text", 5))).Message);

            // A MulRef field with length 0 names a linked object and a link table. Creating it
            // builds that table and stores its name on the field.
            Field tags = Meta.Fld("tags", "标签", "MulRef", 0);
            tags.LinkObject = "FdTag";
            tags.MulRefTable = "FdObj_Tag";
            server.Call(admin, S + "CreateField", "FdObj", tags);
            Assert.True(Meta.TableExists(server, "FdObj_Tag"));
            Assert.Equal("FdObj_Tag", Get(admin, "FdObj", "tags").MulRefTable);
        }

        [Fact]
        public void RemovedFieldLeavesItsColumnForAddFieldUntilDropped()
        {
            UserSession admin = Register("FdRm", "T_FdRm");
            server.Call(admin, S + "CreateField", "FdRm", Meta.Fld("qty", "数量", "Int", 10));
            // RemoveField drops only the dictionary entry: Get returns null while the qty column
            // still exists.
            server.Call(admin, S + "RemoveField", "FdRm", Get(admin, "FdRm", "qty"));
            Assert.Null(Get(admin, "FdRm", "qty"));
            Assert.NotNull(Meta.Named((Field[])server.Call(admin, S + "getTableFieldByObject", "FdRm"), "qty"));

            // AddField with an empty name takes up the leftover qty column under the new title.
            // With no leftover column, a second call throws.
            server.Call(admin, S + "AddField", "FdRm", Meta.Fld("", "件数", "Int", 5));
            Assert.Equal("件数", Get(admin, "FdRm", "qty").Title);
            Assert.Equal("数据库表没有可用的字段了！", Record.Exception(() => server.Call(admin, S + "AddField", "FdRm", Meta.Fld("", "再加", "Int", 5))).Message);

            // DropField removes both the dictionary entry and the column.
            server.Call(admin, S + "DropField", "FdRm", Get(admin, "FdRm", "qty"));
            Assert.Null(Get(admin, "FdRm", "qty"));
            Assert.Null(Meta.Named((Field[])server.Call(admin, S + "getTableFieldByObject", "FdRm"), "qty"));
        }

        [Fact]
        public void ColumnsOfAnExistingTableAreImportedIntoTheDictionary()
        {
            // The table is created by SQL with three data columns and no system columns.
            server.Execute("create table T_FdOld(code nvarchar(20) null, price decimal(10,2) null, name nvarchar(30) null)");
            UserSession admin = Register("FdOld", "T_FdOld");
            // Add4SysField brings the table to 8 columns, the 3 data columns plus 5 added, while
            // the dictionary gets 5 entries and none of the data columns.
            server.Call(admin, S + "Add4SysField", "FdOld");
            Assert.Equal(8, ((Field[])server.Call(admin, S + "getTableFieldByObject", "FdOld")).Length);
            Assert.Equal(5, ((Field[])server.Call(admin, S + "getAllFieldByObject", "FdOld")).Length);

            // Importing one column: decimal(10,2) becomes type Double with length 10 and 2
            // decimals.
            server.Call(admin, S + "AddFieldInfo", "FdOld", "price");
            Field price = Get(admin, "FdOld", "price");
            Assert.Equal(new[] { "Double", "10", "2" }, new[] { price.Type, price.FieldLenth.ToString(), price.FielddeciLenth.ToString() });

            // TableInfo2DictInfo imports the remaining columns. The asserted order puts the data
            // columns before the system ones, and nvarchar maps to Text.
            server.Call(admin, S + "TableInfo2DictInfo", "FdOld");
            Field[] fields = (Field[])server.Call(admin, S + "getAllFieldByObject", "FdOld");
            Assert.Equal(new[] { "code", "price", "name", "Created", "CreatedBy", "Updated", "UpdatedBy", "id" }, fields.Select(f => f.Name));
            Assert.Equal("Text", Meta.Named(fields, "code").Type);
            // getFieldByObject returns only the three data columns.
            Assert.Equal(new[] { "code", "price", "name" }, ((Field[])server.Call(admin, S + "getFieldByObject", "FdOld")).Select(f => f.Name));
        }

        [Fact]
        public void OnlyTheListedColumnsAreImported()
        {
            server.Execute("create table T_FdPick(memo nvarchar(10) null, memox nvarchar(10) null)");
            UserSession admin = Register("FdPick", "T_FdPick");
            // Only the named column memox is imported, and memo, whose name is contained in memox,
            // is left out.
            server.Call(admin, S + "AddFieldInfo", "FdPick", "memox");
            Assert.Equal(new[] { "memox" }, ((Field[])server.Call(admin, S + "getAllFieldByObject", "FdPick")).Select(f => f.Name));
        }

        [Fact]
        public void FormLayoutOfAnObjectWithoutIdFieldHasNoIdEntry()
        {
            // This table has no ID column; note is added afterwards through CreateField.
            server.Execute("create table T_FgNoId(code nvarchar(10) null)");
            UserSession admin = Register("FgNoId", "T_FgNoId");
            server.Call(admin, S + "CreateField", "FgNoId", Meta.Fld("note", "备注", "Text", 20));
            string g = Guid.NewGuid().ToString();
            Field note = Get(admin, "FgNoId", "note");
            note.IdGroup = g;
            // Each group is an id and name pair, and a field joins a group through its IdGroup.
            server.Call(admin, S + "saveUIFieldOfObject", "FgNoId", new[] { note }, new[] { new[] { g, "基本" } });

            Field[] ui = (Field[])server.Call(admin, S + "getUIFieldByObject", "FgNoId");
            // Slot 0 of the layout belongs to the ID field and is null here, so the laid-out
            // fields start at index 1.
            Assert.Null(ui[0]);
            Assert.Equal("note", ui[1].Name);
        }

        [Fact]
        public void FormLayoutKeepsGroupsFieldsAndTemplate()
        {
            UserSession admin = Register("FgObj", "T_FgObj");
            server.Call(admin, S + "CreateField", "FgObj", Meta.Fld("note", "备注", "Text", 20));
            string g1 = Guid.NewGuid().ToString(), g2 = Guid.NewGuid().ToString();
            Field note = Get(admin, "FgObj", "note");
            Field dep = Get(admin, "FgObj", "idDep");
            note.IdGroup = g1;
            dep.IdGroup = g2;
            server.Call(admin, S + "saveUIFieldOfObject", "FgObj", new[] { note, dep }, new[] { new[] { g1, "基本" }, new[] { g2, "其他" } });

            Field[] ui = (Field[])server.Call(admin, S + "getUIFieldByObject", "FgObj");
            // With an ID field present, slot 0 holds it, hidden, followed by the saved fields in
            // the order given.
            Assert.Equal(new[] { "ID", "note", "idDep" }, ui.Select(f => f.Name));
            Assert.False(ui[0].Visible);
            Assert.Equal(g2, ui[2].IdGroup);

            // UpdateFieldGroup renames only g2; g1 keeps its name.
            server.Call(admin, S + "UpdateFieldGroup", "FgObj", new[] { new[] { g2, "附加" } });
            string[][] groups = (string[][])server.Call(admin, S + "getUIFieldGroupByObject", "FgObj");
            // Each group row holds id, name and order. Sorting on the order item shows 0 and 1
            // following the order in which the groups were saved.
            Assert.Equal(new[] { "基本 0", "附加 1" }, groups.OrderBy(g => g[2]).Select(g => g[1] + " " + g[2]));

            // The template name is stored per object and read back as a string.
            server.Call(admin, S + "saveUITemplate", "FgObj", "card2");
            Assert.Equal("card2", server.Call(admin, S + "getUITemplate", "FgObj"));
        }

        [Fact]
        public void ListColumnsOfAUserOverrideThoseOfAllUsers()
        {
            UserSession admin = Register("LvObj", "T_LvObj");
            UserSession user = server.Login("lvuser");
            Field created = Get(admin, "LvObj", "Created"), id = Get(admin, "LvObj", "ID"), dep = Get(admin, "LvObj", "idDep");
            // The shared columns pair fields with widths by position: Created gets 100 and ID gets
            // 50.
            server.Call(admin, S + "saveDispListCol2AllUser", "LvObj", null, new ListDataView { FieldArray = new[] { created, id }, ColumnWidth = new[] { 100, 50 } });
            server.Call(user, S + "saveDispListCol", "LvObj", null, new ListDataView { FieldArray = new[] { dep }, ColumnWidth = new[] { 80 } });

            // A user with their own columns gets them from getListViewColumn, while
            // getListViewColumnOfAllUser still returns the shared set.
            ListDataView mine = (ListDataView)server.Call(user, S + "getListViewColumn", "LvObj", null);
            Assert.Equal(new[] { "idDep" }, mine.FieldArray.Select(f => f.Name));
            Assert.Equal(new[] { 80 }, mine.ColumnWidth);
            ListDataView all = (ListDataView)server.Call(user, S + "getListViewColumnOfAllUser", "LvObj", null);
            Assert.Equal(new[] { "Created", "ID" }, all.FieldArray.Select(f => f.Name));
            Assert.Equal(new[] { 100, 50 }, all.ColumnWidth);
            // Through getListViewColumn, admin receives the shared Created and ID set.
            Assert.Equal(new[] { "Created", "ID" }, ((ListDataView)server.Call(admin, S + "getListViewColumn", "LvObj", null)).FieldArray.Select(f => f.Name));

            server.Call(admin, S + "saveDispListCol2AllUser", "LvObj", null, new ListDataView { FieldArray = new[] { id }, ColumnWidth = new[] { 60 } });
            // Saving for all users again also replaces what lvuser sees, so the user now gets only
            // ID.
            Assert.Equal(new[] { "ID" }, ((ListDataView)server.Call(user, S + "getListViewColumn", "LvObj", null)).FieldArray.Select(f => f.Name));
        }

        /// <summary>
        /// Registers the object with its table CRM_name and gives the table the free slots.
        /// </summary>
        private UserSession RegisterWithSlots(string name, params string[] slots)
        {
            UserSession admin = Register(name, "CRM_" + name);
            foreach (string slot in slots)
            {
                // Each slot column is nvarchar(200), and its Sys_UserDefine row starts with isUse
                // 0, the state the Add calls look for.
                server.Execute("alter table CRM_" + name + " add " + slot + " nvarchar(200) null");
                server.Execute("insert into Sys_UserDefine(id, ObjectName, userDefFieldName, isUse) values ('" + Guid.NewGuid() + "', '" + name + "', '" + slot + "', 0)");
            }
            return admin;
        }

        [Fact]
        public void UserDefinedFieldsTakeFreeSlotsAndGiveThemBack()
        {
            UserSession admin = RegisterWithSlots("Product", "customerDefInput1", "customerDefEnum1", "customerDefDate1");
            try
            {
                // Each Add call returns true and takes the slot of its kind: input, enum or date.
                // The field name is null, so the slot column supplies it.
                Assert.True((bool)server.Call(admin, S + "AddUserDefineField", "Product", Meta.Fld(null, "颜色", "Text", 20)));
                Assert.True((bool)server.Call(admin, S + "AddUserDefineEnumFieldMain", "Product", Meta.Fld(null, "等级", null, 50)));
                Assert.True((bool)server.Call(admin, S + "AddUserDefineDate", "Product", Meta.Fld(null, "到期", "Date", 8)));
                Field input = Get(admin, "Product", "customerDefInput1"), grade = Get(admin, "Product", "customerDefEnum1"), date = Get(admin, "Product", "customerDefDate1");
                Assert.True(input.Customer);
                Assert.Equal("Enum", grade.Type);
                // The enum field is typed Enum and gets a new enum named after the field title,
                // reachable through grade.IDEnum.
                Assert.Equal("等级", ((FieldEnum)server.Call(admin, "IFieldEnumService.getEnumByID", grade.IDEnum)).Name);
                // UserDefineList rows are lists whose item 1 is the object name, and three of them
                // belong to Product.
                Assert.Equal(3, ((IList)server.Call(admin, S + "UserDefineList")).Cast<IList>().Count(r => r[1].ToString() == "Product"));
                // No slot remains at isUse 0, so all three were marked used.
                Assert.Empty(server.Query("select id from Sys_UserDefine where ObjectName='Product' and isUse=0"));

                // Updates take the field ID and a new title. The length is passed as a string, 30
                // here, and the date update takes no length.
                server.Call(admin, S + "UpdataUserDefineInputField", "Product", input.ID, "颜色2", "30");
                server.Call(admin, S + "UpdataUserDefineEnumFieldMain", "Product", grade.ID, "等级2", "40");
                server.Call(admin, S + "UpdataUserDefineDate", "Product", date.ID, "到期日");
                Assert.Equal("颜色2 30", Get(admin, "Product", "customerDefInput1").Title + " " + Get(admin, "Product", "customerDefInput1").FieldLenth);
                // Renaming the enum field renames its enum too.
                Assert.Equal("等级2", ((FieldEnum)server.Call(admin, "IFieldEnumService.getEnumByID", grade.IDEnum)).Name);
                Assert.Equal("到期日", Get(admin, "Product", "customerDefDate1").Title);

                server.Call(admin, S + "DelUserDefineInputField", "Product", input.ID);
                server.Call(admin, S + "DelUserDefineEnumFieldMain", "Product", grade.ID);
                server.Call(admin, S + "DelUserDefineDate", "Product", date.ID);
                // After the three deletes, the list is empty, the enum is gone, and all three
                // slots are back at isUse 0.
                Assert.Empty((IList)server.Call(admin, S + "UserDefineList"));
                Assert.Null(server.Call(admin, "IFieldEnumService.getEnumByID", grade.IDEnum));
                Assert.Equal(3, server.Query("select id from Sys_UserDefine where ObjectName='Product' and isUse=0").Count);
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so Product and its slot rows do not
                // remain for other tests.
                server.Call(admin, "IBusinessObjectService.DeleteBO", Meta.Obj("Product", "", "", 0));
                server.Execute("delete from Sys_UserDefine where ObjectName='Product'");
            }
        }

        [Fact]
        public void UserDefinedFieldIsRefusedWithoutSlotOrWithItsTitleTakenAndKeptWhileItHoldsData()
        {
            UserSession admin = RegisterWithSlots("UdRule", "customerDefInput1");
            // A title already used by a field of the object is refused with AlreadyHaveField,
            // before any slot is taken.
            Assert.Equal("AlreadyHaveField", Record.Exception(() => server.Call(admin, S + "AddUserDefineField", "UdRule", Meta.Fld(null, "部门", "Text", 20))).Message);
            server.Call(admin, S + "AddUserDefineField", "UdRule", Meta.Fld(null, "颜色", "Text", 20));
            // With the only slot in use, a further add fails with UserDefineNumberMaxError.
            Assert.Equal("UserDefineNumberMaxError", Record.Exception(() => server.Call(admin, S + "AddUserDefineField", "UdRule", Meta.Fld(null, "尺寸", "Text", 20))).Message);

            Field input = Get(admin, "UdRule", "customerDefInput1");
            server.Execute("insert into CRM_UdRule(id, customerDefInput1) values ('" + Guid.NewGuid() + "', '红')");
            // Once a row holds a value in the slot column, the delete fails with UsedIn_Table and
            // the field stays in place.
            Assert.Equal("UsedIn_Table", Assert.IsType<ServiceError>(Record.Exception(() => server.Call(admin, S + "DelUserDefineInputField", "UdRule", input.ID))).Message);
            Assert.NotNull(Get(admin, "UdRule", "customerDefInput1"));
        }
    }
}
