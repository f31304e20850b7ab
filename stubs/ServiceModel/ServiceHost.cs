// Stand-in for WCF (System.ServiceModel): Mono's own does not work for this library (see README.md).
// A host makes its endpoints reachable in this process while it is open; no socket is opened.
using System.Collections.Generic;
using System.ServiceModel.Description;

namespace System.ServiceModel.Description
{
    public interface IServiceBehavior
    {
    }

    /// <summary>
    /// These limits are only stored, whereas WCF enforces them on concurrent calls, instances and
    /// sessions.
    /// </summary>
    public class ServiceThrottlingBehavior : IServiceBehavior
    {
        public int MaxConcurrentCalls { get; set; }
        public int MaxConcurrentInstances { get; set; }
        public int MaxConcurrentSessions { get; set; }
    }

    public class ServiceEndpoint
    {
        public ServiceEndpoint(Type contract, NetTcpBinding binding, EndpointAddress address)
        {
            Contract = contract;
            Binding = binding;
            Address = address;
        }

        public Type Contract { get; private set; }
        public NetTcpBinding Binding { get; private set; }
        public EndpointAddress Address { get; private set; }
    }

    public class ServiceDescription
    {
        public List<IServiceBehavior> Behaviors = new List<IServiceBehavior>();
        public List<ServiceEndpoint> Endpoints = new List<ServiceEndpoint>();
    }
}

namespace System.ServiceModel
{
    public class ServiceHost
    {
        internal static List<ServiceHost> opened = new List<ServiceHost>();
        Type serviceType;
        List<Session> sessions = new List<Session>();

        public ServiceHost(Type serviceType)
        {
            this.serviceType = serviceType;
            Description = new ServiceDescription();
        }

        public ServiceDescription Description { get; private set; }

        public void AddServiceEndpoint(Type contract, NetTcpBinding binding, string address)
        {
            Description.Endpoints.Add(new ServiceEndpoint(contract, binding, new EndpointAddress(address)));
        }

        /// <summary>
        /// A second Open adds the host to the list again here, whereas WCF throws on opening an
        /// already opened host.
        /// </summary>
        public void Open()
        {
            lock (opened)
                opened.Add(this);
        }

        public void Close()
        {
            List<Session> closing;
            lock (opened)
            {
                opened.Remove(this);
                closing = new List<Session>(sessions);
                sessions.Clear();
            }

            foreach (Session session in closing)
                session.Close();
        }

        // A new session with the host open at exactly this address: a new instance of its service type.
        internal static Session Connect(EndpointAddress address, NetTcpBinding binding, object callback)
        {
            lock (opened)
            {
                foreach (ServiceHost host in opened)
                {
                    ServiceEndpoint endpoint = host.Description.Endpoints.Find(x => x.Address != null && x.Address.Uri == address.Uri);
                    if (endpoint == null)
                        continue;

                    if (endpoint.Binding.Security.Mode != binding.Security.Mode)
                        throw new CommunicationException("Security mode " + binding.Security.Mode + " does not match the service's " + endpoint.Binding.Security.Mode + ".");

                    Session session = new Session(Activator.CreateInstance(host.serviceType), address, callback);
                    host.sessions.Add(session);
                    return session;
                }
            }
            throw new EndpointNotFoundException("There was no endpoint listening at " + address + ".");
        }
    }
}
