/*
 * Hands out sequential codes for named code rules and maintains the code_rule table that defines
 * them. A rule row holds a digit string whose digits are the widths of successive levels, plus an
 * optional prefix. innerGetCodeValues reserves a batch of numbers by advancing the maxvalue
 * counter in code_recorder for the rule and father code. It formats each number as the father code
 * or prefix followed by a zero-padded number. getCodeValue and getCodeValues serve from a
 * per-instance pool keyed by rule and father and refill it in batches; each value they hand out
 * stays uncommitted until commit removes it, and init returns uncommitted values to the front of
 * the pool, so codes stay unique but need not be contiguous.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using Ufida.T.EAP.Interface;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Services;

namespace Ufida.T.EAP.Services
{
	/// <summary>
	/// 实现编号规则服务
	/// 
	/// 提交方法commit(String ruleName,string fatherCodeValue, string codeValue)和commit(String ruleName,string
	/// fatherCodeValue, IList codeValues)。 init方法实现如下： 将所有
	/// persistCodeValuesNoCommit值都保存到对应的persistCodeValues中。以免提交的编码来自多次调用getCodeValue
	/// 的合并值。具体就是有两次getCodeValue,仅提交了第一次，第二次没有commit内容。
	/// 
	/// 但编码要求没有绝对的连续性，只要不重复就行。
	/// 
	/// </summary>
	[Serializable]
	public class CodeRuleService : ICodeRuleService, IPersistService
	{
		[NonSerialized]
		private static readonly ILog log = LogManager.GetLogger("编号规则服务");

		// key:rulename; value:UFDataRow
		[NonSerialized]
		private static Hashtable rules = Hashtable.Synchronized(CollectionsUtil.CreateCaseInsensitiveHashtable());

		// key:rulename; value:Arraylist
		private Hashtable persistCodeValues = CollectionsUtil.CreateCaseInsensitiveHashtable();

		// key:rulename; value:Arraylist
		private Hashtable persistCodeValuesNoCommit = CollectionsUtil.CreateCaseInsensitiveHashtable();

		#region 保持服务器端数据

		/// <summary>
		/// Moves each key's uncommitted codes to the head of its pool, keeping their order, so
		/// later requests reuse them before newer ones; e.g. pool [C4,C5] with uncommitted [C2]
		/// becomes [C2,C4,C5].
		/// </summary>
		public void init()
		{
			ICollection keys = persistCodeValues.Keys;
			foreach (Object ruleName in keys)
			{
				ArrayList values = (ArrayList)persistCodeValues[ruleName];
				ArrayList valuesNoCommit = (ArrayList)persistCodeValuesNoCommit[ruleName];
				if (values != null && valuesNoCommit != null && valuesNoCommit.Count > 0)
				{
					values.InsertRange(0, valuesNoCommit);
					valuesNoCommit.Clear();
				}
			}
			persistCodeValuesNoCommit.Clear();
		}

		#endregion
		

        #region 实现ICodeRuleService

        /// <summary>
        /// 根据编码规则名称返回编码，此方法供服务器端管理调用
        /// </summary>
        /// <param name="ruleName"></param>
        /// <returns></returns>
        [ServiceMethod(CompressionLevel = CompressionLevel.None, AutoTran = AutoTran.NeedTran, Persist = Persist.need)]
        public String getCodeValue(String ruleName)
		{
			// Passes a null father, so the rule name alone is the pool key and a top-level code is
			// produced.
			return this.getCodeValue(null, ruleName);
		}



		/// <summary>
		/// 根据编码规则名称返回编码，此方法供服务器端管理调用
		/// </summary>
		/// <param name="ruleName"></param>
		/// <returns></returns>
        public String getCodeValue(String fatherCodeValue, String ruleName)
		{
			// A null or blank father gives the plain rule name as key; otherwise the trimmed
			// father is appended, so "01" and " 01 " share one pool.
			String uniqueKey = (fatherCodeValue == null || fatherCodeValue.Trim().Equals("")) ? ruleName : ruleName + "_" + fatherCodeValue.Trim();
			ArrayList values = (ArrayList)persistCodeValues[uniqueKey];
			ArrayList valuesNoCommit = (ArrayList)persistCodeValuesNoCommit[uniqueKey];

			// The batch size passed to innerGetCodeValues: 3 codes for a
			// top-level key and 5 under a father. The first is returned and the rest stay in the
			// pool.
			int batchSize = (fatherCodeValue == null || fatherCodeValue.Trim().Equals("")) ? 3 : 5;
			String value = null;
			if (values != null)
			{
				if (values.Count > 0)
				{
					value = (String)values[0];
					values.RemoveAt(0);
				}
				else
				{
					// Pool exists but is drained: reserve a new batch and return its first value;
					// innerGetCodeValues throws instead of returning an empty list, so values[0]
					// exists here.
					ArrayList ivalues = (ArrayList)this.innerGetCodeValues(ruleName, fatherCodeValue, batchSize);
					values.AddRange(ivalues);
					value = (String)values[0];
					values.RemoveAt(0);
				}
			}
			else
			{
				// First request for this key in this instance: create the pool, fill it with a
				// batch and register it; e.g. a top-level key whose counter is 10 reserves 11..13,
				// returns the code for 11 and keeps 12 and 13.
				values = new ArrayList();
				ArrayList ivalues = (ArrayList)this.innerGetCodeValues(ruleName, fatherCodeValue, batchSize);
				values.AddRange(ivalues);
				value = (String)values[0];
				values.RemoveAt(0);
				persistCodeValues.Add(uniqueKey, values);
			}

			// Every value handed out is tracked as uncommitted until commit removes it; otherwise
			// init puts it back in the pool.
			if (valuesNoCommit != null)
			{
				valuesNoCommit.Add(value);
			}
			else
			{
				valuesNoCommit = new ArrayList();
				valuesNoCommit.Add(value);
				persistCodeValuesNoCommit.Add(uniqueKey, valuesNoCommit);
			}
			return value;
		}


		/// <summary>
		/// 此方法供客户端调用，等同于上级编码为null的getCodeValues(string ruleName, String fatherCodeValue,int num)
		/// </summary>
		/// <param name="ruleName"></param>
		/// <param name="num"></param>
		/// <returns></returns>
        [ServiceMethod(AutoTran = AutoTran.NeedTran, Persist = Persist.need)]
        public IList getCodeValues(String ruleName, int num)
		{
			return this.getCodeValues(ruleName, null, num);
		}

		/// <summary>
		/// 此方法供客户端调用
		/// </summary>
		/// <param name="ruleName"></param>
		/// <param name="fatherCodeValue">如果是顶级编号，此值为null；如果是下级编号，此值为上级编码
		/// </param>
		/// <param name="num"></param>
		/// <returns></returns>
        [ServiceMethod(AutoTran = AutoTran.NeedTran, Persist = Persist.need)]
        public IList getCodeValues(String ruleName, String fatherCodeValue, int num)
		{
			String uniqueKey = (fatherCodeValue == null || fatherCodeValue.Trim().Equals("")) ? ruleName : ruleName + "_" + fatherCodeValue.Trim();
			ArrayList values = (ArrayList)persistCodeValues[uniqueKey];
			ArrayList valuesNoCommit = (ArrayList)persistCodeValuesNoCommit[uniqueKey];
			ArrayList ivalues = new ArrayList();
			if (values != null)
			{
				// The pool alone serves the request only when it holds strictly more than num
				// values; with pool 3 and num 3 it still reserves 2*num = 6 more, appends them
				// after the old 3, returns the old 3 and keeps 6.
				if (values.Count > num)
				{
					ArrayList ResultValues = values.GetRange(0, num);
					ivalues.AddRange(ResultValues);
					values.RemoveRange(0, num);
				}
				else
				{
					ArrayList ics = (ArrayList)this.innerGetCodeValues(ruleName, fatherCodeValue, 2 * num);
					values.AddRange(ics);

					ArrayList ResultValues = values.GetRange(0, num);
					ivalues.AddRange(ResultValues);
					values.RemoveRange(0, num);
				}
			}
			else
			{
				// No pool yet: reserve 2*num codes, return the first num and keep the other num
				// pooled under the key.
				ArrayList ics = (ArrayList)this.innerGetCodeValues(ruleName, fatherCodeValue, 2 * num);
				values = new ArrayList();
				values.AddRange(ics);
				ArrayList ResultValues = values.GetRange(0, num);
				ivalues.AddRange(ResultValues);
				values.RemoveRange(0, num);
				persistCodeValues.Add(uniqueKey, values);
			}

			// All returned codes are tracked as uncommitted, the same as in getCodeValue.
			if (valuesNoCommit != null)
			{
				valuesNoCommit.AddRange(ivalues);
			}
			else
			{
				valuesNoCommit = new ArrayList();
				valuesNoCommit.AddRange(ivalues);
				persistCodeValuesNoCommit.Add(uniqueKey, valuesNoCommit);
			}
			return ivalues;
		}

		/// <summary>
		/// Inserts a code_rule row in its own transaction, listing only the non-null arguments as
		/// columns, with a 32-hex-digit Guid as id. An existing rule with the same name aborts the
		/// insert with an exception. Any failure is logged, rolled back and rethrown, and the
		/// session is closed in every case.
		/// </summary>
		[ServiceMethod(AutoTran = AutoTran.NeedTran)]
		public void addRule(String name, String title, String rulecodex, String prefix)
		{
			DBSession dbs = DBSessionFactory.getDBSession();
			try
			{

				dbs.beginTransaction();
				String sql = "";
				String fields = "";
				String values = "";
				if (title != null)
				{
					fields += "title,";
					values = values + "'" + escapeSql(title)  + "',";
				}

				if (name != null)
				{
					fields += "name,";
					values = values + "'" + escapeSql(name) + "',";
				}


                // The duplicate check runs inside the same transaction, before the insert.
                if (dbs.getCount("code_rule", "name='" + escapeSql(name) + "'") > 0)
				{
					throw new Exception("同名的编码规则[" + title  + "("+name+")]已经存在");
				}
				String id = Guid.NewGuid().ToString("N");
				fields += "id,";
				values = values + "'" + id + "',";

				if (rulecodex != null)
				{
					fields += "rulecodex,";
					values = values + "'" + escapeSql(rulecodex) + "',";
				}


				if (prefix != null)
				{
					fields += "prefix,";
					values = values + "'" + escapeSql(prefix) + "',";
				}

				// Each column and value was appended with a trailing comma, so the last character
				// is cut from both lists.
				sql = "insert into code_rule(" + fields.Substring(0, fields.Length - 1) + ") values(" + values.Substring(0, values.Length - 1) + ")";

				dbs.executeNonQuery(sql);
				dbs.commit();
			}
			catch (Exception ex)
			{
				log.Warn(ex.Message);
				dbs.rollback();
				throw ex;
			}
			finally
			{
				dbs.close();
			}

		}


		/// <summary>
		/// Answers from the shared rule cache first and queries code_rule by name only when the
		/// rule has not been cached.
		/// </summary>
		[ServiceMethod(AutoTran = AutoTran.NeedTran)]
		public bool existRule(String ruleName)
		{
			if (rules.Contains(ruleName))
			{
				return true;
			}
            DBSession dbs = DBSessionFactory.getDBSession();
            int count = dbs.getCount("code_rule", "name='" + escapeSql(ruleName) + "'");
            dbs.close();
            if (count > 0)
			{
				return true;
			}

			return false;
		}


		/// <summary>
		/// Rewrites every column of the row with the given id: a null or blank argument sets its
		/// column to null rather than leaving it unchanged.
		/// </summary>
		[ServiceMethod(AutoTran = AutoTran.NeedTran)]
		public void updateRule(String id, String name, String title, String rulecodex, String prefix)
		{
			DBSession dbs = DBSessionFactory.getDBSession();
			try
			{

				dbs.beginTransaction();
				String sql = "";
				String fields = "";
				if (title != null && !title.Trim().Equals(""))
				{
					fields += "title='" + escapeSql(title) + "',";
				}
				else
				{
					fields += "title=null,";
				}

				if (name != null && !name.Trim().Equals(""))
				{
					fields += "name='" + escapeSql(name) + "',";
				}
				else
				{
					fields += "name=null,";
				}


				if (rulecodex != null && !rulecodex.Trim().Equals(""))
				{
					fields += "rulecodex='" + escapeSql(rulecodex) + "',";
				}
				else
				{
					fields += "rulecodex=null,";
				}



				if (prefix != null && !prefix.Trim().Equals(""))
				{
					fields += "prefix='" + escapeSql(prefix) + "',";
				}
				else
				{
					fields += "prefix=null,";
				}

				sql = "update code_rule set " + fields.Substring(0, fields.Length - 1) + " where id='" + escapeSql(id) + "'";

				dbs.executeNonQuery(sql);
				// Emptying the shared rule cache makes later code generation read the rule row
				// again, so a changed codex or prefix takes effect.
				rules.Clear();
				dbs.commit();
			}
			catch (Exception ex)
			{
				log.Warn(ex.Message);
				dbs.rollback();
				throw ex;
			}
			finally
			{
				dbs.close();
			}


		}

        /// <summary>
        /// Refuses to delete a rule that has any code_recorder counter row, that is, one that has
        /// already produced codes; otherwise it deletes the row and clears the rule cache.
        /// </summary>
        [ServiceMethod(AutoTran = AutoTran.NeedTran)]
		public void delRule(String id)
		{
			DBSession dbs = DBSessionFactory.getDBSession();
			try
			{
				dbs.beginTransaction();
                if (dbs.getCount("code_recorder", "idcode_rule='" + escapeSql(id) + "'") > 0)
				{
					throw new Exception("编码规则已被引用");
				}
				dbs.executeNonQuery("delete from code_rule where id='" + escapeSql(id) + "'");
				rules.Clear();
				dbs.commit();
			}
			catch (Exception ex)
			{
				log.Warn(ex.Message);
				dbs.rollback();
				throw ex;
			}
			finally
			{
				dbs.close();
			}
		}

		[ServiceMethod(AutoTran = AutoTran.NeedTran)]
		public UFDataTable getAllRules()
		{

			DBSession dbs = DBSessionFactory.getDBSession();
			String sql = "select * from code_rule";
			UFDataTable dt = dbs.search(sql);
			dbs.close();

			return dt;
		}


		/// <summary>
		/// 与getCodeValue不同，此返回值不保存在服务器上，仅作为公共操作方法
		/// </summary>
		/// <param name="ruleName"></param>
		/// <param name="num"></param>
		/// <returns></returns>
		private IList innerGetCodeValues(String ruleName, String fatherCodeValue, int num)
		{
			// Reserves up to num consecutive codes in one transaction: loads the rule row (cache
			// first), finds the level below the father, reads or creates the code_recorder counter
			// for rule and father, formats codes from maxvalue+1 and advances the counter by the
			// number produced.
			DBSession dbs = DBSessionFactory.getDBSession();
			try
			{
				dbs.beginTransaction();

				UFDataRow row = null;
				if (rules.Contains(ruleName))
				{
					row = (UFDataRow)rules[ruleName];
				}


				else
				{
					UFDataTable dt = dbs.search("select * from code_rule where name='" + escapeSql(ruleName) + "'");
					if (dt != null && dt.Count > 0)
					{
						row = dt.getRowsArray()[0];
						rules[ruleName] = row;
					}
				}
				if (row == null) throw new Exception("编码规则[" + ruleName + "]不存在");

				// The codex holds one digit per level giving that level's width, e.g. "234" means
				// 2, then 3, then 4 digits.
				String rulecodex = (String)row["rulecodex"];

				rulecodex = rulecodex.Trim();

				String rid = (String)row["id"];
				rid = rid.Trim();

				String prefix = (String)row["prefix"];
				if (prefix != null) prefix = prefix.Trim();

				String name = (String)row["title"];
				if (name != null) name = name.Trim();


				IList codeValues;
				int[] rulecodexs = this.getRuleCodex(rulecodex);
				int level = 0;

				if (fatherCodeValue != null && !fatherCodeValue.Trim().Equals(""))
				{
					// A child code sits one level below its father; a top-level request stays at
					// level 0.
					int fatherLevel = this.getCodeLevel(fatherCodeValue, rulecodex, prefix);
					level = fatherLevel + 1;
				}



				// With codex "23" only levels 0 and 1 exist, so a father at level 1 would ask for
				// level 2 and is rejected.
				if (level > rulecodex.Length - 1)
				{
					throw new Exception("超过设定的编码级数[" + rulecodex.Length + "],请重新设定编码规则[" + name + "]");
				}


				String sql = "";

				if (fatherCodeValue != null && !fatherCodeValue.Trim().Equals(""))
				{
					sql = "select * from code_recorder where idcode_rule='" + escapeSql(rid) + "' and fathercode='" + escapeSql(fatherCodeValue) + "'";
				}
				else
				{
					sql = "select * from code_recorder where idcode_rule='" + escapeSql(rid) + "' and fathercode is null";
				}

				UFDataTable ds = dbs.search(sql);
				// Existing counter: numbering resumes after maxvalue, e.g. maxvalue 12 with 3
				// codes produced gives 13..15 and stores 15.
				if (ds.Count != 0)
				{
					UFDataRow erow = ds.getRowsArray()[0];
					long maxvalue = (long)erow["maxvalue"];
					String recordId = (String)erow["id"];
					long theBeginValue = maxvalue + 1;
					codeValues = this.innerGetCodeValues(fatherCodeValue, prefix, level, rulecodexs[level], theBeginValue, num);
					dbs.executeNonQuery(" update code_recorder set maxvalue=" + (maxvalue + codeValues.Count) + " where id='" + escapeSql(recordId) + "'");
				}
				else
				{

					// No counter yet for this rule and father: start at 1 and insert a row whose
					// maxvalue is the count produced, e.g. 3 for 3 codes; the top-level row leaves
					// fathercode null so the "is null" query finds it.
					long theBeginValue = 1;
					codeValues = this.innerGetCodeValues(fatherCodeValue, prefix, level, rulecodexs[level], theBeginValue, num);
					if (fatherCodeValue != null && !fatherCodeValue.Trim().Equals(""))
					{
						dbs.executeNonQuery(" insert into code_recorder(id,idcode_rule,fathercode,maxvalue) values('" + Guid.NewGuid().ToString("N") + "','" + escapeSql(rid) + "','" + escapeSql(fatherCodeValue) + "'," + (theBeginValue + codeValues.Count - 1) + ")");
					}
					else
					{
						dbs.executeNonQuery(" insert into code_recorder(id,idcode_rule,maxvalue) values('" + Guid.NewGuid().ToString("N") + "','" + escapeSql(rid) + "'," + (theBeginValue + codeValues.Count - 1) + ")");
					}
				}
				// A level whose width is used up yields no codes; throwing here rolls back the
				// counter change made above.
				if (codeValues.Count == 0)
				{
					throw new Exception("第[" + level + "]级的编号已用完,请重新设定编码规则[" + name + "]");
				}
				dbs.commit();
				return codeValues;
			}
			catch (Exception ex)
			{
				dbs.rollback();
				log.Warn(ex.Message);
				throw ex;

			}
			finally
			{
				dbs.close();
			}
		}


		/// <summary>
		/// 获得编号值的级
		/// </summary>
		/// <param name="code"></param>
		/// <returns></returns>
		private int getCodeLevel(String code, string rulecodex, string prefix)
		{
			// Finds a code's level by stripping the prefix and adding level widths until the total
			// equals the remaining length; with prefix "AB" and codex "23", "AB01" leaves "01"
			// (level 0) and "AB01001" leaves "01001" (2+3, level 1). A length that matches no
			// running total falls back to level 0.
			if (code == null || code.Trim().Equals("")) return 0;
			int[] rulecodexs = this.getRuleCodex(rulecodex);
			String destcode = code;
			if (prefix != null && !prefix.Trim().Equals(""))
			{
				destcode = code.Substring(prefix.Length, code.Length - prefix.Length);
			}
			int leng = 0;
			for (int i = 0; i < rulecodexs.Length; i++)
			{
				leng += rulecodexs[i];
				if (leng == destcode.Length)
				{
					return i;
				}
			}


			return 0;
		}

		private int[] getRuleCodex(string rulecodex)
		{

			int[] intRuleCodex = new int[rulecodex.Length];
			for (int i = 0; i < intRuleCodex.Length; i++)
			{
				// Each character must be a decimal digit; int.Parse throws on anything else, so
				// "2a" fails.
				intRuleCodex[i] = int.Parse(rulecodex.ToCharArray()[i].ToString());
			}
			return intRuleCodex;

		}


		private String innerGetCodeValue(String fatherCodeValue, String prefix, int level, int digiNum, long theValue)
		{
			// The prefix is written only for a level-0 code without a father; a child code starts
			// with its father code instead, followed by the padded number.
			String codeValue = "";
			if (fatherCodeValue != null && !fatherCodeValue.Trim().Equals(""))
			{
				codeValue += fatherCodeValue;
			}
			else
			{
				if (prefix != null && level == 0)
				{
					codeValue += prefix.Trim();
				}
			}


			String longString = this.getPlusZeroString(digiNum, theValue, level);
			return (codeValue + longString);
		}


		private IList innerGetCodeValues(String fatherCodeValue, String prefix, int level, int digiNum, long theValue, int num)
		{
			String codeValue = "";
			if (fatherCodeValue != null && !fatherCodeValue.Trim().Equals(""))
			{
				codeValue += fatherCodeValue;
			}
			else
			{
				if (prefix != null && level == 0)
				{
					codeValue += prefix.Trim();
				}
			}
			// After the same head as innerGetCodeValue come num padded numbers starting at
			// theValue; generation stops at the first number too wide for the level, so fewer than
			// num codes, or none, can come back.
			IList values = new ArrayList();
			for (int i = 0; i < num; i++)
			{
				String longString = this.getPlusZeroString(digiNum, theValue + i, level);
				if (longString == null)
				{
					break;
				}
				values.Add((codeValue + longString));
			}

			return values;

		}


		private String getPlusZeroString(int digiNum, long theValue, int level)
		{
			// Returns theValue left-padded with zeros to digiNum digits, or null when it needs
			// more digits; e.g. digiNum 3 gives "007" for 7 and null for 1000, which is above 999.
			String maxString = "";
			for (int i = 0; i < digiNum; i++)
			{
				maxString += "9";

			}
			long maxValue = long.Parse(maxString);

			if (theValue > maxValue)
			{
				log.Warn("生成编号错误： 第[" + level + "]级的编号[" + theValue + "]超过预定的最大值[" + maxValue + "]。");
				return null;
			}
			String codeValue = theValue.ToString();
			int plusZero = digiNum - codeValue.Length;
			String longString = "";
			for (int i = 0; i < plusZero; i++)
			{
				longString += "0";


			}
			return (longString + codeValue);


		}


		private static String escapeSql(String value)
		{
			// Doubles each single quote so a value placed between quotes stays one SQL string
			// literal, e.g. a'b becomes a''b; null passes through.
			return value == null ? null : value.Replace("'", "''");
		}


        [ServiceMethod(AutoTran = AutoTran.NeedTran, Persist = Persist.need)]
		public void commit(String ruleName, String fatherCodeValue, String codeValue)
		{
			String uniqueKey = (fatherCodeValue == null || fatherCodeValue.Trim().Equals("")) ? ruleName : ruleName + "_" + fatherCodeValue.Trim();
			ArrayList valuesNoCommit = (ArrayList)persistCodeValuesNoCommit[uniqueKey];
			if (valuesNoCommit != null)
			{
				// Only the first matching occurrence is removed, and an untracked value is
				// ignored; once removed, init never returns the code to the pool.
				valuesNoCommit.Remove(codeValue);
			}
		}


        [ServiceMethod(AutoTran = AutoTran.NeedTran, Persist = Persist.need)]
        public void commit(String ruleName, String fatherCodeValue, IList codeValues)
        {
            // Removes each listed code from the key's uncommitted list, the same way as the
            // single-value overload.
            String uniqueKey = (fatherCodeValue == null || fatherCodeValue.Trim().Equals("")) ? ruleName : ruleName + "_" + fatherCodeValue.Trim();
            ArrayList valuesNoCommit = (ArrayList)persistCodeValuesNoCommit[uniqueKey];
            if (valuesNoCommit != null)
            {
                foreach (String codeValue in codeValues)
                {
                    valuesNoCommit.Remove(codeValue);
                }
            }
        }

        #endregion

	}
}
