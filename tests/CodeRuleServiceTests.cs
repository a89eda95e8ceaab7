/*
 * Drives the code-rule service through the shared server fixture, calling each method by the name
 * string built from C. Every test logs in, makes a fresh rule with NewRule, and then checks codes
 * handed out against it. The checks cover handed-out and committed codes, codes per level and
 * under a parent, the level limit, and adding, updating and deleting rules with their error
 * messages. The class is in the xUnit collection "server", so its tests do not run in parallel
 * with other tests of that collection.
 */
using System;
using System.Collections;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Data;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class CodeRuleServiceTests
    {
        /// <summary>
        /// Joined with a method name to address the service, e.g. C + "getCodeValue" gives
        /// "ICodeRuleService.getCodeValue".
        /// </summary>
        private const string C = "ICodeRuleService.";
        private readonly ServerFixture server;

        public CodeRuleServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// A new rule "23" with prefix D: two digits at level 0, three at level 1.
        /// </summary>
        private string NewRule(UserSession s)
        {
            string name = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            server.Call(s, C + "addRule", name, "规则", "23", "D");
            return name;
        }

        [Fact]
        public void UncommittedCodeComesBackAndCommittedCodesNeverDo()
        {
            UserSession a = server.Login("a");
            UserSession b = server.Login("b");
            string r = NewRule(a);
            // A code that was handed out but not committed comes back again on the next call, so
            // both calls give D01.
            Assert.Equal("D01", server.Call(a, C + "getCodeValue", r));
            Assert.Equal("D01", server.Call(a, C + "getCodeValue", r));
            // Commits D01 with no parent (null), so the next call moves on to D02.
            server.Call(a, C + "commit", r, null, "D01");
            Assert.Equal("D02", server.Call(a, C + "getCodeValue", r));
            server.Call(a, C + "commit", r, null, "D02");
            Assert.Equal("D03", server.Call(a, C + "getCodeValue", r));
            server.Call(a, C + "commit", r, null, "D03");
            // D04 is handed out but not committed, so it stays with session a.
            Assert.Equal("D04", server.Call(a, C + "getCodeValue", r));

            // b has its own pool; the counter already holds what a's pool took.
            Assert.Equal("D07", server.Call(b, C + "getCodeValue", r));
        }

        [Fact]
        public void SeveralCodesAndCodesUnderAParent()
        {
            UserSession s = server.Login("admin");
            string r = NewRule(s);
            // Passing a count asks for that many consecutive codes as an IList; the cast lets
            // Assert.Equal compare the lists element by element.
            Assert.Equal(new ArrayList { "D01", "D02" }, (IList)server.Call(s, C + "getCodeValues", r, 2));
            // Commit also takes a list of codes. Only D01 is committed here, so the next batch
            // starts again at the still-pending D02.
            server.Call(s, C + "commit", r, null, (IList)new ArrayList { "D01" });
            Assert.Equal(new ArrayList { "D02", "D03" }, (IList)server.Call(s, C + "getCodeValues", r, 2));

            // A level-1 code under parent D02 appends three digits, following "23": D02 + "001"
            // gives D02001.
            Assert.Equal("D02001", server.Call(s, C + "getCodeValue", "D02", r));
            server.Call(s, C + "commit", r, "D02", "D02001");
            Assert.Equal(new ArrayList { "D02002", "D02003" }, (IList)server.Call(s, C + "getCodeValues", r, "D02", 2));

            // The rule has two levels, so asking for codes under the level-1 code D02001 would
            // need a third level. It throws with a message that starts with the level count [2].
            Exception deep = Assert.Throws<Exception>(() => server.Call(s, C + "getCodeValues", r, "D02001", 1));
            Assert.StartsWith("超过设定的编码级数[2]", deep.Message);
        }

        [Fact]
        public void ABlankParentGivesTopLevelCodes()
        {
            UserSession s = server.Login("admin");
            string r = NewRule(s);
            // A blank parent " " gives top-level codes, as no parent does.
            Assert.Equal(new ArrayList { "D01", "D02" }, (IList)server.Call(s, C + "getCodeValues", r, " ", 2));
        }

        [Fact]
        public void RulesAreAddedUpdatedListedAndDeleted()
        {
            UserSession s = server.Login("admin");
            string r = NewRule(s);
            // The second add uses a different title but the same name and is refused; the message
            // quotes the new title and the name.
            Exception twice = Assert.Throws<Exception>(() => server.Call(s, C + "addRule", r, "又一个", "2", null));
            Assert.Equal("同名的编码规则[又一个(" + r + ")]已经存在", twice.Message);
            Assert.True((bool)server.Call(s, C + "existRule", r));
            string id = RuleId(s, r);

            Assert.Equal("D01", server.Call(s, C + "getCodeValue", r));
            // The update changes the pattern to "34" and the prefix to E. Level 0 is then three
            // digits wide, so another user's code reads E plus three digits.
            server.Call(s, C + "updateRule", id, r, "新规则", "34", "E");
            Assert.Equal("E004", server.Call(server.Login("a"), C + "getCodeValue", r));

            Exception used = Assert.Throws<Exception>(() => server.Call(s, C + "delRule", id));
            Assert.Equal("编码规则已被引用", used.Message);
            Assert.True((bool)server.Call(s, C + "existRule", r));

            // A rule that has handed out no codes is deleted without error.
            string unused = NewRule(s);
            server.Call(s, C + "delRule", RuleId(s, unused));
            Assert.False((bool)server.Call(s, C + "existRule", unused));
        }

        /// <summary>
        /// Scans every row of getAllRules and returns the "id" of the first row whose "name" equals
        /// the given name. It returns null when no row matches.
        /// </summary>
        private string RuleId(UserSession s, string name)
        {
            foreach (UFDataRow row in ((UFDataTable)server.Call(s, C + "getAllRules")).getRowsArray())
                if (name.Equals(row["name"]))
                    return (string)row["id"];
            return null;
        }
    }
}
