/*
 * Declares what clients can call on the classroom service, with IDataOutputCallback as the
 * contract the service calls back. MessagingPartner carries a name and a key, and both start as
 * empty strings.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace CommunicationPlatform
{
    public class MessagingPartner
    {
        public string Name = "";
        public string Key = "";
    }

    // The Dual Communication ContractInterface
    [ServiceContract(Namespace = "CommunicationPlatform", SessionMode = SessionMode.Allowed, CallbackContract = typeof(IDataOutputCallback))]
    public interface IServerWithCallback
    {
        // handshake must be established before doing the duplex communication
        [OperationContract]
        void HandShake();
        [OperationContract]
        void IDChanged(int id);
        [OperationContract]
        void Ping();
        [OperationContract]
        List<MessagingPartner> ListAllowedMessagingPartners(int student_id);
        [OperationContract]
        void SendMessageTo(int student_id_from, string partner_key, string message);
    }
}
