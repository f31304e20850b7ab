/*
 * Provides test doubles for the library's teacher and student callers, plus a logger. TestTeacher
 * keeps every connect, disconnect, message and ID change in public fields. TestStudent appends
 * each command to calls as a string, in the order received. Each TestStudent takes its unique ID
 * from a shared counter, so a test can pick its own entry out of the teacher's lists with WaitFor.
 * That method polls a list under the same lock that the adders take, for up to five seconds.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CommunicationPlatform;

namespace CommunicationPlatform.Tests
{
    // The library's callers, as a teacher's and a student's program hand them in.
    class TestTeacher : IServerControl
    {
        public List<ClientEntry> connected = new List<ClientEntry>();
        public List<ClientEntry> disconnected = new List<ClientEntry>();
        public List<string> messages = new List<string>();
        public IDataOutputCallback idCallback;
        public int changedID;

        public List<MessagingPartner> ListAllowedMessagingPartners(int student_id)
        {
            // One partner per call, built from the id: 3 gives the name "Partner of 3" and the key
            // "k3".
            return new List<MessagingPartner> { new MessagingPartner { Name = "Partner of " + student_id, Key = "k" + student_id } };
        }

        public void SendMessageTo(int student_id_from, string partner_key, string message)
        {
            // Recorded as "from key message", so id 3, key "k3" and the text "see you" give "3 k3
            // see you".
            messages.Add(student_id_from + " " + partner_key + " " + message);
        }

        public void IDChanged(IDataOutputCallback callback, int id)
        {
            idCallback = callback;
            changedID = id;
        }

        /// <summary>
        /// The lock is the one WaitFor takes while polling, so adding never overlaps a search of
        /// the same list.
        /// </summary>
        public void ClientConnected(ClientEntry client)
        {
            lock (connected)
                connected.Add(client);
        }

        public void ClientDisconnected(ClientEntry client)
        {
            lock (disconnected)
                disconnected.Add(client);
        }

        public ClientEntry WaitFor(List<ClientEntry> entries, long uniqueID)
        {
            ClientEntry found = null;
            // Re-checks under the list's lock until an entry with this unique ID appears or 5000
            // ms pass. found is set inside the lambda and stays null on timeout.
            SpinWait.SpinUntil(() => { lock (entries) return (found = entries.Find(x => x.unique_id == uniqueID)) != null; }, 5000);
            return found;
        }
    }

    class TestStudent : IStudentControl
    {
        static long nextUniqueID = 1000;
        /// <summary>
        /// Interlocked.Increment keeps IDs distinct even for concurrent constructions; the first
        /// student gets 1001, the next 1002.
        /// </summary>
        public long uniqueID = Interlocked.Increment(ref nextUniqueID);
        public List<string> calls = new List<string>();
        public Dictionary<short, string> properties;
        int id, session;
        string name;

        public void Connected() { calls.Add("Connected"); }
        public void Disconnected() { calls.Add("Disconnected"); }
        public void SetMediaLibrary(string url) { calls.Add("SetMediaLibrary " + url); }
        public void OpenMediaFile(string url) { calls.Add("OpenMediaFile " + url); }
        public void Play() { calls.Add("Play"); }
        public void Pause() { calls.Add("Pause"); }
        public void Stop() { calls.Add("Stop"); }
        public void Seek(double ms) { calls.Add("Seek " + ms); }
        public void ClearMedia() { calls.Add("ClearMedia"); }
        /// <summary>
        /// The ID, name and session setters are not recorded in calls; tests check them through the
        /// getters instead.
        /// </summary>
        public void SetID(int id) { this.id = id; }
        public int GetID() { return id; }
        public long GetUniqueID() { return uniqueID; }
        public void ResetID() { id = 0; }
        public string GetName() { return name; }
        public void SetName(string name) { this.name = name; }
        public void SetSession(int id) { session = id; }
        public int GetSession() { return session; }
        public void LockPlaybackControls(bool toLock) { calls.Add("LockPlaybackControls " + toLock); }

        public void StartScreenReceiving(string ip, string senderip, int mode, Dictionary<short, string> properties)
        {
            calls.Add("StartScreenReceiving " + ip + " " + senderip + " " + mode);
            // Keeps the dictionary it was handed so that a test can inspect its entries after the
            // call.
            this.properties = properties;
        }

        public void StartScreenSending(string ip, Dictionary<short, string> properties) { calls.Add("StartScreenSending " + ip); }
        public void StopScreenSending(string ip) { calls.Add("StopScreenSending " + ip); }
        public void StopScreenReceiving() { calls.Add("StopScreenReceiving"); }
        public void LockUnlockPC(bool yes) { calls.Add("LockUnlockPC " + yes); }
        /// <summary>
        /// The only command that returns data; it is not recorded in calls.
        /// </summary>
        public Bitmap GetThumbnail(int x = 96, int y = 60) { return new Bitmap(x, y); }
        public void SendMessage(string msg, bool instant) { calls.Add("SendMessage " + msg + " " + instant); }
        public void LaunchFile(string filename, string filepath) { calls.Add("LaunchFile " + filename + " " + filepath); }
    }

    class TestLogger : LocalLogger
    {
        public List<string> lines = new List<string>();

        public void Log(string str)
        {
            lock (lines)
                lines.Add(str);
        }
    }
}
