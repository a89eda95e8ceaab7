/*
 * Sends one client operation record to the statistics web service with a fresh GUID and a
 * signature, and reports success as a bool instead of throwing.
 */
using System;
using Obvenix.Services.ClientStatService;

namespace Obvenix.Services
{
    [Serializable]
    public class ClientOperationData2Sender : ClientDataSender
    {
        public override bool SendData(string clientId, object clientData)
        {
            bool isSend = false;

            byte[] guid = Guid.NewGuid().ToByteArray();
            
            // guid is passed by ref, so the bytes sent below are whatever SignData leaves in it.
            byte[] sign = SignData(clientId, ref guid); 

            ClientStatService.ClientStatService service = new ClientStatService.ClientStatService();
            // The cast is inside the try, so a wrong clientData type also returns false.
            try {
                isSend = service.SendOperationData2(clientId,(ClientOperationAction)clientData, guid, sign);
            }
            catch { }
            return isSend;
        }

        public override Type SendDataType
        {
            get { return typeof(ClientOperationAction); }
        }
    }
}
