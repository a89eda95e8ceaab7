/*
 * Tests the list service: plain, searched and paged lists, tree reads, customers by group,
 * per-user data rights, records related to a head, and the console client. Items builds an object
 * with three records and a list view of code, qty and tag, which most tests then query by name.
 * Text flattens returned rows into one string so a whole result can be compared in one assert.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using Ufida.T.EAP.Aop.Server;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class CommonFindListServiceTests
    {
        private const string S = "ICommonFindListService.";
        private readonly ServerFixture server;

        public CommonFindListServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Values are joined by spaces and rows by "|". string.Join prints a null as nothing, so B1
        /// with null qty, tag name and tag id reads "B1" followed by three spaces.
        /// </summary>
        private static string Text(object rows)
        {
            return string.Join("|", ((IList)rows).Cast<IList>().Select(r => string.Join(" ", r.Cast<object>())));
        }

        /// <summary>
        /// Turns alternating name, value arguments into a list of two-item lists; an odd count
        /// throws at the last name.
        /// </summary>
        private static ArrayList Pairs(params string[] nameValues)
        {
            ArrayList pairs = new ArrayList();
            for (int i = 0; i < nameValues.Length; i += 2)
                pairs.Add(new ArrayList { nameValues[i], nameValues[i + 1] });
            return pairs;
        }

        /// <summary>
        /// Object name with code, qty and tag (a Ref to name + "Tag"), its list showing them, and
        /// three records: A1 (5, 甲), A2 (15), B1 (no qty).
        /// </summary>
        private UserSession Items(string name, out string tag)
        {
            UserSession admin = server.Login("admin");
            Rec.Object(server, admin, name + "Tag", Meta.Fld("name", "名称", "Text", 20));
            Rec.Object(server, admin, name, Meta.Fld("code", "编码", "Text", 20), Meta.Fld("qty", "数量", "Int", 0), Rec.Ref("tag", "Ref", name + "Tag"));
            // The tag's id is handed back so tests can build the expected row text, which ends
            // with the tag id.
            tag = Rec.Id();
            Rec.New(server, admin, name + "Tag", "ID", tag, "name", "甲");
            Rec.New(server, admin, name, "ID", Rec.Id(), "code", "B1");
            Rec.New(server, admin, name, "ID", Rec.Id(), "code", "A2", "qty", 15);
            Rec.New(server, admin, name, "ID", Rec.Id(), "code", "A1", "qty", 5, "tag", tag);
            Field[] fields = (Field[])server.Call(admin, "IFieldService.getAllFieldByObject", name);
            // The column widths 60, 40 and 80 pair one to one with code, qty and tag.
            server.Call(admin, "IFieldService.saveDispListCol", name, null, new ListDataView
            {
                FieldArray = new[] { Meta.Named(fields, "code"), Meta.Named(fields, "qty"), Meta.Named(fields, "tag") },
                ColumnWidth = new[] { 60, 40, 80 }
            });
            return admin;
        }

        [Fact]
        public void ListShowsTheUsersColumnsInCodeOrderAndIsSearched()
        {
            string tag;
            UserSession admin = Items("LqItem", out tag);
            // The rows were inserted as B1, A2, A1 but come back in code order. Each row reads
            // code, qty, tag name and tag id; A2 has no tag, so its row ends in two empty values.
            Assert.Equal("A1 5 甲 " + tag + "|A2 15  |B1   ", Text(server.Call(admin, S + "find", "LqItem")));
            // A condition is SQL on the object's table columns and returns only A2, the row with
            // qty over 10.
            Assert.Equal("A2 15  ", Text(server.Call(admin, S + "find", "LqItem", "T_LqItem.qty>10")));
            // A blank condition gives null, not the whole list.
            Assert.Null(server.Call(admin, S + "find", "LqItem", " "));
            Assert.Equal(3, ((DataTable)server.Call(admin, S + "findTable", "LqItem")).Rows.Count);
            Assert.Contains("A2", ((IList)Assert.Single((IList)server.Call(admin, S + "findAll", "LqItem", "T_LqItem.code='A2'"))).Cast<object>());

            // The pairs "a" and "5" match both A1 (qty 5) and A2 (qty 15), and leave out B1. So
            // the search is not an exact, case-sensitive match on either field.
            Assert.Equal("A1 5 甲 " + tag + "|A2 15  ", Text(server.Call(admin, S + "find", "LqItem", Pairs("code", "a", "qty", "5"))));
            // An empty value for qty matches only the record that has no qty.
            Assert.Equal("B1   ", Text(server.Call(admin, S + "find", "LqItem", Pairs("qty", ""))));
            // Searching the reference field by the tag's id finds only A1.
            Assert.Equal(1, ((DataTable)server.Call(admin, S + "findTable", "LqItem", Pairs("tag", tag))).Rows.Count);

            // An assistant field is in the dictionary alone and reads as empty text.
            Field link = Meta.Fld("link", "链接", "Text", 20);
            link.AssistantField = true;
            server.Call(admin, "IFieldService.CreateField", "LqItem", link);
            // Adding the assistant field does not change what findAll returns for A2.
            Assert.Contains("A2", ((IList)Assert.Single((IList)server.Call(admin, S + "findAll", "LqItem", "T_LqItem.code='A2'"))).Cast<object>());
        }

        [Fact]
        public void ListIsPagedInTheDatabaseOrInTheSession()
        {
            string tag;
            UserSession admin = Items("LpItem", out tag);
            // With page size 2, the first batch gives the total count 3 and the first two rows.
            object[] first = (object[])server.Call(admin, S + "findBatchFirst", "LpItem", 2);
            Assert.Equal(3, first[0]);
            Assert.Equal("A1 5 甲 " + tag + "|A2 15  ", Text(first[1]));
            // Arguments are page 1 and size 2, and page 1 holds the third row, B1, so pages count
            // from 0.
            Assert.Equal("B1   ", Text(server.Call(admin, S + "findBatch", "LpItem", 1, 2)));
            // Page 1 of size 1 over the two codes matching "A" is their second row, A2.
            Assert.Equal("A2 15  ", Text(server.Call(admin, S + "findBatch", "LpItem", Pairs("code", "A"), 1, 1)));
            // The count in the first batch is that of the matching rows only, 2 for the codes
            // starting with A.
            Assert.Equal(2, ((object[])server.Call(admin, S + "findBatchFirst", "LpItem", "T_LpItem.code like 'A%'", 1))[0]);

            // The list is kept in the session under key "pg", with page size 1, so the following
            // calls name only the key and a page.
            first = (object[])server.Call(admin, S + "findBatchFirstInSession", "pg", "LpItem", 1);
            Assert.Equal(3, first[0]);
            Assert.Equal("A1 5 甲 " + tag, Text(first[1]));
            Assert.Equal("A2 15  ", Text(((object[])server.Call(admin, S + "findBatchBySession", "pg", 1))[1]));
            Assert.Equal("B1   ", Text(((object[])server.Call(admin, S + "findBatchBySession", "pg", 2))[1]));
            // Once pages 1 and 2 have been read, asking for page 1 again returns null.
            Assert.Null(server.Call(admin, S + "findBatchBySession", "pg", 1));
            // A second key, "pq", keeps a separate list for the pairs search, which counts 2 rows.
            Assert.Equal(2, ((object[])server.Call(admin, S + "findBatchFirstInSession", "pq", "LpItem", Pairs("code", "A"), 5))[0]);
        }

        [Fact]
        public void TreeIsReadInPathOrder()
        {
            UserSession admin = server.Login("admin");
            Rec.Object(server, admin, "LtNode", Meta.Fld("name", "名称", "Text", 20), Meta.Fld("pathid", "路径", "Text", 200), Meta.Fld("isLeaf", "末级", "Int", 0));
            // The child is inserted before the root, so the order read back comes from pathid,
            // where "01" comes before "0101".
            Rec.New(server, admin, "LtNode", "ID", Rec.Id(), "name", "子", "pathid", "0101", "isLeaf", 1);
            Rec.New(server, admin, "LtNode", "ID", Rec.Id(), "name", "根", "pathid", "01", "isLeaf", 0);
            Assert.Equal(new[] { "根", "子" }, ((IList)server.Call(admin, S + "findTree", "LtNode")).Cast<IList>().Select(r => r[0]));
            // The fourth value of each findTreeNew row is isLeaf: 0 for the root, 1 for the child.
            Assert.Equal(new object[] { 0, 1 }, ((IList)server.Call(admin, S + "findTreeNew", "LtNode")).Cast<IList>().Select(r => r[3]));
        }

        [Fact]
        public void CustomersOfAGroupIncludeThoseOfItsSubgroups()
        {
            UserSession admin = server.Login("admin");
            // The object is named "Customer" with no per-test prefix, and the group tables are
            // filled with direct SQL.
            Rec.Object(server, admin, "Customer", Meta.Fld("code", "编码", "Text", 20));
            string[] groups = { "01", "0101", "02" };
            foreach (string path in groups)
            {
                string customer = Rec.Id(), group = Rec.Id();
                Rec.New(server, admin, "Customer", "ID", customer, "code", "K" + path);
                // Each path gets one group with that pathID, and one customer with code "K" plus
                // the path is assigned to it.
                server.Execute("insert into crm_customerGroup(id,name,pathID) values ('" + group + "','g','" + path + "')");
                server.Execute("insert into crm_customerGroupAssign(idcustomer,idcustomergroup) values ('" + customer + "','" + group + "')");
            }
            // Group "01" yields the customers of paths 01 and 0101 but not 02.
            IList found = (IList)server.Call(admin, S + "findCustomersByGroupID", "01");
            // Each row's code is taken as its first value starting with "K", so the test does not
            // depend on column positions.
            Assert.Equal(new[] { "K01", "K0101" }, found.Cast<IList>().Select(r => r.Cast<object>().First(v => v != null && v.ToString().StartsWith("K")).ToString()));
        }

        [Fact]
        public void UsersSeeTheRecordsTheirDataRightAllows()
        {
            UserSession admin = server.Login("admin");
            UserSession clerk = server.Login("ldclerk"), boss = server.Login("ldboss");
            // The id the server keeps in the session's "userid" attribute.
            string clerkId = ServerUser(clerk), bossId = ServerUser(boss);
            Rec.Object(server, admin, "LdItem", Meta.Fld("code", "编码", "Text", 20));
            Rec.New(server, admin, "LdItem", "ID", Rec.Id(), "code", "byAdmin");
            Rec.New(server, clerk, "LdItem", "ID", Rec.Id(), "code", "byClerk");
            Rec.New(server, boss, "LdItem", "ID", Rec.Id(), "code", "byBoss");
            string dep = Rec.Id();
            // The clerk is an employee of the department, and the boss is entered as its
            // principal.
            server.Execute("insert into CRM_Department(id,name) values ('" + dep + "',N'销售部')");
            server.Execute("insert into CRM_Employee(id,idDepartment,name) values ('" + clerkId + "','" + dep + "',N'职员')");
            server.Execute("insert into CRM_Principal(idEmployee,idDepartment) values ('" + bossId + "','" + dep + "')");
            // Lists the "by…" codes a session's find returns, sorted, one per row.
            Func<UserSession, string[]> codes = s => ((IList)server.Call(s, S + "find", "LdItem")).Cast<IList>()
                .Select(r => r.Cast<object>().First(v => v != null && v.ToString().StartsWith("by")).ToString()).OrderBy(c => c).ToArray();

            // The clerk has no sys_userdata row, so his condition is " where 1=0 " and he sees
            // nothing.
            Assert.Empty(codes(clerk));
            Assert.Equal(" where 1=0 ", server.Call(clerk, S + "getUserCondition", "LdItem", clerkId));
            server.Execute("insert into sys_userdata(userid,data) values ('" + clerkId + "',1)");
            Assert.Equal(new[] { "byClerk" }, codes(clerk));
            // The user's condition is one term: its "or" doesn't reach past his data right.
            IList either = (IList)server.Call(clerk, S + "find", "LdItem", "T_LdItem.code='byClerk' or T_LdItem.code='byAdmin'");
            Assert.Contains("byClerk", ((IList)Assert.Single(either)).Cast<object>());
            Assert.Equal(" Where createdby='" + clerkId + "' ", server.Call(clerk, S + "getUserCondition", "LdItem", clerkId));
            // With data 2 the boss sees the records created by the employees of his department.
            // That is only byClerk, so not even his own byBoss.
            server.Execute("insert into sys_userdata(userid,data) values ('" + bossId + "',2)");
            Assert.Equal(new[] { "byClerk" }, codes(boss));
            Assert.Equal(" Where createdby in('" + clerkId + "')", server.Call(boss, S + "getUserCondition", "LdItem", bossId));
            // With data 3 the boss sees all three records; admin sees all three without any
            // sys_userdata row.
            server.Execute("update sys_userdata set data=3 where userid='" + bossId + "'");
            Assert.Equal(new[] { "byAdmin", "byBoss", "byClerk" }, codes(boss));
            Assert.Equal(new[] { "byAdmin", "byBoss", "byClerk" }, codes(admin));
        }

        private string ServerUser(UserSession s)
        {
            return (string)s.getAttribute("userid");
        }

        [Fact]
        public void RelatedRecordsAreThoseThatReferToTheRecord()
        {
            UserSession admin = Rec.Bill(server, "LrOrder");
            string p = Rec.Id(), head = Rec.Id(), other = Rec.Id();
            Rec.New(server, admin, "LrOrderProd", "ID", p, "name", "螺丝");
            // Two lines belong to head, and one of them has no product; a third line belongs to
            // another head.
            Rec.New(server, admin, "LrOrderLine", "ID", Rec.Id(), "idHead", head, "product", p, "qty", 3);
            Rec.New(server, admin, "LrOrderLine", "ID", Rec.Id(), "idHead", head, "qty", 4);
            Rec.New(server, admin, "LrOrderLine", "ID", Rec.Id(), "idHead", other, "qty", 5);

            // The no-product row reads " 4 ", with an empty name and id. The rows are sorted
            // descending so that the result does not depend on the order returned.
            Assert.Equal("螺丝 3 " + p + "| 4 ", string.Join("|", Text(server.Call(admin, S + "findRelationData", "LrOrder", "LrOrderLine", head)).Split('|').OrderByDescending(r => r)));
            // The extra condition is appended after the head match and starts with " and ".
            Assert.Equal(" 4 ", Text(server.Call(admin, S + "findRelationDataSQl", "LrOrder", "LrOrderLine", head, " and T_LrOrderLine.qty=4")));
            // This variant takes only a condition, with no head id, and finds the other head's
            // line with qty 5.
            Assert.Equal(" 5 ", Text(server.Call(admin, S + "findRelationDataBySql", "LrOrder", "LrOrderLine", "T_LrOrderLine.qty>4")));
            // An empty head id gives an empty list, not null.
            Assert.Empty((IList)server.Call(admin, S + "findRelationData", "LrOrder", "LrOrderLine", ""));
            Assert.Equal(2, ((UFDataTable)server.Call(admin, S + "findRelationDataTable", "LrOrder", "LrOrderLine", head)).Count);
        }
        [Fact]
        public void ConsoleCarriesSearchPairsAndPrintsListTables()
        {
            string tag;
            Items("LcItem", out tag);
            // Standard XML Schema namespace declarations for the XML-serialized argument below.
            const string X = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"";
            StringWriter output = new StringWriter();
            // Each input line is a command: a login, then service calls with arguments separated
            // by spaces. The search pairs are written as a serialized ArrayOfAnyType holding the
            // pair code, B.
            new ConsoleClient(output).Serve(new StringReader("login admin\n"
                + "ICommonFindListService.find LcItem <ArrayOfAnyType " + X + "><anyType xsi:type=\"ArrayOfAnyType\">"
                + "<anyType xsi:type=\"xsd:string\">code</anyType><anyType xsi:type=\"xsd:string\">B</anyType></anyType></ArrayOfAnyType>\n"
                + "ICommonFindListService.findTable LcItem\n"));
            string[] lines = output.ToString().Split('\n');
            Assert.Equal("[[B1, null, null, null]]", lines[1].Trim());
            Assert.StartsWith("[{code=A1, ", lines[2]);
        }
    }
}
