/*
 * Contains xUnit tests that drive the real static Server and Client in one process. The
 * constructor builds a fresh teacher, student, callback and logger for each test and installs the
 * logger on both sides. Each test starts a server under its own room name, and Dispose stops it
 * afterwards. The Connect helper starts, discovers, joins index 0 and then waits for the teacher
 * to see this student's unique ID. The tests cover discovery, joining by index or address,
 * commands in both directions, disconnection on Stop, and the failure paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CommunicationPlatform.Tests
{
    // Server and Client are static: every test runs in this one collection, starting and stopping its own server.
    [Collection("Classroom")]
    public class ClassroomTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new student with a new
        /// unique ID and cannot match an entry left by an earlier test.
        /// </summary>
        TestTeacher teacher = new TestTeacher();
        TestStudent student = new TestStudent();
        CallbackImpl callback = new CallbackImpl();
        TestLogger logger = new TestLogger();

        public ClassroomTests()
        {
            callback.student = student;
            Server.Logger = logger;
            Client.Logger = logger;
        }

        public void Dispose()
        {
            // Runs after every test, including failed ones, so the next test starts with no server
            // open.
            Server.Stop();
        }

        ClientEntry Connect(string classroom)
        {
            Server.Start(teacher, classroom);
            Assert.True(Client.FindService());
            Assert.True(Client.InvokeService(0, callback));
            // A true result from InvokeService is not taken as enough; the helper also waits up to
            // 5 s for the teacher's ClientConnected carrying this student's unique ID.
            ClientEntry entry = teacher.WaitFor(teacher.connected, student.uniqueID);
            Assert.NotNull(entry);
            return entry;
        }

        [Fact]
        public void StudentFindsTheStartedClassroom()
        {
            Server.Start(teacher, "Room101");

            Assert.True(Client.FindService());
            Assert.Equal(new List<string> { "Room101" }, Client.Classrooms);
            Assert.NotEmpty(Client.Endpoints);
            // Every address found for the room ends in its name.
            Assert.All(Client.Endpoints, x => Assert.EndsWith("/Room101", x));
        }

        [Fact]
        public void StudentConnectsByIndex()
        {
            ClientEntry entry = Connect("Room102");

            Assert.Equal(new List<string> { "Connected" }, student.calls);
            Assert.True(Client.Connected);
            // The teacher holds the very CallbackImpl handed to InvokeService.
            Assert.Same(callback, entry.callback);
            // my_ip is the host of the endpoint dialled, and remote_ip is expected to be the same
            // host.
            Assert.Equal(new Uri(Client.Endpoints[0]).Host, entry.my_ip);
            Assert.Equal(entry.my_ip, entry.remote_ip);
            Assert.Contains(entry, Server.Clients);
        }

        [Fact]
        public void StudentConnectsByAddressThatFindServiceListed()
        {
            Server.Start(teacher, "Room103");
            Assert.True(Client.FindService());

            Assert.True(Client.InvokeServiceByAddress(Client.Endpoints[0], callback));
            ClientEntry entry = teacher.WaitFor(teacher.connected, student.uniqueID);
            Assert.NotNull(entry);
            Assert.Contains(entry, Server.Clients);
        }

        [Fact]
        public void TeacherCommandsReachTheStudent()
        {
            IDataOutputCallback pupil = Connect("Room104").callback;
            // Clears the "Connected" entry left by joining, so the assertion below lists only
            // these commands.
            student.calls.Clear();

            pupil.SetMediaLibrary("media/lessons");
            pupil.Seek(1500.5);
            pupil.LockPlaybackControls(true);
            pupil.StartScreenReceiving("teacher", "sender", 2, new Dictionary<short, string> { { 1, "quality=80" } });
            pupil.LockUnlockPC(false);
            pupil.SendMessage("Hello class", true);
            pupil.LaunchFile("task.pdf", "files/task.pdf");
            Assert.Equal(new List<string> {
                "SetMediaLibrary media/lessons", "Seek 1500.5", "LockPlaybackControls True",
                "StartScreenReceiving teacher sender 2", "LockUnlockPC False", "SendMessage Hello class True",
                "LaunchFile task.pdf files/task.pdf" }, student.calls);
            // The dictionary arrives with its entry for key 1 intact.
            Assert.Equal("quality=80", student.properties[1]);

            pupil.SetName("Anna");
            pupil.SetID(7);
            Assert.Equal("Anna", pupil.GetName());
            Assert.Equal(7, pupil.GetID());
            // The unique ID comes from TestStudent's counter, not from anything the teacher set.
            Assert.Equal(student.uniqueID, pupil.GetUniqueID());

            Bitmap thumbnail = pupil.GetThumbnail(32, 20);
            // The explicit 32 and 20 replace the 96x60 defaults.
            Assert.Equal(new Size(32, 20), thumbnail.Size);
        }

        [Fact]
        public void StudentReportsItsIDChange()
        {
            Connect("Room105");

            Client.Server.IDChanged(12);

            Assert.Equal(12, teacher.changedID);
            // The callback reported with the ID change is the one given at connect, so the teacher
            // can tell which student changed.
            Assert.Same(callback, teacher.idCallback);
        }

        [Fact]
        public void StudentMessagesThroughTheTeacher()
        {
            Connect("Room106");

            List<MessagingPartner> partners = Client.Server.ListAllowedMessagingPartners(3);
            Client.Server.SendMessageTo(3, partners[0].Key, "see you");

            Assert.Equal("Partner of 3", Assert.Single(partners).Name);
            Assert.Equal(new List<string> { "3 k3 see you" }, teacher.messages);
        }

        [Fact]
        public void StoppedServerDisconnectsTheStudent()
        {
            ClientEntry entry = Connect("Room107");
            Assert.True(Client.Ping());
            // Reads the private static field server and that session's idQueryThread before Stop,
            // so the thread can be checked after Stop; renaming either field makes GetField return
            // null and breaks this test.
            object session = typeof(Server).GetField("server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Thread idQuery = (Thread)typeof(ServerWCallbackImpl).GetField("idQueryThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);

            Server.Stop();

            Assert.Same(entry, teacher.WaitFor(teacher.disconnected, student.uniqueID));
            // The message is shown when Join times out after 5000 ms.
            Assert.True(idQuery.Join(5000), "the session's ID query thread ends with it");
            Assert.False(Client.Ping());
            Assert.False(Client.Connected);
        }

        [Fact]
        public void InvokeServiceAfterStopTellsTheStudentDisconnected()
        {
            Connect("Room108");
            Server.Stop();

            Assert.False(Client.InvokeService(0, callback));
            // Only the last call is checked, because the earlier "Connected" stays in the list.
            Assert.Equal("Disconnected", student.calls[student.calls.Count - 1]);
        }

        [Fact]
        public void NothingIsFoundWithoutAServer()
        {
            // No server is started here, so this test relies on every other test's Dispose having
            // stopped its server.
            Assert.False(Client.FindService());
        }

        [Fact]
        public void AddressNobodyServesIsRefused()
        {
            Server.Start(teacher, "Room109");

            // Nothing serves port 9999, so joining fails; the failure is expected to be logged
            // with a line starting "Connection Failed".
            Assert.False(Client.InvokeServiceByAddress("net.tcp://localhost:9999/Room109", callback));
            Assert.Contains(logger.lines, x => x.StartsWith("Connection Failed"));
        }

        [Fact]
        public void IndexPastTheListTakesTheFirstClassroom()
        {
            Server.Start(teacher, "Room110");
            Assert.True(Client.FindService());

            // NumberOfEndpoints is one past the last valid index, yet the join is expected to land
            // on the first classroom.
            Assert.True(Client.InvokeService(Client.NumberOfEndpoints, callback));
            Assert.NotNull(teacher.WaitFor(teacher.connected, student.uniqueID));
        }
    }
}
