/*
 * Stores envelope templates in CRM_Envelop, splicing text values into SQL after Quote doubles
 * single quotes. Saved rows carry sys=0 and the session user's ID. Listing returns shared rows
 * plus that user's own rows. Creating from an existing template also copies its .grf file inside
 * one transaction.
 */
using System;

using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.Aop.Imp;

using Ufida.T.EAP.Aop.Util;


namespace Ufida.T.EAP.Services
{
	/// <summary>
	/// 信封模板服务。
	/// </summary>
	public class EnvelopService : IEnvelopService
	{
		// 转义SQL字符串中的单引号
		private static string Quote(string value)
		{
			// Example: O'Brien becomes O''Brien; null passes through and concatenates as an empty
			// literal ''.
			return value == null ? null : value.Replace("'", "''");
		}

		//保存新的信封模板
		public void saveEnvelopTemplate(String id, String etitle, String template) 
		{
		   UserSession  userSession = SessionManager.getSession();
		   // Needs a logged-in session whose "user" attribute is a LoginUser; its UserID becomes
		   // the row owner.
		   LoginUser  loginUser = (LoginUser)userSession.getAttribute("user");

			DBSession db = DBSessionFactory.getDBSession();

			db.execute("insert into CRM_Envelop(id,title,fileName,userid,sys) values ('"+Quote(id)+"','"+Quote(etitle)+"','"+Quote(template)+"','"+Quote(loginUser.UserID)+"',0)");  
		}
		//以存在的模板为基础保存新的信封模板(同时需要复制信封文件)
		public void saveEnvelopTemplateByTemplate(String templateid, String eid, String etitle, String template) 
		{
			UserSession  userSession = SessionManager.getSession();
			LoginUser  loginUser = (LoginUser)userSession.getAttribute("user");

			DBSession db = DBSessionFactory.getDBSession();
			try
			{
				db.beginTransaction();
				db.execute("insert into CRM_Envelop(id,title,fileName,userid,sys) values ('"+Quote(eid)+"','"+Quote(etitle)+"','"+Quote(template)+"','"+Quote(loginUser.UserID)+"',0)");  

				System.IO.FileInfo file = new System.IO.FileInfo(EnvelopService.TEMPlATEPATH+templateid+".grf");
				// A missing source file is not an error: the row is still committed, and an
				// existing target file is overwritten.
				if(file.Exists)
				{
					file.CopyTo(EnvelopService.TEMPlATEPATH+eid+".grf", true);
				}
				// Committing after the copy means a copy exception rolls the insert back.
				db.commit();
			}
			catch(Exception e)
			{
				db.rollback();
				throw e;
			}
			finally
			{
				if(db!=null)
				{
					db.close();
				}
			}
		}

		/// <summary>
		/// Names are appended directly, so this path must keep its trailing separator.
		/// </summary>
		public static string TEMPlATEPATH = Constants.getAbsolutePath(@"/files/envelopTemplates/");
		//返回所有的信封清单

		[ServiceMethod(AutoTran = AutoTran.NotSupported)]
		public UFDataTable getAllEnvelops() 
		{
			UserSession  userSession =  SessionManager.getSession();

			LoginUser  loginUser = (LoginUser)userSession.getAttribute("user");

			DBSession db = DBSessionFactory.getDBSession();

			// sys=0 rows are private to their creator, while sys=1 or null rows are visible to
			// every user.
			return db.search("select id,title,sys,hasTemplate,fileName from CRM_Envelop where sys=1 or sys is null or (sys=0 and userid='"+Quote(loginUser.UserID)+"')");  
		}

		//更新信封的信封名
		public void updateEnvelopTitle(String eid, String etitle) 
		{
			DBSession db = DBSessionFactory.getDBSession();

			db.execute("update CRM_Envelop set title='"+Quote(etitle)+"' where id='"+Quote(eid)+"'");  
		}
		//删除指定编号的信封模板
		public void deleteEnvelop(String eid) 
		{
			DBSession db = DBSessionFactory.getDBSession();

			// There is no owner filter, so any row with this id is removed, including rows with
			// sys=1.
			db.execute("delete from  CRM_Envelop  where id='"+Quote(eid)+"'");
		}
	}
}
