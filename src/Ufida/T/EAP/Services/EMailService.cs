/*
 * Sends and receives mail through the SMTP and POP3 classes of SMTPSender. SetupSTMPPOP3 stores
 * the login, password, hosts and sender address in instance fields. SendMail and ReceiveMail then
 * read those fields, so setup must be called first on the same instance.
 */
using System;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;

using Ufida.T.EAP.Logging;

using System.Collections;
using System.Net.Mail;

using SMTPSender;

namespace Ufida.T.EAP.Services
{
	/// <summary>
	/// 邮件收发服务。
	/// </summary>
	internal class EMailService:IEMailService
	{
		private static readonly ILog log = LogManager.GetLogger("EMailService"); 
		//SetupSTMPPOP3设定的邮箱：登录名、密码、smtp及pop3服务器（host或host:port）、发送者邮箱地址
		private string mailUser, mailPassword, smtpHost, pop3Host, senderAddr;
		#region IEMailService 成员

		public EMailService()
		{
		}

		public void SendMail(string strReceive, string strSubject,string strBody)
		{
			//host可以为pop3邮箱地址或者smtp邮件服务器地址
			string strMailHost = smtpHost;//邮件服务器地址
            
			string strMailSenderAddr = senderAddr;//发送者邮箱地址
			string strMailUser = mailUser;//邮箱登录名
			string strMailPW = mailPassword;//邮箱登录密码

			// Host, sender and credentials all come from the fields set by SetupSTMPPOP3.
			SMTP smtp = new SMTP();
			//发送邮件。在上面的参数已经配置就可以了。	
			smtp.Send(strMailHost,strMailSenderAddr,strReceive,strMailUser,strMailPW,strSubject,strBody,"High","Text",""); 
		}

		public IList ReceiveMail()
		{
			//host可以为pop3邮箱地址或者smtp邮件服务器地址
			string strMailHost = pop3Host;//邮件服务器地址
			string strMailUser = mailUser;//邮箱登录名
			string strMailPW = mailPassword;//邮箱登录密码

			//创建邮件读取对象。
			POP3 rm = new POP3(strMailHost,strMailUser,strMailPW);    
			//邮件返回对象
			IList mailList = new ArrayList();
			//处理邮件
			MailMessage objMM;
			// For each new message, a three-item list is added: sender, subject and today's date.
			// Today's date is used, not the message's own date. Messages returned as null are
			// skipped.
			for (int k=0;k<rm.GetNumberOfNewMessages();k++)
			{
				objMM = rm.GetNewMessage( k);

				if (objMM == null)
					continue;
				IList mailBroker = new ArrayList();

				mailBroker.Add(objMM.From);
				mailBroker.Add(objMM.Subject);
				mailBroker.Add(DateTime.Today);

				mailList.Add(mailBroker);
			}
			return mailList;
		}

		/// <summary>
		/// Until this runs, all five fields are null. A later call overwrites them.
		/// </summary>
		public void SetupSTMPPOP3(string user, string password,string stmp,string pop3,string defaultMail)
		{
			mailUser = user;
			mailPassword = password;
			smtpHost = stmp;
			pop3Host = pop3;
			senderAddr = defaultMail;
		}

		#endregion
	}
}
