/*
 * Lets the hosting application react to client connects, disconnects and id changes, and answer
 * the messaging calls ServerWCallbackImpl passes on.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace CommunicationPlatform
{
    public interface IServerControl
    {
        List<MessagingPartner> ListAllowedMessagingPartners(int student_id); 
        void SendMessageTo(int student_id_from, string partner_key, string message);
        void IDChanged(IDataOutputCallback callback, int id);
        void ClientConnected(ClientEntry client);
        void ClientDisconnected(ClientEntry client);
    }
}
