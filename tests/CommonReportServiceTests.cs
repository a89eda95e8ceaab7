/*
 * Tests the report service through the shared server fixture. Rows go straight into the template
 * and query index tables, the service is called by method name with a session from Login, and the
 * results are checked against those rows. One test covers the catalogue a group and user get.
 * Another covers saved queries, read back row by row through Row. The run test copies the test
 * assembly into the server's report folder so that a catalogue entry resolves to
 * SavedQueriesReport, whose header and footer are then read on the same session. The last test
 * covers connection info and a field configuration file written under the server root.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface.report;
using Ufida.T.EAP.ValueObject.report;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the xunit "server" collection, so this class shares one ServerFixture and one database
    /// with the other classes in it and doesn't run in parallel with them.
    /// </summary>
    [Collection("server")]
    public class CommonReportServiceTests
    {
        /// <summary>
        /// Prefix for service calls, to which the method name is appended: R + "GetReportIndex"
        /// gives "ICommonReportService.GetReportIndex".
        /// </summary>
        private const string R = "ICommonReportService.";
        private readonly ServerFixture server;

        public CommonReportServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Inserts a template whose name equals its id and whose title is the fixed prefix plus the
        /// id, so "c1" gets the title "报表c1" asserted later. The arguments are pasted into the SQL
        /// text unescaped, so they must hold no single quote.
        /// </summary>
        private void Template(string id, string group, string dll, string cls)
        {
            server.Execute("insert into Sys_ReportTemplateIndex(id,name,title,groupcode,dllname,classname) values ('"
                + id + "','" + id + "',N'报表" + id + "','" + group + "','" + dll + "','" + cls + "')");
        }

        /// <summary>
        /// Inserts a query row; a null user is written as SQL null. The first test shows that such
        /// a query is listed for any user: k1 and k2 appear for u1.
        /// </summary>
        private void Query(string id, string user, string template, string firstShow, string isDefault)
        {
            server.Execute("insert into Sys_ReportQueryIndex(id,idUser,idTemplate,title,isFirstShow,isDefault) values ('"
                + id + "'," + (user == null ? "null" : "'" + user + "'") + ",'" + template + "',N'查询" + id + "','" + firstShow + "','" + isDefault + "')");
        }

        /// <summary>
        /// Builds the items passed to CreateQueryIndex and UpdateQueryIndex; the user is always
        /// "u1" and the template may be null.
        /// </summary>
        private static ReportQueryIndexVO Vo(string id, string template, string title, string firstShow, string isDefault)
        {
            ReportQueryIndexVO vo = new ReportQueryIndexVO();
            vo.ID = id;
            vo.IdUser = "u1";
            vo.IdTemplate = template;
            vo.Title = title;
            vo.IsFirstShow = firstShow;
            vo.IsDefault = isDefault;
            return vo;
        }

        /// <summary>
        /// For u1 in group "sales": c1 gets shared k1 and u1's own k3, while k4 belongs to u2. c2
        /// gets shared k2 and own k5. c3 is in "stock", and k7 belongs to the session's user, not
        /// u1. That gives two templates with two queries each.
        /// </summary>
        [Fact]
        public void CatalogueListsTheGroupsReportsWithTheUsersAndSharedQueries()
        {
            UserSession s = server.Login("admin");
            Template("c1", "sales", @".\a.dll", "A");
            Template("c2", "sales", @".\b.dll", "B");
            Template("c3", "stock", @".\c.dll", "C");
            // Query ids as random as GUIDs: the rows of a report don't come one after another.
            Query("k1", null, "c1", "Y", "Y");
            Query("k2", null, "c2", "Y", "Y");
            Query("k3", "u1", "c1", "Y", "N");
            Query("k4", "u2", "c1", "Y", "N");
            Query("k5", "u1", "c2", "N", "N");
            Query("k6", null, "c3", "Y", "Y");
            // k7 is owned by the logged-in user's id read from the session, so it appears only in
            // the calls that take the user from the session.
            Query("k7", (string)s.getAttribute("userid"), "c2", "N", "N");

            IList index = (IList)server.Call(s, R + "GetReportIndex", "sales", "u1");
            Assert.Equal(2, index.Count);
            ReportTemplateIndexVO c1 = (ReportTemplateIndexVO)index[0], c2 = (ReportTemplateIndexVO)index[1];
            Assert.Equal(new[] { "c1", "c2" }, new[] { c1.ID, c2.ID });
            Assert.Equal(@".\a.dll", c1.DllName);
            Assert.Equal("报表c1", c1.Title);
            Assert.Equal(2, c1.QueryIndex.Count);
            Assert.Equal(2, c2.QueryIndex.Count);
            // The user's own first shown query takes the place of the default one.
            foreach (ReportQueryIndexVO q in c1.QueryIndex)
                Assert.Equal(q.ID == "k3" ? "Y" : "N", q.IsFirstShow);
            // In c2, u1's own k5 is not first shown, so the shared k2 keeps its "Y". In c1, k3
            // with "Y" makes the shared k1 read "N" although it is stored as "Y".
            foreach (ReportQueryIndexVO q in c2.QueryIndex)
                Assert.Equal(q.ID == "k2" ? "Y" : "N", q.IsFirstShow);

            // An empty user and an unknown group both give null rather than an empty list.
            Assert.Null(server.Call(s, R + "GetReportIndex", "sales", ""));
            Assert.Null(server.Call(s, R + "GetReportIndex", "none", "u1"));

            // Without arguments: every group for the session's user; his own queries alone.
            IList all = (IList)server.Call(s, R + "GetReportIndex");
            // The "c" filter drops templates that other tests in the shared database add, such as
            // q1 and r1; c3 now appears because no group is given.
            Assert.Equal(new[] { "c1", "c2", "c3" }, all.Cast<ReportTemplateIndexVO>().Select(t => t.ID).Where(id => id.StartsWith("c")));
            // c2 holds the shared k2 and the session user's k7; u1's k5 is left out.
            Assert.Equal(2, all.Cast<ReportTemplateIndexVO>().Single(t => t.ID == "c2").QueryIndex.Count);
            // Only templates holding queries owned by the session user are listed, and only those
            // queries: c2 with k7, without the shared k2.
            ReportTemplateIndexVO own = (ReportTemplateIndexVO)Assert.Single((IList)server.Call(s, R + "GetReportCustomIndex"));
            Assert.Equal("c2", own.ID);
            Assert.Equal("k7", ((ReportQueryIndexVO)Assert.Single(own.QueryIndex)).ID);
        }

        [Fact]
        public void SavedQueriesAreCreatedUpdatedAndDeleted()
        {
            UserSession s = server.Login("admin");
            Template("q1", "saved", @".\a.dll", "A");
            // A new id under template q1 is inserted.
            Assert.True((bool)server.Call(s, R + "CreateQueryIndex", new ArrayList { Vo("q1-a", "q1", "月报", "N", "N") }));
            // Without a template the query is updated, not added.
            Assert.True((bool)server.Call(s, R + "CreateQueryIndex", new ArrayList { Vo("q1-a", null, "月报'2", "Y", "N") }));
            // The apostrophe in the title comes back intact.
            Assert.Equal("月报'2|Y|N", Row("q1-a"));

            // A default query is always shown first.
            Assert.True((bool)server.Call(s, R + "UpdateQueryIndex", new ArrayList { Vo("q1-a", "q1", "年报", "N", "Y") }));
            // Passing isDefault "Y" with firstShow "N" stores firstShow "Y", while the stored
            // isDefault reads "N".
            Assert.Equal("年报|Y|N", Row("q1-a"));

            // A failing item rolls back the whole list.
            Assert.False((bool)server.Call(s, R + "CreateQueryIndex", new ArrayList { Vo("q1-b", "q1", "b", "N", "N"), Vo("q1-a", "q1", "a", "N", "N") }));
            Assert.Null(Row("q1-b"));

            Assert.True((bool)server.Call(s, R + "DeleteQueryIndex", "q1-a"));
            Assert.Null(Row("q1-a"));
        }

        /// <summary>
        /// Reads one query row directly as "title|isFirstShow|isDefault", or null when no row has
        /// that id; each result row is an ArrayList of column values.
        /// </summary>
        private string Row(string id)
        {
            IList rows = server.Query("select title, isFirstShow, isDefault from Sys_ReportQueryIndex where id='" + id + "'");
            return rows.Count == 0 ? null : string.Join("|", ((ArrayList)rows[0]).ToArray());
        }

        [Fact]
        public void ReportRunsTheLogicThatTheCatalogueNames()
        {
            UserSession s = server.Login("admin");
            // SavedQueriesReport lives in the test assembly. Copying that assembly to
            // server/report lets the server load it from the template's relative path; overwrite
            // is on so a rerun doesn't fail on the existing file.
            string dll = typeof(SavedQueriesReport).Assembly.Location;
            Directory.CreateDirectory(Path.Combine(server.Root, "server/report"));
            File.Copy(dll, Path.Combine(server.Root, "server/report/SavedQueries.dll"), true);
            Template("r1", "run", @".\report\SavedQueries.dll", typeof(SavedQueriesReport).FullName);
            // u1 owns r1-a and r1-b. u2 owns r1-c and the default r1-d.
            Query("r1-a", "u1", "r1", "Y", "N");
            Query("r1-b", "u1", "r1", "N", "N");
            Query("r1-c", "u2", "r1", "N", "N");
            Query("r1-d", "u2", "r1", "N", "Y");

            ReportTemplateIndexVO report = (ReportTemplateIndexVO)((IList)server.Call(s, R + "GetReportIndex", "run", "u1"))[0];
            // The trailing space in "r1 " is gone in the header at the end, which reads
            // idTemplate='r1'.
            XMLReportFilterVO template = new XMLReportFilterVO { FieldType = ReportFieldTypeEnum.INT_FIELD, FiledName = "idTemplate", FieldSymbol = "=", FieldValue = "r1 " };
            // A SQL field's value is passed as raw SQL and appears in the header in parentheses
            // after the link word.
            XMLReportFilterVO notDefault = new XMLReportFilterVO { LinkSymbol = "and", FieldType = ReportFieldTypeEnum.SQL_FILED, FieldValue = "isDefault = 'N'" };
            // Only idUser is marked for grouping; the report's GROUP BY list holds idUser alone,
            // so title isn't passed as a group field.
            XMLReportFieldVO user = new XMLReportFieldVO { Name = "idUser", EnableGroup = true };
            XMLReportFieldVO title = new XMLReportFieldVO { Name = "title" };
            IList grid = (IList)server.Call(s, R + "GetReportBodyData", report.DllName, report.ClassName,
                new ArrayList { template, notDefault }, new ArrayList { user, title });

            // Row 0 holds the column names, then one row per user. u1 counts r1-a and r1-b, and u2
            // counts only r1-c because r1-d is excluded as a default.
            Assert.Equal(new object[] { "idUser", "count" }, ((ArrayList)grid[0]).ToArray());
            Assert.Equal(3, grid.Count);
            Assert.Equal(new object[] { "u1", 2 }, ((ArrayList)grid[1]).ToArray());
            Assert.Equal(new object[] { "u2", 1 }, ((ArrayList)grid[2]).ToArray());
            // Header and footer come from later calls on session s and still see the filter and
            // the total 2 + 1 = 3 kept by the report object from the body call. A new session
            // "other" gets null.
            Assert.Equal(new object[] { "(idTemplate='r1')  and ( isDefault = 'N' )" }, ((ArrayList)server.Call(s, R + "GetReportHeaderData")).ToArray());
            Assert.Equal(new object[] { 3 }, ((ArrayList)server.Call(s, R + "GetReportFooterData")).ToArray());
            Assert.Null(server.Call(server.Login("other"), R + "GetReportFooterData"));

            // A text value is quoted.
            XMLReportFilterVO text = new XMLReportFilterVO { LinkSymbol = "and", FieldType = ReportFieldTypeEnum.VARCHAR_FILED, FiledName = "idUser", FieldSymbol = "=", FieldValue = "u2" };
            grid = (IList)server.Call(s, R + "GetReportBodyData", report.DllName, report.ClassName, new ArrayList { template, text }, new ArrayList { user, title });
            Assert.Equal(new object[] { "u2", 2 }, ((ArrayList)Assert.Single(grid.Cast<ArrayList>().Skip(1))).ToArray());
        }

        [Fact]
        public void ConnectionAndFieldInfoOfTheServer()
        {
            UserSession s = server.Login("admin");
            // A known name gives its DBInfo with the fixture's database as instance; an unknown
            // name gives null.
            DBInfo db = (DBInfo)server.Call(s, R + "getConnectStr", "eap");
            Assert.Equal(server.Database, db.DbInstance);
            Assert.Null(server.Call(s, R + "getConnectStr", "none"));

            Directory.CreateDirectory(Path.Combine(server.Root, "files/QueryXML"));
            // Only the report whose reportGroupCode matches is read: the two "sales" fields in
            // file order, with the fieldType text turned into ColTypeEnum.
            File.WriteAllText(Path.Combine(server.Root, "files/QueryXML/ReportFieldInfoConfig.xml"),
                "<reports><report reportGroupCode='sales'><field fieldName='name' fieldTitle='名称' fieldSQL='c.name' fieldType='TEXT'/>"
                + "<field fieldName='kind' fieldTitle='类别' fieldSQL='c.kind' fieldType='ENUM'/></report>"
                + "<report reportGroupCode='stock'><field fieldName='x' fieldTitle='x' fieldSQL='x' fieldType='REF'/></report></reports>");
            IList fields = (IList)server.Call(s, R + "GetFieldDataInfo", "sales");
            Assert.Equal(2, fields.Count);
            FieldDataInfoVO kind = (FieldDataInfoVO)fields[1];
            Assert.Equal(new object[] { "kind", "类别", "c.kind", ColTypeEnum.ENUM }, new object[] { kind.FieldName, kind.FieldTitle, kind.FieldSQL, kind.FieldType });
        }
    }

    /// <summary>
    /// A report's logic as a deployer hands it in: the number of saved queries per group of
    /// the filtered rows; the filter is its header and the total its footer.
    /// </summary>
    public class SavedQueriesReport : IBusinessReportLogic
    {
        /// <summary>
        /// Set by each body call and returned as the header, so a header read before any body call
        /// gives a list holding null.
        /// </summary>
        private string filter;
        /// <summary>
        /// Adds up the counts of every body call on this object and is never reset.
        /// </summary>
        private int total;

        public IList GetGridBodyFieldName()
        {
            return new ArrayList { "idUser", "count" };
        }

        /// <summary>
        /// Selects the group columns joined by commas plus count(*) per group, ordered by them.
        /// groupFieldList must be an ArrayList, and index 1 of each row is read as an int count.
        /// </summary>
        public IList GetGridBodyFieldValue(string filterSql, IList groupFieldList)
        {
            filter = filterSql;
            string group = string.Join(",", ((ArrayList)groupFieldList).ToArray());
            IList rows = DBSessionFactory.getDBSession().find("select " + group + ", count(*) from Sys_ReportQueryIndex where "
                + filterSql + " group by " + group + " order by " + group);
            foreach (ArrayList row in rows)
                total += (int)row[1];
            return rows;
        }

        public IList GetGridHeaderValue()
        {
            return new ArrayList { filter };
        }

        public IList GetGridFooterValue()
        {
            return new ArrayList { total };
        }
    }
}
