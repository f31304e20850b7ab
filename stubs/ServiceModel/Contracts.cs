// Stand-in for WCF (System.ServiceModel): Mono's own does not work for this library (see README.md).
// The attributes, enums, binding and addresses that src/ compiles against; they carry no behaviour of their own.
using System;

namespace System.ServiceModel
{
    public enum SessionMode
    {
        Allowed
    }

    public enum ConcurrencyMode
    {
        Multiple
    }

    public enum SecurityMode
    {
        None,
        Transport
    }

    /// <summary>
    /// WCF also has Closing, Closed and Faulted states; this stub has only these three, so no state
    /// can report a closed or faulted factory.
    /// </summary>
    public enum CommunicationState
    {
        Created,
        Opening,
        Opened
    }

    public class ServiceContractAttribute : Attribute
    {
        public string Namespace { get; set; }
        public SessionMode SessionMode { get; set; }
        public Type CallbackContract { get; set; }
    }

    public class OperationContractAttribute : Attribute
    {
        public bool IsOneWay { get; set; }
    }

    public class ServiceBehaviorAttribute : Attribute
    {
        public ConcurrencyMode ConcurrencyMode { get; set; }
        public bool UseSynchronizationContext { get; set; }
    }

    public class CallbackBehaviorAttribute : Attribute
    {
        public ConcurrencyMode ConcurrencyMode { get; set; }
        public bool UseSynchronizationContext { get; set; }
    }

    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class EndpointNotFoundException : CommunicationException
    {
        public EndpointNotFoundException(string message) : base(message)
        {
        }
    }

    public class NetTcpSecurity
    {
        public SecurityMode Mode { get; set; }
    }

    public class NetTcpBinding
    {
        public NetTcpBinding() : this(SecurityMode.Transport)
        {
        }

        public NetTcpBinding(SecurityMode securityMode)
        {
            Security = new NetTcpSecurity();
            Security.Mode = securityMode;
        }

        public NetTcpSecurity Security { get; private set; }
        /// <summary>
        /// The timeouts are stored but never read by these stubs, whereas WCF enforces them.
        /// </summary>
        public TimeSpan OpenTimeout { get; set; }
        public TimeSpan CloseTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; private set; }

        public override string ToString()
        {
            return Uri.ToString();
        }
    }
}
