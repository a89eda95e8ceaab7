using System.Collections;

namespace Ufida.T.EAP.Interface.sms
{
    /// <summary>
    /// Short messages through the SMS gateway: sending and receiving now, the send, receive and
    /// order boxes, the templates, and the gateway's settings.
    /// </summary>
    public interface ISmsService
    {
        void createBySql(string sql);
        void updateBySql(string sql);
        void delBySql(string sql);
        IList getSmsBySql(string sql);
        IList getSmsByID(string objectName, string ID);
        IList getAllSms(string objectName, string CurUserID);
        void modifyReadState(string smsID, int readState);
        string getCurUserNameByID(string CurID);
        void creatrSmsTemplate(string id, string content);
        void delSmsTemplateByID(string TemplateID);
        IList getAllSmsTemplate();
        IList getSmsComPanyRegeditMes();
        IList getSmsReceiveInterval();
        string getCurUserPower();
        int receiveNewSms(string curDsName, string curUserID);
        int loginSms(string curSmsUserName, string curSmsPassword, int companyID, string gatewayUrl, int isUseAgent, string agentServer, int nAgentPort, string agentUser, string agentPWD);
        int sendNewSms(IList AllwillSendMobileList, IList smsContentList, IList newSmsInfo2Save, string curDsName, string curUserID);
    }
}
