// Stand-in for WCF (System.ServiceModel): Mono's own does not work for this library (see README.md).
// A channel is a session with a service instance in this process; each call runs on the caller's thread.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel.Channels;

namespace System.ServiceModel.Channels
{
    public class RemoteEndpointMessageProperty
    {
        public static readonly string Name = "System.ServiceModel.Channels.RemoteEndpointMessageProperty";

        public RemoteEndpointMessageProperty(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }
}

namespace System.ServiceModel
{
    public interface IContextChannel
    {
        EndpointAddress LocalAddress { get; }
        event EventHandler Closed;
    }

    public class OperationContext
    {
        [ThreadStatic]
        static OperationContext current;
        object callback;

        internal OperationContext(IContextChannel channel, object callback, string remoteAddress)
        {
            Channel = channel;
            this.callback = callback;
            IncomingMessageProperties = new Dictionary<string, object>();
            IncomingMessageProperties[RemoteEndpointMessageProperty.Name] = new RemoteEndpointMessageProperty(remoteAddress);
        }

        public static OperationContext Current
        {
            get { return current; }
            internal set { current = value; }
        }

        public IContextChannel Channel { get; private set; }
        public Dictionary<string, object> IncomingMessageProperties { get; private set; }

        /// <summary>
        /// Returns the object that the client passed in, so the service calls the student's own
        /// instance directly; WCF instead returns a proxy that sends each call over the channel.
        /// </summary>
        public T GetCallbackChannel<T>()
        {
            return (T)callback;
        }
    }

    class Session : IContextChannel
    {
        object service;
        OperationContext context;
        bool closed;

        public Session(object service, EndpointAddress address, object callback)
        {
            this.service = service;
            LocalAddress = address;
            // the student is on this machine: it calls from the host that it dialled
            context = new OperationContext(this, callback, address.Uri.Host);
        }

        public EndpointAddress LocalAddress { get; private set; }
        public event EventHandler Closed;

        public object Invoke(MethodInfo method, object[] args)
        {
            if (closed)
                throw new CommunicationException("The session with " + LocalAddress + " is closed.");

            OperationContext previous = OperationContext.Current;
            OperationContext.Current = context;
            try
            {
                return method.Invoke(service, args);
            }
            catch (TargetInvocationException e)
            {
                // The service's own exception reaches the caller, whereas a WCF client by default
                // receives a FaultException instead.
                throw e.InnerException;
            }
            finally
            {
                OperationContext.Current = previous;
            }
        }

        public void Close()
        {
            closed = true;
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }
    }

    public class DuplexChannelFactory<T>
    {
        object callback;
        NetTcpBinding binding;
        EndpointAddress address;

        public DuplexChannelFactory(object callback, NetTcpBinding binding, EndpointAddress address)
        {
            this.callback = callback;
            this.binding = binding;
            this.address = address;
        }

        public CommunicationState State { get; private set; }
        /// <summary>
        /// Neither event is ever raised in this stub, unlike WCF, which raises Closed and Faulted
        /// when the factory closes or faults.
        /// </summary>
        public event EventHandler Closed;
        public event EventHandler Faulted;

        public T CreateChannel()
        {
            State = CommunicationState.Opened;
            return (T)new ChannelProxy(this).GetTransparentProxy();
        }

        // The channel that CreateChannel gives: its first call opens the session.
        class ChannelProxy : RealProxy
        {
            DuplexChannelFactory<T> factory;
            Session session;

            public ChannelProxy(DuplexChannelFactory<T> factory) : base(typeof(T))
            {
                this.factory = factory;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    lock (this)
                    {
                        if (session == null)
                            session = ServiceHost.Connect(factory.address, factory.binding, factory.callback);
                    }
                    object result = session.Invoke((MethodInfo)call.MethodBase, call.Args);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}
