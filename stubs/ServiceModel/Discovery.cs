// Stand-in for WCF's System.ServiceModel.Discovery: Mono's own does not work for this library (see README.md).
// A Find answers from the hosts open in this process that are discoverable; nothing goes over UDP.
using System.Collections.Generic;
using System.ServiceModel.Description;

namespace System.ServiceModel.Discovery
{
    public class UdpAnnouncementEndpoint
    {
    }

    public class UdpDiscoveryEndpoint : ServiceEndpoint
    {
        public UdpDiscoveryEndpoint() : base(null, null, null)
        {
        }
    }

    public class ServiceDiscoveryBehavior : IServiceBehavior
    {
        public List<UdpAnnouncementEndpoint> AnnouncementEndpoints = new List<UdpAnnouncementEndpoint>();
    }

    public class FindCriteria
    {
        internal Type contract;

        public FindCriteria(Type contractType)
        {
            contract = contractType;
        }

        public TimeSpan Duration { get; set; }
    }

    public class EndpointDiscoveryMetadata
    {
        public EndpointAddress Address { get; internal set; }
    }

    public class FindResponse
    {
        public List<EndpointDiscoveryMetadata> Endpoints = new List<EndpointDiscoveryMetadata>();
    }

    public class DiscoveryClient
    {
        public DiscoveryClient(UdpDiscoveryEndpoint endpoint)
        {
        }

        // Every host in this process answers at once, so Find does not wait out the criteria's Duration.
        public FindResponse Find(FindCriteria criteria)
        {
            FindResponse response = new FindResponse();
            lock (ServiceHost.opened)
            {
                foreach (ServiceHost host in ServiceHost.opened)
                {
                    if (!host.Description.Behaviors.Exists(x => x is ServiceDiscoveryBehavior) ||
                        !host.Description.Endpoints.Exists(x => x is UdpDiscoveryEndpoint))
                        continue;

                    foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                    {
                        if (endpoint.Contract == criteria.contract)
                            response.Endpoints.Add(new EndpointDiscoveryMetadata { Address = endpoint.Address });
                    }
                }
            }
            return response;
        }

        public void Close()
        {
        }
    }
}
