/*
 * Defines the operations a server can invoke on a connected client over a duplex WCF channel, and
 * relays each one to a local IStudentControl. The server calls through its callback channel, and
 * WCF dispatches the call to a CallbackImpl instance. That instance forwards it unchanged to its
 * student field and returns that object's result. Every operation is request-reply, so the
 * server's call blocks until the student method returns or the binding times out. Connected and
 * Disconnected sit outside the contract; Client raises them locally when a connection opens, fails
 * or closes.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Drawing;

namespace CommunicationPlatform
{
    // The Dual Communication ContractInterface
    [ServiceContract(Namespace = "CommunicationPlatform", SessionMode = SessionMode.Allowed, CallbackContract = typeof(IDataOutputCallback))]
    public interface IDataOutputCallback
    {
        // the methods that the client must implement (callback)
        [OperationContract(IsOneWay = false)]
        void SetMediaLibrary(string url);
        /// <summary>
        /// Because these operations are not one-way, an exception thrown on the client reaches the
        /// calling server as a fault instead of being lost.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void OpenMediaFile(string url);
        [OperationContract(IsOneWay = false)]
        void Play();
        [OperationContract(IsOneWay = false)]
        void Pause();
        [OperationContract(IsOneWay = false)]
        void Stop();
        [OperationContract(IsOneWay = false)]
        void Seek(double ms);
        [OperationContract(IsOneWay = false)]
        void ClearMedia();
        [OperationContract(IsOneWay = false)]
        void SetID(int id);
        [OperationContract(IsOneWay = false)]
        void ResetID();
        [OperationContract(IsOneWay = false)]
        int GetID();
        /// <summary>
        /// The server's background query thread calls this after each handshake to fill
        /// ClientEntry.unique_id.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        long GetUniqueID();
        [OperationContract(IsOneWay = false)]
        string GetName();
        [OperationContract(IsOneWay = false)]
        void SetName(string name);
        [OperationContract(IsOneWay = false)]
        void SetSession(int id);
        [OperationContract(IsOneWay = false)]
        int GetSession();
        [OperationContract(IsOneWay = false)]
        void LockPlaybackControls(bool toLock);
        /// <summary>
        /// The properties dictionary is serialized with the call, and its keys and values are
        /// passed through untouched.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void StartScreenReceiving(string ip, string senderip, int mode, Dictionary<short, string> properties);
        [OperationContract(IsOneWay = false)]
        void StartScreenSending(string ip, Dictionary<short, string> properties);
        [OperationContract(IsOneWay = false)]
        void StopScreenSending(string ip);
        [OperationContract(IsOneWay = false)]
        void StopScreenReceiving();
        [OperationContract(IsOneWay = false)]
        void LockUnlockPC(bool yes);
        /// <summary>
        /// The defaults apply where the call is written: a caller on this interface that omits the
        /// sizes sends 96 and 60.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        Bitmap GetThumbnail(int x = 96, int y = 60);
        [OperationContract(IsOneWay = false)]
        void SendMessage(string msg, bool instant);
        [OperationContract(IsOneWay = false)]
        void LaunchFile(string filename, string filepath);
    }

    /// <summary>
    /// Multiple concurrency with no synchronization context means WCF may run several callbacks at
    /// once on its own worker threads rather than a UI thread. The IStudentControl behind this
    /// class therefore has to tolerate concurrent calls and marshal to any UI itself.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class CallbackImpl : IDataOutputCallback
    {
        /// <summary>
        /// This must be assigned before the channel is opened, because every member below
        /// dereferences it without a null check.
        /// </summary>
        public IStudentControl student;

        /// <summary>
        /// This is not a contract operation; Client calls it after a successful handshake.
        /// </summary>
        public void Connected()
        {
            student.Connected();
        }

        /// <summary>
        /// This is not a contract operation; Client calls it when its channel factory closes or
        /// when InvokeService fails.
        /// </summary>
        public void Disconnected()
        {
            student.Disconnected();
        }

        public void SetMediaLibrary(string url)
        {
            student.SetMediaLibrary(url);
        }

        public void OpenMediaFile(string url)
        {
            student.OpenMediaFile(url);
        }

        public void Play()
        {
            student.Play();
        }

        public void Pause()
        {
            student.Pause();
        }


        public void Stop()
        {
            student.Stop();
        }

        public void Seek(double ms)
        {
            student.Seek(ms);
        }

        public void ClearMedia()
        {
            student.ClearMedia();
        }

        public void SetID(int id)
        {
            student.SetID(id);

        }

        public void ResetID()
        {
            student.ResetID();
        }

        public int GetID()
        {
            return student.GetID();
        }

        public long GetUniqueID()
        {
            return student.GetUniqueID();
        }

        public string GetName()
        {
            return student.GetName();
        }

        public void SetName(string name)
        {
            student.SetName(name);
        }

        public void SetSession(int id)
        {
            student.SetSession(id);
        }

        public int GetSession()
        {
            return student.GetSession();
        }

        public void LockPlaybackControls(bool toLock)
        {
            student.LockPlaybackControls(toLock); 
        }

        public void StartScreenReceiving(string ip, string senderip, int mode, Dictionary<short, string> properties)
        {
            student.StartScreenReceiving(ip, senderip, mode, properties);
        }

        public void StartScreenSending(string ip, Dictionary<short, string> properties)
        {
            student.StartScreenSending(ip, properties);
        }

        public void StopScreenSending(string ip)
        {
            student.StopScreenSending(ip);
        }

        public void StopScreenReceiving()
        {
            student.StopScreenReceiving();
        }


        public void LockUnlockPC(bool yes)
        {
            student.LockUnlockPC(yes);
        }

        /// <summary>
        /// Returns the bitmap produced by the student, with the size arguments forwarded exactly as
        /// received.
        /// </summary>
        public Bitmap GetThumbnail(int x = 96, int y = 60)
        {
            return student.GetThumbnail(x, y);
        }

        public void SendMessage(string msg, bool instant)
        {
            student.SendMessage(msg, instant);
        }

        public void LaunchFile(string filename, string filepath)
        {
            student.LaunchFile(filename, filepath);
        }
    }
}
