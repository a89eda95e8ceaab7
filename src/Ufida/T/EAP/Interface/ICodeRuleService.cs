/*
 * Declares the code rules: taking the code values of a named rule, alone or under a father code
 * value and singly or num at a time, and maintaining the rules themselves.
 */
using System.Collections;
using Ufida.T.EAP.Data;

namespace Ufida.T.EAP.Interface
{
    public interface ICodeRuleService
    {
        string getCodeValue(string ruleName);
        string getCodeValue(string fatherCodeValue, string ruleName);
        IList getCodeValues(string ruleName, int num);
        IList getCodeValues(string ruleName, string fatherCodeValue, int num);
        void addRule(string name, string title, string rulecodex, string prefix);
        bool existRule(string ruleName);
        void updateRule(string id, string name, string title, string rulecodex, string prefix);
        void delRule(string id);
        UFDataTable getAllRules();
        /// <summary>
        /// The commit overloads take the same rule name and father code value as getCodeValue and
        /// getCodeValues, with either one code value or an IList of them.
        /// </summary>
        void commit(string ruleName, string fatherCodeValue, string codeValue);
        void commit(string ruleName, string fatherCodeValue, IList codeValues);
    }
}
