/*
 * Rec builds what every test class here needs through the metadata services. It registers objects
 * and their fields, sets up bill heads with detail lines and list views, and saves records as the
 * client does: it fetches the object's fields and sets values on the named ones.
 * CommonRecordServiceTests uses it to test the generic new-save, edit-save, find and delete
 * services. The tests cover reference and multi-reference texts, enums, the primary-key, not-null
 * and limit rules, reference checks before delete, and deleting a tree node with the nodes under
 * it.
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
    /// <summary>
    /// Business objects with fields of each kind, made through the metadata services, and
    /// records of them as a client hands them in.
    /// </summary>
    internal static class Rec
    {
        /// <summary>
        /// Registers the object (table T_name) and creates its fields.
        /// </summary>
        public static void Object(ServerFixture server, UserSession admin, string name, params Field[] fields)
        {
            // The object's table name is "T_" plus its name; the fields are then created one at a
            // time in the order given.
            server.Call(admin, "IBusinessObjectService.SaveBO", Meta.Obj(name, name, "T_" + name, 1));
            foreach (Field f in fields)
                server.Call(admin, "IFieldService.CreateField", name, f);
        }

        /// <summary>
        /// The display field is always "name", so referenced objects need a name field for texts to
        /// show. Only MulRef gets a link table, e.g. tags to RcTag gives "T_tags_RcTag".
        /// </summary>
        public static Field Ref(string name, string type, string linkObject)
        {
            Field f = Meta.Fld(name, name, type, 0);
            f.LinkObject = linkObject;
            f.RefDispField = "name";
            f.MulRefTable = type == "MulRef" ? "T_" + name + "_" + linkObject : null;
            return f;
        }

        /// <summary>
        /// The record's input: the object's fields of these names (ID among them) with values.
        /// </summary>
        public static Field[] Input(ServerFixture server, UserSession s, string objectName, params object[] nameValues)
        {
            Field[] all = (Field[])server.Call(s, "IFieldService.getAllFieldByObject", objectName);
            Field[] input = new Field[nameValues.Length / 2];
            for (int i = 0; i < input.Length; i++)
            {
                input[i] = Meta.Named(all, (string)nameValues[2 * i]);
                input[i].Value = nameValues[2 * i + 1];
            }
            return input;
        }

        /// <summary>
        /// A bill object name with its detail object name + "Line" (column idHead holds the head's
        /// id), whose list shows product (a Ref to name + "Prod") and qty.
        /// </summary>
        public static UserSession Bill(ServerFixture server, string name)
        {
            UserSession admin = server.Login("admin");
            Rec.Object(server, admin, name + "Prod", Meta.Fld("name", "名称", "Text", 20));
            Rec.Object(server, admin, name, Meta.Fld("code", "单号", "Text", 20));
            // idHead refers to the head object, and product to the Prod object.
            Rec.Object(server, admin, name + "Line", Rec.Ref("idHead", "Ref", name), Rec.Ref("product", "Ref", name + "Prod"), Meta.Fld("qty", "数量", "Int", 0));
            // The line object is updated to name the head as its bill head and idHead as the field
            // linking each line to it.
            ObjectAttr line = Meta.Obj(name + "Line", "明细", "T_" + name + "Line", 0);
            line.BillHead = name;
            line.BillItemRefField = "idHead";
            server.Call(admin, "IBusinessObjectService.UpdateBO", line);
            Field[] fields = (Field[])server.Call(admin, "IFieldService.getAllFieldByObject", name + "Line");
            // The line's list view is saved under the head's name and shows product and qty.
            server.Call(admin, "IFieldService.saveDispListCol", name + "Line", name,
                new ListDataView { FieldArray = new[] { Meta.Named(fields, "product"), Meta.Named(fields, "qty") }, ColumnWidth = new[] { 80, 40 } });
            return admin;
        }

        /// <summary>
        /// Saves a new record as the client does.
        /// </summary>
        public static void New(ServerFixture server, UserSession s, string objectName, params object[] nameValues)
        {
            server.Call(s, "ICommonNewSaveService.Save", objectName, Input(server, s, objectName, nameValues));
        }

        public static string Id()
        {
            // A GUID string in its default form with dashes, used for record ids and the enum id.
            return Guid.NewGuid().ToString();
        }
    }

    [Collection("server")]
    public class CommonRecordServiceTests
    {
        private readonly ServerFixture server;

        public CommonRecordServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Makes the tag object with a name field, then the customer object. Its code is not-null
        /// and the primary key, and level is an editable enum whose FieldEnum is saved first under
        /// the same IDEnum. tag and tags are a reference and a multi-reference to the tag object.
        /// </summary>
        private UserSession Customers(string name, string tag)
        {
            UserSession admin = server.Login("admin");
            Rec.Object(server, admin, tag, Meta.Fld("name", "名称", "Text", 20));
            Field code = Meta.Fld("code", "编码", "Text", 20);
            code.NotNull = true;
            code.PrimaryKey = true;
            Field level = Meta.Fld("level", "等级", "Enum", 0);
            level.IDEnum = Rec.Id();
            level.AllowEditEnum = true;
            server.Call(admin, "IFieldEnumService.saveEnum", new FieldEnum { ID = level.IDEnum, Name = "等级", Type = name, Key = name + "level" });
            Rec.Object(server, admin, name, code, Meta.Fld("qty", "数量", "Int", 0), level, Rec.Ref("tag", "Ref", tag), Rec.Ref("tags", "MulRef", tag));
            return admin;
        }

        [Fact]
        public void NewRecordIsReadWithItsReferenceTextsAndEditedAfter()
        {
            UserSession admin = Customers("RcCust", "RcTag");
            string t1 = Rec.Id(), t2 = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "RcTag", "ID", t1, "name", "甲");
            Rec.New(server, admin, "RcTag", "ID", t2, "name", "乙");
            Rec.New(server, admin, "RcCust", "ID", id, "code", "C1", "qty", 5, "level", "vip", "tag", t1, "tags", t1 + ";" + t2 + ";");

            Field[] rec = (Field[])server.Call(admin, "ICommonFindService.find", "RcCust", id);
            // Values are read back as text, so qty 5 comes back as "5".
            Assert.Equal(new[] { "C1", "5", "vip", t1 }, new[] { "code", "qty", "level", "tag" }.Select(n => Meta.Named(rec, n).Value));
            Assert.Equal("甲", Meta.Named(rec, "tag").RefDispFieldValue);
            // The multi-reference value holds the ids each followed by ";". Their order is not
            // fixed, so both sides are sorted.
            Assert.Equal(new[] { t1, t2 }.OrderBy(x => x), Meta.Named(rec, "tags").Value.ToString().TrimEnd(';').Split(';').OrderBy(x => x));
            Assert.Equal("系统管理员", Meta.Named(rec, "CreatedBy").RefDispFieldValue);
            Assert.Single(server.Query("select id from Sys_EnumItem where keyvalue='vip'"));

            server.Call(admin, "ICommonEditSaveService.Save", "RcCust", Rec.Input(server, admin, "RcCust", "ID", id, "code", "C2", "qty", 7, "tags", t2 + ";"));
            rec = (Field[])server.Call(admin, "ICommonFindService.find", "RcCust", id);
            // Only the named fields were handed to the edit; the tags display text "乙;" follows
            // the same separator as the value.
            Assert.Equal(new[] { "C2", "7", t2 + ";", "乙;" }, new[] { Meta.Named(rec, "code").Value, Meta.Named(rec, "qty").Value, Meta.Named(rec, "tags").Value, Meta.Named(rec, "tags").RefDispFieldValue });
            Assert.Equal("系统管理员", Meta.Named(rec, "UpdatedBy").RefDispFieldValue);
        }

        [Fact]
        public void RecordsBreakingTheFieldRulesAreRefused()
        {
            UserSession admin = Customers("RrCust", "RrTag");
            string id = Rec.Id();
            Rec.New(server, admin, "RrCust", "ID", id, "code", "C1");
            // A second record with code C1 breaks the primary key and fails with "keyerror"; an
            // empty code fails with "notnullerror".
            Assert.Equal("keyerror", Record.Exception(() => Rec.New(server, admin, "RrCust", "ID", Rec.Id(), "code", "C1")).Message);
            Assert.Equal("notnullerror", Record.Exception(() => Rec.New(server, admin, "RrCust", "ID", Rec.Id(), "code", "")).Message);

            string other = Rec.Id();
            Rec.New(server, admin, "RrCust", "ID", other, "code", "C2");
            // Giving the other record the code C1 fails with a ServiceError that names the object
            // and the field.
            ServiceError key = Assert.IsType<ServiceError>(Record.Exception(() => server.Call(admin, "ICommonEditSaveService.Save", "RrCust", Rec.Input(server, admin, "RrCust", "ID", other, "code", "C1"))));
            Assert.Equal(new[] { "RrCust", "code" }, new[] { key.ObjectName, key.FieldName });
            // Saving the first record with its own code C1 passes, so the key check does not count
            // the record being edited.
            server.Call(admin, "ICommonEditSaveService.Save", "RrCust", Rec.Input(server, admin, "RrCust", "ID", id, "code", "C1", "qty", 3));
            Assert.Equal(new object[] { "C1", "C2" }, server.Query("select code from T_RrCust order by code").Cast<IList>().Select(r => r[0]));
        }

        [Fact]
        public void ReferenceToARowWithNoDisplayTextReadsEmpty()
        {
            UserSession admin = Customers("RnCust", "RnTag");
            string t = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "RnTag", "ID", t);
            Rec.New(server, admin, "RnCust", "ID", id, "code", "C1", "tag", t);
            // The referenced tag was saved without a name, so the display text is an empty string.
            Assert.Equal("", Meta.Named((Field[])server.Call(admin, "ICommonFindService.find", "RnCust", id), "tag").RefDispFieldValue);
        }

        [Fact]
        public void EmptyMultiReferenceAndEnumAreSavedAsNone()
        {
            UserSession admin = Customers("ReCust", "ReTag");
            string t = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "ReTag", "ID", t, "name", "甲");
            // The level is set and cleared again across the three saves; a cleared enum reads back
            // as "" and a cleared multi-reference as null.
            Rec.New(server, admin, "ReCust", "ID", id, "code", "C1", "level", null, "tags", null);
            server.Call(admin, "ICommonEditSaveService.Save", "ReCust", Rec.Input(server, admin, "ReCust", "ID", id, "code", "C2", "level", "gold", "tags", t + ";"));
            server.Call(admin, "ICommonEditSaveService.Save", "ReCust", Rec.Input(server, admin, "ReCust", "ID", id, "code", "C3", "level", null, "tags", null));
            Field[] rec = (Field[])server.Call(admin, "ICommonFindService.find", "ReCust", id);
            Assert.Equal(new object[] { "C3", "", null }, new[] { "code", "level", "tags" }.Select(n => Meta.Named(rec, n).Value));
        }

        [Fact]
        public void ValueBreakingTheFieldLimitIsRefused()
        {
            UserSession admin = server.Login("admin");
            Field qty = Meta.Fld("qty", "数量", "Int", 0);
            qty.Limited = "qty>0";
            Rec.Object(server, admin, "RlCust", qty);
            string id = Rec.Id();
            Rec.New(server, admin, "RlCust", "ID", id, "qty", 1);
            // A new record with qty 0 breaks "qty>0" and fails with "limitederr".
            Assert.Equal("limitederr", Record.Exception(() => Rec.New(server, admin, "RlCust", "ID", Rec.Id(), "qty", 0)).Message);
            ServiceError limit = Assert.IsType<ServiceError>(Record.Exception(() => server.Call(admin, "ICommonEditSaveService.Save", "RlCust", Rec.Input(server, admin, "RlCust", "ID", id, "qty", -1))));
            Assert.Equal("qty", limit.FieldName);
            // The table still holds only qty 1, so the refused edit to -1 wrote nothing.
            Assert.Equal(new object[] { 1 }, server.Query("select qty from T_RlCust").Cast<IList>().Select(r => r[0]));
        }

        [Fact]
        public void ReferencesAreCheckedBeforeRecordsAndTreesAreDeleted()
        {
            UserSession admin = Customers("RdCust", "RdTag");
            string t1 = Rec.Id(), t2 = Rec.Id(), c = Rec.Id();
            Rec.New(server, admin, "RdTag", "ID", t1, "name", "甲");
            Rec.New(server, admin, "RdTag", "ID", t2, "name", "乙");
            Rec.New(server, admin, "RdCust", "ID", c, "code", "C1", "tag", t1);
            // A reference rule titled 客户 saying that T_RdCust.tag refers to T_RdTag.id.
            server.Execute("insert into SYS_RefRule(id,TableName,TableFieldName,RefTableName,RefTableFieldName,title) values ('" + Rec.Id() + "','T_RdTag','id','T_RdCust','tag',N'客户')");

            // delRefCheck gives false for t1, which a customer refers to, and true for t2, which
            // none does.
            Assert.False((bool)server.Call(admin, "ICommonDelService.delRefCheck", t1, "RdTag"));
            Assert.True((bool)server.Call(admin, "ICommonDelService.delRefCheck", t2, "RdTag"));
            Assert.True((bool)server.Call(admin, "ICommonDelService.Isfind", t1, "tag", "RdCust"));
            Assert.Equal("客户;", server.Call(admin, "ICommonDelService.delRefFieldCheck", "RdTag", t1));
            Assert.Equal("客户;", server.Call(admin, "ICommonDelService.delRefFieldCheck", "RdTag", new[] { t2, t1 }));
            Assert.Equal("", server.Call(admin, "ICommonDelService.delRefFieldCheck", "RdTag", t2));
            // This form takes a table and column name and a list of ids, and returns the title
            // without a trailing ";".
            Assert.Equal("客户", server.Call(admin, "ICommonDelService.DelRefCheck", "T_RdTag", "id", new[] { t2, t1 }));
            Assert.Equal("", server.Call(admin, "ICommonDelService.DelRefCheck", "T_RdTag", "id", new[] { t2 }));

            server.Call(admin, "ICommonDelService.delete", "RdTag", t2);
            Assert.Equal(new[] { t1 }, ((IList)server.Call(admin, "ICommonFindService.findIDs", "RdTag")).Cast<IList>().Select(r => r[0].ToString()));
            Assert.False((bool)server.Call(admin, "ICommonFindService.Isfind", t2, "id", "RdTag"));
            Assert.True((bool)server.Call(admin, "ICommonFindService.Isfind", "甲", "name", "RdTag"));
            // Asking about a field the object lacks throws an exception whose message names the
            // field.
            Assert.Equal("字段x不存在", Record.Exception(() => server.Call(admin, "ICommonFindService.Isfind", "1", "x", "RdTag")).Message);
            Assert.Null(server.Call(admin, "ICommonFindService.find", "RdTag", t2));
            // The server date must lie within the last minute of the test machine's clock.
            Assert.InRange((DateTime)server.Call(admin, "ICommonFindService.getserverdate"), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void TreeIsDeletedWithTheNodesUnderIt()
        {
            UserSession admin = server.Login("admin");
            Rec.Object(server, admin, "RtNode", Meta.Fld("name", "名称", "Text", 20), Meta.Fld("pathid", "路径", "Text", 200));
            string root = Rec.Id(), child = Rec.Id(), other = Rec.Id();
            // Each pathid is built from record ids: the root's path is its own id, and the child's
            // is the root id followed by its own.
            foreach (string[] node in new[] { new[] { root, root }, new[] { child, root + child }, new[] { other, other } })
                Rec.New(server, admin, "RtNode", "ID", node[0], "name", "n", "pathid", node[1]);

            // Deleting the root also removes the child, whose path starts with the root's id; the
            // separate node other is left.
            server.Call(admin, "ICommonDelService.deleteTree", "RtNode", root);
            Assert.Equal(new[] { other }, ((IList)server.Call(admin, "ICommonFindService.findIDs", "RtNode")).Cast<IList>().Select(r => r[0].ToString()));
        }
    }
}
