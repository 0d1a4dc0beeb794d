/*
 * Tests of WindowsService that drive its private members by reflection, the way its timer, its
 * host and the connection would. The helper Connected starts a TcpListener on loopback at the port
 * of the CrossFireServer setting, runs the service's connect callback and hands the accepted
 * socket to a test. That socket acts as the server: closing it ends the service's receive loop,
 * and writing lines to it sends trace level updates. Each test that connects calls OnStop before
 * the listener side closes, so that close is not taken for a lost server.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

using TSP.Elevator.ServerComponent.Kone;
using Xunit;

namespace KoneElevatorDriverService.Tests
{
    /// <summary>
    /// The jobs of WindowsService, each reached as the service reaches it, against a TcpListener on
    /// localhost that stands in for the server. One class, so that the tests, which share the single
    /// connection, do not run in parallel.
    /// </summary>
    public class WindowsServiceTests
    {
        /// <summary>
        /// Private instance members, which is all these tests read or call on WindowsService and
        /// ServiceBase.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Upper bound on each wait for work done on the connection's background receive thread, so
        /// a failing test ends instead of hanging.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

        private static object Field(WindowsService service, string name)
        {
            // GetField returns null for an unknown name, so a renamed field fails here with a
            // NullReferenceException.
            return typeof(WindowsService).GetField(name, Private).GetValue(service);
        }

        /// <summary>
        /// Runs the connect timer's callback once, as OnStart's timer would.
        /// </summary>
        private static void ConnectToServer(WindowsService service)
        {
            // Gives _commTimer an inert timer whose callback does nothing before the callback
            // runs.
            typeof(WindowsService).GetField("_commTimer", Private).SetValue(service, new Timer(state => { }));
            // The single null argument is the timer callback's state object.
            typeof(WindowsService).GetMethod("ConnectToServer", Private).Invoke(service, new object[] { null });
        }

        private static void OnStop(WindowsService service)
        {
            typeof(WindowsService).GetMethod("OnStop", Private).Invoke(service, null);
        }

        /// <summary>
        /// Listens on the port of the CrossFireServer setting, connects the service to it and runs
        /// the test with the listener's side of the connection.
        /// </summary>
        private static void Connected(WindowsService service, Action<TcpClient> test)
        {
            // Only the port is read; the listener binds to loopback, whatever host the setting
            // names.
            int port = int.Parse(ConfigurationManager.AppSettings["CrossFireServer"].Split(':')[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            // The listener starts before the connect attempt; otherwise the service finds nothing
            // answering.
            listener.Start();
            try
            {
                ConnectToServer(service);
                // The connection is already queued by the time this runs, because ConnectToServer
                // above finishes synchronously; AcceptTcpClient only takes it from the backlog.
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    test(server);
                }
            }
            finally
            {
                // Runs even when an assertion inside the test throws, freeing the port for the
                // next test.
                listener.Stop();
            }
        }

        [Fact]
        public void ConnectToServer_StartsDriverOnlyOnceServerAnswers()
        {
            WindowsService service = new WindowsService();
            ConnectToServer(service);
            // No listener yet, so the connect attempt fails and the driver must still be unset.
            Assert.False((bool)Field(service, "_loaded"));
            Assert.Null(Field(service, "_driverInstance"));

            Connected(service, server =>
            {
                Assert.True((bool)Field(service, "_loaded"));
                Assert.Same(KoneServerComponent.Instance, Field(service, "_driverInstance"));
                OnStop(service);
            });
        }

        [Fact]
        public void LostServerCommunication_StopsService()
        {
            WindowsService service = new WindowsService();
            Connected(service, server =>
            {
                server.Close();
                // The driver is cleared on the receive thread after it reads end of stream, so
                // this polls rather than checking once.
                Assert.True(SpinWait.SpinUntil(() => Field(service, "_driverInstance") == null, Bound));
            });

            // Under mono-service, Stop asks the host through this event, and the host runs OnStop.
            WindowsService hosted = new WindowsService();
            ManualResetEvent hostStop = new ManualResetEvent(false);
            // Replaces ServiceBase's stop event with one the test can wait on.
            typeof(ServiceBase).GetField("stop_event", Private).SetValue(hosted, hostStop);
            Connected(hosted, server =>
            {
                server.Close();
                // The event being set shows Stop went through the host; the test then plays the
                // host and runs OnStop.
                Assert.True(hostStop.WaitOne(Bound));
                OnStop(hosted);
            });
        }

        [Fact]
        public void OnStop_ShutsDriverDownAndClosesConnection()
        {
            WindowsService service = new WindowsService();
            Connected(service, server =>
            {
                OnStop(service);
                Assert.Null(Field(service, "_driverInstance"));
                // Without a timeout, a read on a connection the service left open would block
                // forever; with it, the read throws after Bound.
                server.ReceiveTimeout = (int)Bound.TotalMilliseconds;
                // A read returning 0 bytes means the service closed its end.
                Assert.Equal(0, server.GetStream().Read(new byte[1], 0, 1));
            });
        }

        /// <summary>
        /// Notes when the trace level handler traces an exception.
        /// </summary>
        private sealed class HandlerTrace : TraceListener
        {
            public readonly ManualResetEventSlim Traced = new ManualResetEventSlim();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                // Any other trace output is ignored.
                if (message.StartsWith("KoneElevatorDriverWindowsService.TraceSwitchEventHandler got exception as "))
                {
                    Traced.Set();
                }
            }
        }

        [Fact]
        public void TraceLevelLine_SetsDriverSwitchOfDriverAssemblyOnly()
        {
            TraceSwitch driverSwitch = (TraceSwitch)typeof(KoneServerComponent).GetField("_traceSwitch", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Matches the update format "assembly full name|switch display name|level", with the
            // level appended per line.
            string driverLine = typeof(KoneServerComponent).Assembly.FullName + "|" + driverSwitch.DisplayName + "|";
            HandlerTrace handlerTrace = new HandlerTrace();
            // Trace.Listeners is process-wide, so the listener is removed in finally.
            Trace.Listeners.Add(handlerTrace);
            try
            {
                WindowsService service = new WindowsService();
                Connected(service, server =>
                {
                    StreamWriter writer = new StreamWriter(server.GetStream()) { AutoFlush = true };
                    writer.WriteLine(driverLine + "4");
                    // Level 4 is TraceLevel.Verbose.
                    Assert.True(SpinWait.SpinUntil(() => driverSwitch.Level == TraceLevel.Verbose, Bound));

                    // Another assembly's line is ignored; level 9 is traced and ignored.
                    writer.WriteLine(typeof(WindowsService).Assembly.FullName + "|" + driverSwitch.DisplayName + "|1");
                    writer.WriteLine(driverLine + "9");
                    // Lines are handled in order on one receive thread, so once the level 9
                    // exception is traced, the line for the other assembly has been handled too.
                    Assert.True(handlerTrace.Traced.Wait(Bound));
                    // Still Verbose, not Error (1), so the other assembly's line left the driver
                    // switch alone.
                    Assert.Equal(TraceLevel.Verbose, driverSwitch.Level);
                    OnStop(service);
                });
            }
            finally
            {
                Trace.Listeners.Remove(handlerTrace);
            }
        }

        [Fact]
        public void UnhandledException_IsWrittenToApplicationLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Points the event log at a new empty folder, so the Application log holds only this
            // entry and Single below can succeed.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                Exception exception = new InvalidOperationException("outer failure", new ArgumentException("inner failure"));
                new WindowsService().UnhandledExceptionEventHandler(null, new UnhandledExceptionEventArgs(exception, false));

                EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Single();
                Assert.Equal("KoneElevator.Server", entry.Source);
                Assert.Equal(EventLogEntryType.Error, entry.EntryType);
                int outer = entry.Message.IndexOf("type=System.InvalidOperationException\r\n\r\nmessage=outer failure");
                int inner = entry.Message.IndexOf("type=System.ArgumentException\r\n\r\nmessage=inner failure");
                // The outer exception's type and message must come before the inner one's; the
                // message is shown when this fails.
                Assert.True(outer >= 0 && inner > outer, entry.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                // Deletes the folder and the log files written under it.
                Directory.Delete(folder, true);
            }
        }
    }
}
