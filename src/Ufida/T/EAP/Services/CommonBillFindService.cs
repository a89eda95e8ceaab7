/*
 * Loads one bill for a named business object: a single head row whose columns line up with the
 * object's fields, display text for its Ref and MulRef fields through the private helpers, and,
 * when the object names a bill item, the body rows joined to their referenced tables. The head and
 * body queries share one session and transaction. It is committed on success, and on any exception
 * it is rolled back and the exception rethrown; the session is closed in every case.
 */
using System;
using System.Collections;
using System.Text;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;

namespace Ufida.T.EAP.Services
{
	internal class CommonBillFindService : ICommonBillFindService
	{
		private static readonly ILog log = LogManager.GetLogger("CommonBillFindService");
		/// <summary>
		/// Returns null for a null or empty id or when no head row matches. LBody holds the body
		/// rows, or the head query's rows when the object has no bill item.
		/// </summary>
		public BillData find(string objectName, string id)
		{
			DBSession session = DBSessionFactory.getDBSession();
			try
			{
				if (id == null || id == "")
				{
					return null;
				}
				UserSession uSession = SessionManager.getSession();
				LoginUser user = (LoginUser)uSession.getAttribute("user");
				string tableName = new BusinessObjectService().getObjectByName(objectName).MainTable;
				Field[] field = new FieldService().getAllFieldByObject(objectName);
				//找出all字段
				StringBuilder strField = new StringBuilder();
				foreach (Field fldtemp in field)
				{
					// Name='' is SQL Server's alias = expression form, so a MulRef column comes
					// back as an empty string until the link table fills it below.
					if (fldtemp.Type == "MulRef")
					{
						strField.Append(fldtemp.Name).Append("='',");
						continue;
					}
					if (fldtemp.AssistantField)
					{
						strField.Append(fldtemp.Name).Append("='',");
						// Any assistant field aborts the whole find with this ServiceError, which
						// the catch rolls back and rethrows.
						throw new Ufida.T.EAP.ErrorInfo.ServiceError("辅助字段 不能在列表中直接加载，应该通过vo读取。");
					}
					if (fldtemp.Function == null || fldtemp.Function == "")
					{
						strField.Append(fldtemp.Name).Append(",");
					}
					else
					{
						strField.Append(fldtemp.Name).Append("=(").Append(fldtemp.Function).Append("),");
					}
				}
				strField.Remove(strField.Length - 1, 1);
				session.beginTransaction();
				// Columns come back in field order, which lets the loop below copy record[i] into
				// field[i]; only the first row is used.
				IList list = session.find("select   " + strField + " from " + tableName + " where id='" + escapeSql(id) + "'");
				if (list.Count == 0)
				{
					return null;
				}
				IList record = (IList)list[0];
				for (int i = 0; i < field.Length; i++)
				{
					field[i].Value = record[i];
				}

				for (int i = 0; i < field.Length; i++)
				{
					string linkObject = field[i].LinkObject; //filed是参照的类。
					string refDispField = field[i].RefDispField; //参照的显示字段。
					if (field[i].Type.Equals("Ref") && linkObject != null && !linkObject.Equals("") && field[i].Value != null) // 如果是参照。
					{
						string refDispFieldValue = this.getRefDispFieldValue(linkObject, refDispField, field[i].Value.ToString());
						field[i].RefDispFieldValue = refDispFieldValue;
					}
					else if (field[i].Type.Equals("MulRef") && linkObject != null && !linkObject.Equals("") && field[i].Value != null)
					{
						field[i].Value = this.getMulRefValue(objectName, field[i].MulRefTable, field[i].LinkObject, id);
						if (field[i].Value != null)
						{
							string refDispFieldValue = this.getMulRefDispFieldValue(linkObject, refDispField, field[i].Value.ToString());
							field[i].RefDispFieldValue = refDispFieldValue;
						}
						else
						{
							field[i].RefDispFieldValue = "";
						}
					}
				}
				BillData billData = new BillData();
				billData.HeadField = field;
				ObjectAttr objAttr = new BusinessObjectService().getObjectByName(objectName);
				if (objAttr.BillItem != "")
				{
					ObjectAttr billItemAttr = new BusinessObjectService().getObjectByName(objAttr.BillItem);
					// Body columns come from the user's list view setup for the bill item.
					Field[] bodyField = FieldHelper.getListViewColumn(objAttr.BillItem, objectName, user.UserID).FieldArray;
					//找出all字段
					strField = new StringBuilder();
					StringBuilder sbtable = new StringBuilder();
					StringBuilder sbRefTable = new StringBuilder();
					foreach (Field fldtemp in bodyField)
					{
						if (fldtemp.AssistantField)
						{
							strField.Append(fldtemp.Name).Append("='',");
							throw new Ufida.T.EAP.ErrorInfo.ServiceError("辅助字段 不能在列表中直接加载，应该通过vo读取。");
						}
						if (fldtemp.Type.Equals("Ref"))
						{
							//找到连接的表名。
							string reftable = new BusinessObjectService().getObjectByName(fldtemp.LinkObject).MainTable;
							// The GUID keeps joins to the same table apart. For RefDispField name,
							// Name idcust and table Cust, the select gains alias.name nameidcust
							// and the from gains left join Cust alias on alias.id=Main.idcust.
							string tableAlias = fldtemp.RefDispField + reftable + TGuid.New32Guid();
							strField.Append(tableAlias).Append(".");
							strField.Append(fldtemp.RefDispField).Append(" ").Append(fldtemp.RefDispField + fldtemp.Name).Append(",");
							// Raw Ref ids are appended after all body columns, so a body row holds
							// the list view fields in order and then these ids.
							sbtable.Append(billItemAttr.MainTable).Append(".");
							sbtable.Append(fldtemp.Name).Append(",");
							sbRefTable.Append("\n left join ").Append(reftable).Append(" ").Append(tableAlias).Append(" on ").Append(tableAlias).Append(".id=").Append(billItemAttr.MainTable).Append(".").Append(fldtemp.Name);
						}
						else
						{
							strField.Append(billItemAttr.MainTable).Append(".");
							strField.Append(fldtemp.Name).Append(",");
						}
					}
					strField.Append(sbtable);
					// Net effect of these three lines: only the trailing comma goes; the line
					// break is appended and removed again.
					strField.Remove(strField.Length - 1, 1);
					strField.Append("\n");
					strField.Remove(strField.Length - 1, 1);
					list = session.find("select   " + strField + " from " + billItemAttr.MainTable + sbRefTable + " where " + billItemAttr.BillItemRefField + "='" + escapeSql(id) + "'");
					billData.BodyCol = bodyField;
				}
				billData.LBody = list;
				session.commit();
				return billData;
			}
			catch (Exception e)
			{
				log.Warn(e.Message);
				session.rollback();
				throw e;
			}
			finally
			{
				session.close();
			}
		}

