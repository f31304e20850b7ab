/*
 * Hosts the classroom service on every IPv4 address of the machine, announces it for UDP
 * discovery, and tracks connected clients. Server.Start builds the ServiceHost, and WCF then
 * creates ServerWCallbackImpl instances. Each instance registers itself through Server.ServerImp
 * and copies Server.icontrol. A client's HandShake records a ClientEntry in the shared clients
 * list and in a pending list; a background thread then asks the client for its unique id before
 * reporting it through IServerControl.ClientConnected. When the client's channel closes, the entry
 * is removed and ClientDisconnected is raised, and the remaining contract calls go straight to
 * IServerControl.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Diagnostics;

namespace CommunicationPlatform
{
    /// <summary>
    /// Holds what the server knows about one connected client. Its identity is the incoming
    /// channel, so two entries for the same channel compare equal whatever their other fields hold.
    /// </summary>
    public class ClientEntry
    {
        public IContextChannel channel;
        public IDataOutputCallback callback;
        public string remote_ip, my_ip;
        public long unique_id;

        public ClientEntry(IDataOutputCallback cb, IContextChannel ch, string remoteaddr, string myaddr, long uniqueid)
        {
            callback = cb;
            channel = ch;
            remote_ip = remoteaddr;
            my_ip = myaddr;
            unique_id = uniqueid;
        }

        /// <summary>
        /// Accepts either an IContextChannel or another ClientEntry, so an entry can be looked up
        /// by channel alone. Any other type fails the cast, and a null channel on the other side
        /// gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            IContextChannel ch;
            if (obj is IContextChannel)
                ch = (IContextChannel)obj;
            else
                ch = ((ClientEntry)obj).channel;

            if (ch == null)
                return false;

            return ch.Equals(channel);
        }

        /// <summary>
        /// Hashes by channel to stay consistent with Equals; without a channel it falls back to
        /// reference identity.
        /// </summary>
        public override int GetHashCode()
        {
            if (channel == null)
                return base.GetHashCode();
            else
                return channel.GetHashCode();
        }

    }

    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ServerWCallbackImpl : IServerWithCallback
    {
        /// <summary>
        /// Static, so all service instances share one list of every handshaken client; the
        /// per-instance fields below are not shared.
        /// </summary>
        static List<ClientEntry> clients;
        private List<ClientEntry> clientsWithoutID;
        /// <summary>
        /// Copied from Server.icontrol at construction, so Server.Start sets it before the host
        /// opens.
        /// </summary>
        public IServerControl icontrol;
        private Thread idQueryThread;
        private AutoResetEvent newIDQuery;
        private object syncIDQuery = "Lab100syncIDQuery";

        public List<ClientEntry> Clients
        {
            get { return clients; }
        }

        public ServerWCallbackImpl()
        {
            // Each new instance replaces the one Server tracks and receives Server's logger
            // through that setter.
            Server.ServerImp = this;
            icontrol = Server.icontrol;
 
        }

        ~ServerWCallbackImpl()
        {
            runIDthread = false;
            if (newIDQuery != null)
                newIDQuery.Set();

        }

        public void IDChanged(int id)
        {
            OperationContext context = OperationContext.Current;
            // Obtains the calling client's callback so IServerControl can tell which client
            // changed its id.
            IDataOutputCallback callback = context.GetCallbackChannel<IDataOutputCallback>();
            icontrol.IDChanged(callback, id);
        }

        private bool runIDthread = true;


        /// <summary>
        /// Waits on newIDQuery and, on each signal, asks every pending client for its unique id.
        /// Entries that answer leave the pending list and are reported. Entries whose call throws
        /// stay pending until the next signal.
        /// </summary>
        private void IDQueryThreadProc()
        {
            List<ClientEntry> done = new List<ClientEntry>();

            while (runIDthread)
            {
                if (!newIDQuery.WaitOne())
                {
                    Thread.Sleep(50);
                    continue;
                }

                done.Clear();
                // The callbacks are made while the lock is held, so HandShake and Channel_Closed
                // wait for them. ClientConnected is raised only after the lock is released.
                lock (syncIDQuery)
                {
                    foreach (ClientEntry clientEntry in clientsWithoutID)
                    {
                        try
                        {
                            // A request-reply call into the client, which blocks until the
                            // client's IStudentControl answers.
                            clientEntry.unique_id = clientEntry.callback.GetUniqueID();
                            done.Add(clientEntry);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    foreach (ClientEntry clientEntry in done)
                    {
                        clientsWithoutID.Remove(clientEntry);
                    }
                }

                foreach (ClientEntry clientEntry in done)
                {
                    icontrol.ClientConnected(clientEntry);
                }

            }

        }


        public void HandShake()
        {

            log("TestConnection...");

            try
            {
                // Created on the first handshake. clients is static and may already exist from
                // another instance, while clientsWithoutID belongs to this instance.
                if (clients == null)
                    clients = new List<ClientEntry>();

                if (clientsWithoutID == null)
                    clientsWithoutID = new List<ClientEntry>();

                // Started once per instance, as a background thread so it does not keep the
                // process alive.
                if (idQueryThread == null)
                {
                    newIDQuery = new AutoResetEvent(false);
                    idQueryThread = new Thread(new ThreadStart(IDQueryThreadProc));
                    idQueryThread.IsBackground = true;
                    idQueryThread.Start();
                }
                  
                OperationContext context = OperationContext.Current;
                IDataOutputCallback callback = context.GetCallbackChannel<IDataOutputCallback>();
                IContextChannel incomingChannel = OperationContext.Current.Channel;
                // Closed is what later removes this client; the handler finds its entry by
                // comparing channels.
                incomingChannel.Closed += new EventHandler(Channel_Closed);
                
                
                // The remote address comes from this call's message properties, and the local one
                // from the host part of the endpoint the client reached. With several IPv4
                // endpoints, this shows which server address the client used.
                string remote_ip = (context.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty).Address;
                string my_ip = context.Channel.LocalAddress.Uri.Host;

                log("IP's are: remote: " + remote_ip + " my: " + my_ip);
                
                // The unique id starts at 0; IDQueryThreadProc fills it in.
                ClientEntry ce = new ClientEntry(callback,
                                                 incomingChannel, remote_ip, my_ip, 0);

                lock (syncIDQuery)
                {
                    clientsWithoutID.Add(ce); // this adds the call back obj to a list
                    clients.Add(ce); // this adds the call back obj to a list
                }

                // Signalled after the entry is added and outside the lock, so HandShake returns
                // without waiting for the client's id.
                newIDQuery.Set();
            }
            catch (Exception e)
            {
                log("Testconnection failed: " + e.Message);
                // Rethrowing reaches the client as a fault, so its HandShake call throws and its
                // connect method returns false.
                throw;
            }

        }

        void Channel_Closed(object sender, EventArgs e)
        {
            log("Channel_Closed");

            IContextChannel ch = (IContextChannel)sender;

            if (ch == null)
                return;

            ClientEntry ce;

            lock (syncIDQuery)
            {
                // Entries are matched by channel; the sender is the channel HandShake subscribed
                // to.
                ce = clients.Find(x => x.channel.Equals(ch));

                if (ce != null)
                    clients.Remove(ce);

                ClientEntry ce2 = clientsWithoutID.Find(x => x.channel.Equals(ch));

                if (ce2 != null)
                    clientsWithoutID.Remove(ce2);
            }

            runIDthread = false;
            newIDQuery.Set();

            // Only an entry still found in the list is reported, so a close for an already removed
            // entry raises nothing.
            if (ce != null)
            {
                icontrol.ClientDisconnected(ce);
            }
        }

        public void Ping()
        {
            return;
        }


        public List<MessagingPartner> ListAllowedMessagingPartners(int student_id)
        {
            return icontrol.ListAllowedMessagingPartners(student_id);
        }

        public void SendMessageTo(int student_id_from, string partner_key, string message)
        {
            icontrol.SendMessageTo(student_id_from, partner_key, message);
        }

        LocalLogger lgg;
        public LocalLogger Logger
        {
            set { lgg = value; }
        }


        private void log(string str)
        {
            if (lgg != null)
                lgg.Log(str);
        }
    }

    public class Server
    {
        static ServiceHost duplex;
        static ServerWCallbackImpl server;
        public static IServerControl icontrol;
        static LocalLogger lgg;

        /// <summary>
        /// Must run before clients connect, because each service instance copies icontrol from
        /// here.
        /// </summary>
        public static void Start(IServerControl control, string Classroom)
        {
            log("Starting server: " + Classroom);
            icontrol = control;

            duplex = new ServiceHost(typeof(ServerWCallbackImpl));

            IPHostEntry ips = Dns.GetHostEntry(Dns.GetHostName());

            int portnum = 9080;

            foreach (IPAddress ip in ips.AddressList)
            {
                string ipst = ip.ToString();
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    NetTcpBinding netTcpBinding = new NetTcpBinding();
                    // Sets ten-second limits on opening, closing and sending. ReceiveTimeout also
                    // bounds how long a session may sit idle.
                    netTcpBinding.OpenTimeout = new TimeSpan(0, 0, 10);
                    netTcpBinding.CloseTimeout = new TimeSpan(0, 0, 10);
                    netTcpBinding.SendTimeout = new TimeSpan(0, 0, 10);
                    netTcpBinding.ReceiveTimeout = new TimeSpan(0, 0, 10);
                    netTcpBinding.Security.Mode = SecurityMode.None;
                    portnum++;
                    log("addendpoint: " + "net.tcp://" + ipst +  ":" + portnum.ToString() + "/" + Classroom);
                     duplex.AddServiceEndpoint(typeof(IServerWithCallback),
                                    netTcpBinding,
                                    "net.tcp://" + ipst + ":" + portnum.ToString() + "/" + Classroom);
                }
            }

            log("service discovery behaviour..");
            ServiceDiscoveryBehavior discoveryBehavior = new ServiceDiscoveryBehavior();
            duplex.Description.Behaviors.Add(discoveryBehavior);
            // The announcement endpoint sends online and offline announcements, and the
            // UdpDiscoveryEndpoint answers the Find probes that Client.FindService sends.
            discoveryBehavior.AnnouncementEndpoints.Add(new UdpAnnouncementEndpoint());
            duplex.Description.Endpoints.Add(new UdpDiscoveryEndpoint());

            ServiceThrottlingBehavior stb = new ServiceThrottlingBehavior();

            // Behaviors holds at most one entry per type, so any existing throttling behavior is
            // removed before the new one is added.
            foreach (IServiceBehavior sbehavior in duplex.Description.Behaviors)
            {
                if (sbehavior is ServiceThrottlingBehavior)
                {
                    stb = (ServiceThrottlingBehavior)sbehavior;
                    duplex.Description.Behaviors.Remove(stb);
                    break;
                }
            }

            stb = new ServiceThrottlingBehavior();
            // Raises the concurrent session, call and instance limits to 1000 each.
            stb.MaxConcurrentSessions = 1000;
            stb.MaxConcurrentCalls = 1000;
            stb.MaxConcurrentInstances = 1000;
            duplex.Description.Behaviors.Add(stb);
 

            log("serviceThrottlingBehavior:");
            log("MaxConcurrentCalls: " + stb.MaxConcurrentCalls);
            log("MaxConcurrentInstances: " + stb.MaxConcurrentInstances);
            log("MaxConcurrentSessions: " + stb.MaxConcurrentSessions);

            // Starts listening on every endpoint added above; a failure to open propagates to the
            // caller of Start.
            duplex.Open();
            log("Server Started ok.");
        }

        public static void Stop()
        {
            log("Server stop.");
            if (duplex != null)
            {
                log("ServiceHost close.");
                // After the host is closed and cleared, Start can build a new one.
                duplex.Close();
                duplex = null;
            }
        }

        public static List<ClientEntry> Clients
        {
            get
            {
                // Returns the static client list through the most recently created instance, or
                // null before any instance exists or any client has handshaken.
                if (server != null && server.Clients != null)
                    return server.Clients;
                else
                    return null;
            }
        }

        public static ServerWCallbackImpl ServerImp
        {
            // Called by each new ServerWCallbackImpl, so only instances created after Logger is
            // set receive a logger.
            set { server = value; server.Logger = lgg; }
        }

        public static LocalLogger Logger
        {
            set { lgg = value; }
        }


        private static void log(string str)
        {
            if (lgg != null)
                lgg.Log(str);

            // Log lines also go to trace output when a debugger is attached.
            if (Debugger.IsAttached)
            {
                Trace.WriteLine(str);
            }
        }        
    }
}
