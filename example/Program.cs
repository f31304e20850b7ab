/*
 * Runs a teacher's server and one student's client in a single process so that calls can be
 * watched going both ways. Main starts the server for a classroom named by the first argument. The
 * client then discovers and joins that classroom, and Main waits up to five seconds for the
 * teacher's ClientConnected. After that, the teacher drives the student through the stored
 * callback, and the student reaches the teacher through Client.Server. Teacher and Student only
 * print what they receive, so the console shows the order in which each call arrived. Main returns
 * 1 if no student connects in time, and 0 after stopping the server and pinging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CommunicationPlatform;

namespace Example
{
    // Both callers of the library in one process: a teacher's program and one student's program.
    class ConsoleLogger : LocalLogger
    {
        public void Log(string str)
        {
            Console.WriteLine("    log: " + str);
        }
    }

    /// <summary>
    /// Receives the server's notifications; ClientConnected is the hand-off point that gives Main
    /// the student's entry and releases its wait.
    /// </summary>
    class Teacher : IServerControl
    {
        public ClientEntry student;
        /// <summary>
        /// Starts unsignalled; Main blocks on it with a 5000 ms timeout, so a student that never
        /// connects ends the run instead of hanging it.
        /// </summary>
        public ManualResetEvent connected = new ManualResetEvent(false);

        /// <summary>
        /// Gives the same two partners, in the same order, for every student id. Main relies on
        /// that order, because its partners[1] is "group1".
        /// </summary>
        public List<MessagingPartner> ListAllowedMessagingPartners(int student_id)
        {
            List<MessagingPartner> partners = new List<MessagingPartner>();
            partners.Add(new MessagingPartner { Name = "Teacher", Key = "teacher" });
            partners.Add(new MessagingPartner { Name = "Group 1", Key = "group1" });
            return partners;
        }

        public void SendMessageTo(int student_id_from, string partner_key, string message)
        {
            Console.WriteLine("  teacher: student " + student_id_from + " sends to " + partner_key + ": " + message);
        }

        public void IDChanged(IDataOutputCallback callback, int id)
        {
            Console.WriteLine("  teacher: student " + callback.GetName() + " changed its ID to " + id);
        }

        public void ClientConnected(ClientEntry client)
        {
            Console.WriteLine("  teacher: student " + client.unique_id + " connected from " + client.remote_ip + " to " + client.my_ip);
            // Only the latest client is kept; with the single student here, it is the one Main
            // commands.
            student = client;
            connected.Set();
        }

        public void ClientDisconnected(ClientEntry client)
        {
            Console.WriteLine("  teacher: student " + client.unique_id + " disconnected");
        }
    }

    /// <summary>
    /// Prints every command it gets and stores id, name and session, so that the teacher's getters
    /// read back whatever the teacher set.
    /// </summary>
    class Student : IStudentControl
    {
        int id, session;
        string name = "";

        void print(string str)
        {
            Console.WriteLine("  student: " + str);
        }

        public void Connected() { print("Connected"); }
        public void Disconnected() { print("Disconnected"); }
        public void SetMediaLibrary(string url) { print("SetMediaLibrary " + url); }
        public void OpenMediaFile(string url) { print("OpenMediaFile " + url); }
        public void Play() { print("Play"); }
        public void Pause() { print("Pause"); }
        public void Stop() { print("Stop"); }
        public void Seek(double ms) { print("Seek " + ms); }
        public void ClearMedia() { print("ClearMedia"); }
        public void SetID(int id) { print("SetID " + id); this.id = id; }
        public int GetID() { return id; }
        /// <summary>
        /// Every call reports the fixed unique ID 4711.
        /// </summary>
        public long GetUniqueID() { return 4711; }
        public void ResetID() { print("ResetID"); id = 0; }
        public string GetName() { return name; }
        public void SetName(string name) { print("SetName " + name); this.name = name; }
        public void SetSession(int id) { print("SetSession " + id); session = id; }
        public int GetSession() { return session; }
        public void LockPlaybackControls(bool toLock) { print("LockPlaybackControls " + toLock); }

        public void StartScreenReceiving(string ip, string senderip, int mode, Dictionary<short, string> properties)
        {
            print("StartScreenReceiving " + ip + " from " + senderip + " mode " + mode + ", " + properties.Count + " properties");
        }

        public void StartScreenSending(string ip, Dictionary<short, string> properties)
        {
            print("StartScreenSending to " + ip + ", " + properties.Count + " properties");
        }

        public void StopScreenSending(string ip) { print("StopScreenSending " + ip); }
        public void StopScreenReceiving() { print("StopScreenReceiving"); }
        public void LockUnlockPC(bool yes) { print("LockUnlockPC " + yes); }

        /// <summary>
        /// Main calls this without arguments, so the teacher sees the defaults, 96x60.
        /// </summary>
        public Bitmap GetThumbnail(int x = 96, int y = 60)
        {
            print("GetThumbnail " + x + "x" + y);
            return new Bitmap(x, y);
        }

        public void SendMessage(string msg, bool instant) { print("SendMessage " + msg + (instant ? " (instant)" : "")); }
        public void LaunchFile(string filename, string filepath) { print("LaunchFile " + filename + " " + filepath); }
    }

    class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the classroom is named "Classroom".
            string classroom = args.Length > 0 ? args[0] : "Classroom";
            ConsoleLogger logger = new ConsoleLogger();
            // The same logger goes to both static sides before any Server or Client call, so their
            // log lines all appear prefixed "log:".
            Server.Logger = logger;
            Client.Logger = logger;
            Teacher teacher = new Teacher();

            Console.WriteLine("Server.Start: " + classroom);
            Server.Start(teacher, classroom);

            Console.WriteLine("Client.FindService: " + Client.FindService() + ", classrooms: " + string.Join(", ", Client.Classrooms));

            CallbackImpl callback = new CallbackImpl();
            callback.student = new Student();
            // Index 0 picks the first endpoint that FindService listed on the previous line; the
            // order matters, since without a search there is nothing to index.
            Console.WriteLine("Client.InvokeService(0): " + Client.InvokeService(0, callback));

            Console.WriteLine("Waiting for ClientConnected...");
            // If nothing sets the event within 5000 ms, the server is stopped before exiting with
            // 1.
            if (!teacher.connected.WaitOne(5000))
            {
                Console.WriteLine("No student connected.");
                Server.Stop();
                return 1;
            }

            // Every call on this object reaches Student's method of the same name, which prints
            // it.
            IDataOutputCallback student = teacher.student.callback;
            Console.WriteLine("Teacher sets the student's name and ID:");
            student.SetName("Anna");
            student.SetID(7);
            Console.WriteLine("Teacher reads them back: " + student.GetName() + ", " + student.GetID());
            Console.WriteLine("Teacher sets a media library:");
            student.SetMediaLibrary("media/lessons");
            Console.WriteLine("Teacher opens a media file:");
            student.OpenMediaFile("media/lessons/lesson1.mp4");
            Console.WriteLine("Teacher plays:");
            student.Play();
            Console.WriteLine("Teacher seeks:");
            student.Seek(1500);
            Console.WriteLine("Teacher pauses:");
            student.Pause();
            Console.WriteLine("Teacher locks the playback controls:");
            student.LockPlaybackControls(true);
            Console.WriteLine("Teacher starts screen sending:");
            Dictionary<short, string> properties = new Dictionary<short, string>();
            properties.Add(1, "quality=80");
            // my_ip, the address the student dialled, serves as the target for screen sending and
            // for stopping it.
            student.StartScreenSending(teacher.student.my_ip, properties);
            Console.WriteLine("Teacher stops screen sending:");
            student.StopScreenSending(teacher.student.my_ip);
            Bitmap thumbnail = student.GetThumbnail();
            Console.WriteLine("Teacher got a thumbnail of " + thumbnail.Width + "x" + thumbnail.Height);
            Console.WriteLine("Teacher sends a message:");
            student.SendMessage("Welcome to " + classroom, true);

            Console.WriteLine("Student reports its ID:");
            // The other direction: the student calls the teacher, passing 7 to match the ID the
            // teacher set above.
            Client.Server.IDChanged(7);
            List<MessagingPartner> partners = Client.Server.ListAllowedMessagingPartners(7);
            Console.WriteLine("Student may message: " + string.Join(", ", partners.ConvertAll(x => x.Name + " (" + x.Key + ")")));
            // partners[1] is the second entry of Teacher's list, "group1"; a list with fewer than
            // two entries would throw here.
            Console.WriteLine("Student sends a message to " + partners[1].Key + ":");
            Client.Server.SendMessageTo(7, partners[1].Key, "Hello group");

            Console.WriteLine("Server.Stop:");
            Server.Stop();
            // Ping runs after Stop, so it shows whether the client can still reach a server; the
            // tests expect false at this point.
            Console.WriteLine("Client.Ping: " + Client.Ping());
            return 0;
        }
    }
}
