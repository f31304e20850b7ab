/*
 * Locates classroom services by UDP WS-Discovery and opens a duplex net.tcp connection to one of
 * them, keeping all state in static fields so the process holds one current connection.
 * FindService fills Endpoints and Classrooms from a three-second probe. InvokeService then picks
 * an endpoint by index from that same response, while InvokeServiceByAddress takes a URI directly.
 * Both build a channel factory around the given CallbackImpl, call HandShake as the first
 * operation, and keep the channel in srv for later calls through Server. Ping and Connected report
 * whether srv is still held, and the factory's Closed event relays Disconnected to the callback
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Discovery;
using System.ServiceModel;

namespace CommunicationPlatform
{
    public class Client
    {
        /// <summary>
        /// Shared with cf_Closed, which needs the callback to raise Disconnected; each connect call
        /// replaces it.
        /// </summary>
        static CallbackImpl callbackimp = null;
        /// <summary>
        /// Set by every FindService probe that completes, even one that finds no endpoints.
        /// InvokeService indexes into it, so FindService has to run first.
        /// </summary>
        static FindResponse findresponse = null;
        static EndpointAddress serviceAddress = null;
        static IServerWithCallback srv = null;
        static DuplexChannelFactory<IServerWithCallback> cf = null;
        static LocalLogger lgg = null;

        private static void log(string str)
        {
            if (lgg != null)
                lgg.Log(str);
        }
        
        public static LocalLogger Logger
        {
            set { lgg = value; }
        }

        static List<string> endpoints = new List<string>();
        static List<string> classrooms = new List<string>();

        public static List<string> Endpoints
        {
            get { return endpoints; }
        }

        public static List<string> Classrooms
        {
            get { return classrooms; }
        }

        public static int NumberOfClassrooms
        {
            get { return classrooms.Count; }
        }

        public static int NumberOfEndpoints
        {
            get { return endpoints.Count; }
        }


        public static bool FindService()
        {
            try
            {
                log("Finding Class Service...");
                FindCriteria fc = new FindCriteria(typeof(IServerWithCallback));
                // Find blocks for this whole duration, so FindService takes about three seconds
                // whether or not any service answers.
                fc.Duration = TimeSpan.FromSeconds(3);

                DiscoveryClient disc_clnt = new DiscoveryClient(new UdpDiscoveryEndpoint());
                findresponse = disc_clnt.Find(fc);
                disc_clnt.Close();

                if (findresponse.Endpoints.Count < 1)
                {
                    log("No services are found: " + findresponse.ToString());
                    return false;
                }

                log(findresponse.Endpoints.Count.ToString() + " services are found.");

                // The lists are cleared only after a probe finds something, so a probe that finds
                // nothing leaves the previous results in place.
                endpoints.Clear();
                classrooms.Clear();

                foreach (EndpointDiscoveryMetadata edm in findresponse.Endpoints)
                {
                    endpoints.Add(edm.Address.Uri.ToString());
                    int i = edm.Address.Uri.ToString().LastIndexOf('/');

                    string cname = edm.Address.Uri.ToString().Substring(i + 1);

                    if (!classrooms.Contains(cname))
                    {
                        log("   Classroom: " + cname);
                        classrooms.Add(cname);
                    }
                    log("      Service: " + edm.Address.Uri.ToString());
                }

                log("Services found: " + endpoints.Count.ToString() + " Clasrrom found: " + classrooms.Count.ToString());
 
                return true;

            }
            catch (Exception e)
            {
                log("Finding service failed: " + e.Message);
                return false;
            }
        }


        public static bool InvokeServiceByAddress(string address, CallbackImpl callbacker)
        {
            log("InvokeServiceByAddress: " + address);
            callbackimp = callbacker;

            try
            {
                serviceAddress = new EndpointAddress(address);
                // Security is off; the binding has to match the server's endpoints, which also use
                // SecurityMode.None.
                cf = new DuplexChannelFactory<IServerWithCallback>(callbackimp, new NetTcpBinding(SecurityMode.None), serviceAddress);
                cf.Closed += new EventHandler(cf_Closed);
                cf.Faulted += new EventHandler(cf_Faulted);
                srv = cf.CreateChannel();
                log("Channel open: Test Connection...");
                // HandShake is the first call, so it opens the channel. A refused or timed-out
                // connection surfaces here as an exception, and the method then returns false.
                srv.HandShake();
                log("Connection ok.");

                return true;
            }
            catch (Exception e)
            {
                log("Connection Failed: " + e.Message);
                return false;
            }
        }

        static void cf_Faulted(object sender, EventArgs e)
        {
        }

        static void cf_Closed(object sender, EventArgs e)
        {
            // Runs for either connect method once its factory closes; the null check covers
            // callers that passed no callback.
            if (callbackimp != null)
                callbackimp.Disconnected();
        }

        public static bool InvokeService(int id, CallbackImpl callbackimpl)
        {
            try
            {
                callbackimp = callbackimpl;
                // An index past the end falls back to the first endpoint: id 5 with two endpoints
                // connects to endpoint 0. A negative id, an empty response or a missing probe
                // throws, and the catch below handles it.
                if (id < findresponse.Endpoints.Count)
                    serviceAddress = findresponse.Endpoints[id].Address;
                else
                    serviceAddress = findresponse.Endpoints[0].Address;

                log("Invoke service: " + id.ToString() + " = " + serviceAddress);

                cf = new DuplexChannelFactory<IServerWithCallback>(callbackimp,
                                                                  new NetTcpBinding(SecurityMode.None),
                                                                  serviceAddress);
                cf.Closed += new EventHandler(cf_Closed);
                cf.Faulted += new EventHandler(cf_Faulted);
                srv = cf.CreateChannel();
                srv.HandShake();
                log("Service connected ok.");

                if (callbackimp != null)
                    callbackimp.Connected();

                return true;
            }
            catch (Exception e)
            {
                log("Connection Failed: " + e.Message);
                if (callbackimp != null)
                    callbackimp.Disconnected();
                return false;
            }
        }

        public static bool Connecting
        {
            get
            {
                return (cf != null && cf.State == CommunicationState.Opening);
            }
        }

        public static bool Connected
        {
            get
            {
                // True when a channel was created and no Ping has failed since; it does not probe
                // the connection.
                return srv != null;
            }
        }

        public static bool Ping()
        {
            try
            {
                if (srv != null)
                    srv.Ping();
                return true;
            }
            catch (Exception)
            {
                // A failed ping drops the channel reference, so Connected turns false and Server
                // returns null until the next connect.
                srv = null;
                return false;
            }
        }

        public static IServerWithCallback Server
        {
            get { return srv; }
        }

    }
}
