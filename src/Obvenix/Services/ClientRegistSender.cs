/*
 * Registers the client credential with the registration service and saves the returned key bytes
 * as a local user option. It returns true only when both steps finish without an exception.
 */
using System;
using Obvenix.Services.RegistService;
using Obvenix.Data;

namespace Obvenix.Services
{
    /// <summary>
    /// 客户端注册信息发送器，主要是指客户端身份凭证
    /// </summary>
    [Serializable]
    public class ClientRegistSender : ClientDataSender
    {
        public override bool SendData(string clientId, object clientData)
        {
            bool isSend=false;
            byte[] orgPublicKey = null;

            Obvenix.Services.RegistService.RegistService service = new  Obvenix.Services.RegistService.RegistService();
            
            try {
                // The cast, the service call and the save share one try, so a wrong data type, a
                // network failure or a failed save all end with false.
                orgPublicKey = service.RegistClient((ClientCredential)clientData);

                //保存厂商公钥到本地设备
                UserOption newoption = new UserOption();
                newoption.OptionId = Guid.NewGuid();
                
                //暂没产品线
                newoption.ProductId = "";
                newoption.OptionKey = constServerPublicKey;
                newoption.OptionValue = orgPublicKey;

                UserOptionManager.SetUserOption(newoption);

                isSend = true;


            }
            catch { }

            return isSend;
        }

        public override Type SendDataType
        {
            get { return typeof(ClientCredential); }
        }
    }

}
