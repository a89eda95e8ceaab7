/*
 * Saves an edited bill in one database transaction. It first updates the header row in the
 * business object's main table from the input fields, then deletes every detail row linked to that
 * header's ID, then inserts one detail row per entry of lBody. Before each value is formatted by
 * DBSessionFactory.getFieldValueString, its column type is looked up in the stored field
 * definitions. The logged-in user from the session fills the audit columns.
 */
using System;
using System.Collections;
using System.Text;

using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Logging;

using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Services
{
	/// <summary>
	/// 通用单据编辑保存服务。
	/// </summary>
	internal class CommonBillEditSaveService:ICommonBillEditSaveService
	{
		private static readonly ILog log = LogManager.GetLogger("CommonBillEditSaveService"); 
		#region ICommonBillEditSaveService 成员

		public void Save(string objectName, Field[] fsInput, Field[] fsCol, IList lBody)
		{
			//得到业务对象信息
			ObjectAttr objAttr = new BusinessObjectService().getObjectByName(objectName);
			// The session must hold a LoginUser under "user". Its UserID goes into UpdatedBy on
			// the header and CreatedBy on every detail row.
			LoginUser user = (LoginUser)SessionManager.getSession().getAttribute("user");
		
		
			//得到主档对象字段集合
			Field[] allDef = new FieldService().getAllFieldByObject(objectName);
		
			// Each written column is appended as "name=value,". The Updated and UpdatedBy pairs
			// always come last, so no trailing comma is left before the where clause.
			StringBuilder update = new StringBuilder(" update   "+objAttr.MainTable +" set ");
		
			//开始事务处理
			DBSession db = DBSessionFactory.getDBSession();
			try
			{
				db.beginTransaction();
				// The ID field in fsInput supplies both this where value and strId, which later
				// links the detail rows to the header.
				string where = " where id=";
				string strId = "";
				//判断数据那些可以插入到主表，那些不可以
				foreach(Field  f in fsInput)
				{
					// MulRef, Fun and assistant fields are left out of the header update entirely.
					if(f.Type=="MulRef"||f.Type=="Fun"||f.AssistantField)
					{
						//不需要进行特殊处理
					}
					else
					{
						if(f.Name=="ID")
						{
							// Forcing the type to Text makes the ID be formatted as a quoted
							// string, with single quotes doubled.
							f.Type="Text";
							where+="'"+f.Value.ToString().Replace("'","''")+"'";
							strId = f.Value.ToString();
						}
						else
						{
			
							// Header fields are matched to their definitions by ID. If no
							// definition matches, the incoming Type is kept.
							foreach( Field f1 in allDef)
							{
								if(f.ID==f1.ID)
								{
									f.Type=f1.Type;
									break;
								}
							}
							string value = DBSessionFactory.getFieldValueString(f.Type,f.Value);
							update.Append(f.Name).Append("=");
							update.Append(value).Append(",");
						}
					}
				}
				// DateTime.Now.ToString() follows the server's current culture format.
				update.Append("Updated='").Append( DateTime.Now.ToString()).Append("',");
				update.Append("UpdatedBy='").Append(user.UserID).Append("' ");
				update.Append(where);
				//更新主档
				db.execute(update.ToString());
		
				//插入表体
				ObjectAttr  objAttrBill= new BusinessObjectService().getObjectByName(objAttr.BillItem);
					
				// Detail columns are matched to their definitions by Name, not by ID as the header
				// fields are.
				Field[] allDefBill = new FieldService().getAllFieldByObject(objAttr.BillItem);
				//删除行

				db.execute("delete from "+objAttrBill.MainTable+" where "+objAttrBill.BillItemRefField+"='"+strId.Replace("'","''")+"'");									 
				// The old detail rows were just deleted, so the body is replaced as a whole rather
				// than merged.
				StringBuilder insertHead = new StringBuilder();
			
				insertHead.Append(" insert into "+objAttrBill.MainTable+" (");
				// The column list follows fsCol order, and the value loop indexes fsCol with the
				// same j. Each row in lBody must therefore be positional against fsCol.
				foreach(Field f in fsCol)
				{
					if(f.Name=="ID")
					{
						f.Type="Text";
					}
					else
					{
						foreach(Field f1 in allDefBill)
						{
							if(f.Name==f1.Name)
							{
								f.Type=f1.Type;
								break;
							}
						}
					}
					//对于系统字段，默认给值
					if(f.Type!="MulRef"&&f.Type!="Fun"&&!f.AssistantField)
						insertHead.Append(f.Name).Append(",");
				}
				// Created, CreatedBy and the link column come after the data columns. Their values
				// are appended in the same order at the end of each row.
				insertHead.Append("Created,CreatedBy,").Append(objAttrBill.BillItemRefField).Append(")values(");
				for(int i=0;i<lBody.Count;i++)
				{
					StringBuilder sbValue = new StringBuilder();
					// Each row statement starts from a copy of the shared column prefix.
					sbValue.Append(insertHead);
					IList listRow = (IList)lBody[i];
					for(int j=0;j<listRow.Count;j++)
					{
						//以数据库类型为参考
						//以下的数据类型是需要特殊处理
						if(fsCol[j].Name=="ID")
							 sbValue.Append("'").Append(TGuid.NewGuid()).Append("',");
						else
						{
							// This uses the same skip rule as the column list, so the values line
							// up with the columns. An ID column never takes the row's value; it
							// always gets a new TGuid instead.
							if(fsCol[j].Type=="MulRef"||fsCol[j].Type=="Fun"||fsCol[j].AssistantField)
							{
								//不需要进行特殊处理
							}
							else
							{
								// The row value is written into the shared Field object, so fsCol
								// holds the last row's values after the call.
								fsCol[j].Value=listRow[j];
								string value = DBSessionFactory.getFieldValueString(fsCol[j].Type,fsCol[j].Value);
								sbValue.Append(value).Append(",");
							}
						}
					}
					
					
					sbValue.Append("'").Append( DateTime.Now.ToString()).Append("','");
					sbValue.Append(user.UserID).Append("','").Append(strId.Replace("'","''")).Append("')");
					db.execute(sbValue.ToString());
				}
				//以上没有出错,提交事务
				db.commit();
			}
			catch(DatabaseError ex)
			{
				//记录日志
				log.Warn( ex.Message );
				// Only DatabaseError leads to a rollback here. The finally block closes the
				// session on every path.
				db.rollback();
				//重新抛出异常，让前台知道
				throw ex;
			}
			finally
			{
				if(db!=null)
				{
					db.close();
				}
			}
		}

		#endregion
	}
}
