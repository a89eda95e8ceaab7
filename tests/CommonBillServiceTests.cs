/*
 * Tests the generic bill services for saving a new bill, finding it, saving an edit and deleting
 * it, each called by its service name. Each test builds its own head, Line and Prod objects with
 * Rec.Bill. Body rows are handed in as nested ArrayLists whose values follow the order of the
 * columns array. The tests check head values and creator and updater texts, that an edit replaces
 * the body rows, that a delete also removes the lines, and that a bill breaking a field limit or
 * naming an unknown column is not written.
 */
using System;
using System.Collections;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class CommonBillServiceTests
    {
        private readonly ServerFixture server;

        public CommonBillServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The layout of every body row built with Rows: ID, product, qty, in that order.
        /// </summary>
        private static Field[] Columns()
        {
            return new[] { new Field { Name = "ID" }, new Field { Name = "product" }, new Field { Name = "qty" } };
        }

        /// <summary>
        /// Wraps each object[] in an ArrayList inside one outer ArrayList, which is the nested
        /// IList form the save services receive. With no arguments it gives an empty list, a bill
        /// with no lines.
        /// </summary>
        private static IList Rows(params object[][] rows)
        {
            return new ArrayList(rows.Select(r => new ArrayList(r)).ToArray());
        }

        [Fact]
        public void BillIsSavedReadEditedAndDeletedWithItsRows()
        {
            UserSession admin = Rec.Bill(server, "BlOrder");
            string p1 = Rec.Id(), p2 = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "BlOrderProd", "ID", p1, "name", "螺丝");
            Rec.New(server, admin, "BlOrderProd", "ID", p2, "name", "螺母");
            // Both rows give null for ID, then a product id and a qty.
            server.Call(admin, "ICommonBillNewSaveService.Save", "BlOrder", Rec.Input(server, admin, "BlOrder", "ID", id, "code", "D1"), Columns(),
                Rows(new object[] { null, p1, 3 }, new object[] { null, p2, 4 }));

            BillData bill = (BillData)server.Call(admin, "ICommonBillFindService.find", "BlOrder", id);
            Assert.Equal("D1", Meta.Named(bill.HeadField, "code").Value);
            Assert.Equal("系统管理员", Meta.Named(bill.HeadField, "CreatedBy").RefDispFieldValue);
            // The body columns are those of the list view Rec.Bill saved for the line object
            // (product, qty), so ID is not among them.
            Assert.Equal(new[] { "product", "qty" }, bill.BodyCol.Select(f => f.Name));
            // Each body row reads as the product's name, the qty and the product id. The rows are
            // sorted before comparing, so the test does not depend on the order find returns them.
            Assert.Equal(new[] { "螺丝 3 " + p1, "螺母 4 " + p2 }, bill.LBody.Cast<IList>().Select(r => string.Join(" ", r.Cast<object>())).OrderBy(r => r));

            server.Call(admin, "ICommonBillEditSaveService.Save", "BlOrder", Rec.Input(server, admin, "BlOrder", "ID", id, "code", "D2"), Columns(),
                Rows(new object[] { null, p2, 9 }));
            bill = (BillData)server.Call(admin, "ICommonBillFindService.find", "BlOrder", id);
            Assert.Equal("D2", Meta.Named(bill.HeadField, "code").Value);
            Assert.Equal("系统管理员", Meta.Named(bill.HeadField, "UpdatedBy").RefDispFieldValue);
            Assert.Equal(new[] { "螺母 9 " + p2 }, bill.LBody.Cast<IList>().Select(r => string.Join(" ", r.Cast<object>())));

            // After the delete, find returns null and T_BlOrderLine has no rows; the line table
            // belongs to this test's object alone.
            server.Call(admin, "ICommonBillDelService.delete", "BlOrder", id);
            Assert.Null(server.Call(admin, "ICommonBillFindService.find", "BlOrder", id));
            Assert.Empty(server.Query("select id from T_BlOrderLine"));
        }
        [Fact]
        public void BillRowsWithAMultiReferenceColumnAreSaved()
        {
            UserSession admin = Rec.Bill(server, "BmOrder");
            // Adds a multi-reference column to the line object. Its values are ids each followed
            // by ";".
            server.Call(admin, "IFieldService.CreateField", "BmOrderLine", Rec.Ref("tags", "MulRef", "BmOrderProd"));
            string p1 = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "BmOrderProd", "ID", p1, "name", "螺丝");
            Field[] columns = { new Field { Name = "ID" }, new Field { Name = "product" }, new Field { Name = "tags" }, new Field { Name = "qty" } };
            server.Call(admin, "ICommonBillNewSaveService.Save", "BmOrder", Rec.Input(server, admin, "BmOrder", "ID", id, "code", "M1"), columns, Rows(new object[] { null, p1, p1 + ";", 3 }));
            server.Call(admin, "ICommonBillEditSaveService.Save", "BmOrder", Rec.Input(server, admin, "BmOrder", "ID", id, "code", "M2"), columns, Rows(new object[] { null, p1, p1 + ";", 5 }));
            BillData bill = (BillData)server.Call(admin, "ICommonBillFindService.find", "BmOrder", id);
            // The row shows qty 5 from the edit but no tags, because tags is not in the line's
            // list view.
            Assert.Equal(new[] { "螺丝 5 " + p1 }, bill.LBody.Cast<IList>().Select(r => string.Join(" ", r.Cast<object>())));
        }

        [Fact]
        public void BillHeadBreakingItsLimitIsRefusedAndItsReferenceWithNoNameReadsEmpty()
        {
            UserSession admin = Rec.Bill(server, "BhOrder");
            Field amount = Meta.Fld("amount", "金额", "Int", 0);
            // A limit expression on the head field: a saved amount must be greater than 0.
            amount.Limited = "amount>0";
            server.Call(admin, "IFieldService.CreateField", "BhOrder", amount);
            server.Call(admin, "IFieldService.CreateField", "BhOrder", Rec.Ref("buyer", "Ref", "BhOrderProd"));
            string p = Rec.Id(), id = Rec.Id();
            Rec.New(server, admin, "BhOrderProd", "ID", p);
            server.Call(admin, "ICommonBillNewSaveService.Save", "BhOrder", Rec.Input(server, admin, "BhOrder", "ID", id, "amount", 1, "buyer", p), Columns(), Rows());
            // Amount 0 breaks the limit, and the save fails with the message "limitederr".
            Assert.Equal("limitederr", Record.Exception(() => server.Call(admin, "ICommonBillNewSaveService.Save", "BhOrder",
                Rec.Input(server, admin, "BhOrder", "ID", Rec.Id(), "amount", 0), Columns(), Rows())).Message);
            // Only the first bill is in the table; the refused one was not written.
            Assert.Single(server.Query("select id from T_BhOrder"));
            // The buyer row was created without a name, so its display text reads as an empty
            // string, not null.
            Assert.Equal("", Meta.Named(((BillData)server.Call(admin, "ICommonBillFindService.find", "BhOrder", id)).HeadField, "buyer").RefDispFieldValue);
        }

        [Fact]
        public void BillWithAnUnknownColumnIsRefusedWhole()
        {
            UserSession admin = Rec.Bill(server, "BfOrder");
            string id = Rec.Id();
            // price is not a field of the line object. The whole bill is refused with
            // "fielderror", and T_BfOrder stays empty, so the head is not written either.
            Field[] columns = { new Field { Name = "ID" }, new Field { Name = "price" } };
            Assert.Equal("fielderror", Record.Exception(() => server.Call(admin, "ICommonBillNewSaveService.Save", "BfOrder",
                Rec.Input(server, admin, "BfOrder", "ID", id, "code", "F1"), columns, Rows(new object[] { null, 1 }))).Message);
            Assert.Empty(server.Query("select id from T_BfOrder"));
            // Find with an empty id gives null.
            Assert.Null(server.Call(admin, "ICommonBillFindService.find", "BfOrder", ""));
        }
    }
}
