/*
 * Holds the SMTP settings, text and recipients of one birthday reminder so the scheduler can send
 * it later. BirthEmailRemindSchedulingService fills the properties, keys the task by Id in its
 * table and loads it into the scheduler. When the scheduler calls run, the stored values are
 * handed unchanged to SendSMTPEMail.
 */
using System;
using Ufida.T.EAP.Scheduling;
using System.Net.Mail;

namespace Ufida.T.EAP.Services
{
    [Serializable]
    public class EmailRemindTask : SchedulingUnit
    {
        //任务ID
        private string id;
        //SMTP服务器
        private string smtpServer;
        //端口号
        private int port;
        //邮箱地址
        private string fromemail;
        //发送邮件的内容
        private string message;
        //收件人邮箱地址
        private string[] toEmails;
        //SMTP用户
        private string smtpUser;
        //SMTP密码
        private string smtpPassword;

        /// <summary>
        /// When the scheduling service creates a task, Id is the recipient address, and this key
        /// limits its table to one task per address.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                this.id = value;
            }
        }

        public string SmtpServer
        {
            get
            {
                return smtpServer;
            }
            set
            {
                this.smtpServer = value;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                this.port = value;
            }
        }

        public string Fromemail
        {
            get
            {
                return fromemail;
            }
            set
            {
                this.fromemail = value;
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                this.message = value;
            }
        }

        public string SmtpUser
        {
            get
            {
                return smtpUser;
            }
            set
            {
                this.smtpUser = value;
            }
        }

        public string SmtpPassword
        {
            get
            {
                return smtpPassword;
            }
            set
            {
                this.smtpPassword = value;
            }
        }

        public string[] ToEmails
        {
            get
            {
                return toEmails;
            }
            set
            {
                this.toEmails = value;
            }
        }

        /// <summary>
        /// Does nothing until both the message and the recipient list are set; exceptions rethrown
        /// by SendSMTPEMail are not caught here, so they reach the scheduler.
        /// </summary>
        public override void run()
        {
            if (message == null || toEmails == null)
            {
                return;
            }
            BirthEmailRemindSchedulingService.SendSMTPEMail(this.smtpServer, this.port, this.fromemail, this.message, this.smtpUser, this.smtpPassword, this.toEmails);
        }
    }
}