		/// <summary>
		/// Column and key names are built from the arguments: objectname Order and refObject Tag
		/// query idTag where idOrder equals the id. Returns null for an empty id or no rows, else
		/// each id followed by a semicolon, such as a;b;.
		/// </summary>
		private string getMulRefValue(string objectname, string mulRefTable, string refObject, string id)
		{
			if (id == null)
			{
				return null;

			}
			if (id == "")
			{
				return null;
			}
			DBSession session = DBSessionFactory.getDBSession();
			IList list = session.find("select id" + refObject + " from " + mulRefTable + " where id" + objectname + "='" + escapeSql(id) + "'");
			if (list.Count == 0)
			{
				return null;
			}
			string retValue = "";
			for (int i = 0; i < list.Count; i++)
			{
				IList cols = (IList)list[i];
				retValue = retValue + cols[0].ToString() + ";";
			}
			return retValue;
		}

		/// <summary>
		/// Returns an empty string for an empty id or a null display column, and null when no
		/// referenced row exists.
		/// </summary>
		private string getRefDispFieldValue(string linkObject, string refDispField, string id)
		{
			if (id == null || id == "")
			{
				return "";
			}
			string refTable = new BusinessObjectService().getObjectByName(linkObject).MainTable;
			DBSession session = DBSessionFactory.getDBSession();
			IList list = session.find("select   " + refDispField + " from " + refTable + " where id='" + escapeSql(id) + "'");
			if (list.Count == 0)
			{
				return null;
			}
			IList record = (IList)list[0];
			return record[0] == null ? "" : record[0].ToString();
		}

		/// <summary>
		/// Empty pieces, such as the one after the final semicolon, are skipped, and all ids go
		/// into one IN query. Names come back semicolon-terminated in the order the database
		/// returns them, which need not match the id order; no rows give null.
		/// </summary>
		private string getMulRefDispFieldValue(string linkObject, string refDispField, string ids)
		{
			if (ids.Equals(""))
			{
				return "";
			}
			string refTable = new BusinessObjectService().getObjectByName(linkObject).MainTable;
			string[] idarray = ids.Split(';');
			string idinClause = "";
			foreach (string id in idarray)
			{
				if (id.Equals(""))
				{
					continue;
				}
				else
				{
					idinClause = idinClause + "'" + escapeSql(id) + "',";
				}
			}
			if (idinClause.Equals(""))
			{
				return "";
			}
			idinClause = idinClause.Substring(0, idinClause.Length - 1);
			DBSession session = DBSessionFactory.getDBSession();
			IList list = session.find("select   " + refDispField + " from " + refTable + " where id in (" + idinClause + ")");
			if (list.Count == 0)
			{
				return null;
			}
			string retValue = "";
			foreach (object eachRowRecord in list)
			{
				IList oneRecord = (IList)eachRowRecord;
				retValue = retValue + oneRecord[0] + ";";
			}
			return retValue;
		}

		/// <summary>
		/// Doubles each single quote for use inside a quoted SQL literal, so a'b becomes a''b; null
		/// stays null.
		/// </summary>
		private static string escapeSql(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public CommonBillFindService()
		{
		}
	}
}
