using System.Collections;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// Sending and receiving mail through the mailbox that SetupSTMPPOP3 sets.
    /// </summary>
    public interface IEMailService
    {
        void SendMail(string strReceive, string strSubject, string strBody);
        IList ReceiveMail();
        void SetupSTMPPOP3(string user, string password, string stmp, string pop3, string defaultMail);
    }
}
