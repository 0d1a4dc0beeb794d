using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using KoneElevatorDriverService;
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
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

        private static int Port
        {
            get { return int.Parse(ConfigurationManager.AppSettings["CrossFireServer"].Split(':')[1]); }
        }

        private static object Field(WindowsService service, string name)
        {
            return typeof(WindowsService).GetField(name, Private).GetValue(service);
        }

        /// <summary>
        /// Runs the connect timer's callback once, as OnStart's timer would.
        /// </summary>
        private static void ConnectToServer(WindowsService service)
        {
            typeof(WindowsService).GetField("_commTimer", Private).SetValue(service, new Timer(state => { }));
            typeof(WindowsService).GetMethod("ConnectToServer", Private).Invoke(service, new object[] { null });
        }

        private static void OnStop(WindowsService service)
        {
            typeof(WindowsService).GetMethod("OnStop", Private).Invoke(service, null);
        }

        private static WindowsService Connected(TcpListener listener, out TcpClient server)
        {
            WindowsService service = new WindowsService();
            ConnectToServer(service);
            server = listener.AcceptTcpClient();
            return service;
        }

        [Fact]
        public void ConnectToServer_StartsDriverOnlyOnceServerAnswers()
        {
            WindowsService service = new WindowsService();
            ConnectToServer(service);
            Assert.False((bool)Field(service, "_loaded"));
            Assert.Null(Field(service, "_driverInstance"));

            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            try
            {
                ConnectToServer(service);
                using (listener.AcceptTcpClient())
                {
                    Assert.True((bool)Field(service, "_loaded"));
                    Assert.Same(KoneServerComponent.Instance, Field(service, "_driverInstance"));
                    OnStop(service);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void LostServerCommunication_StopsService()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            try
            {
                TcpClient server;
                WindowsService service = Connected(listener, out server);
                server.Close();
                Assert.True(SpinWait.SpinUntil(() => Field(service, "_driverInstance") == null, Bound));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void OnStop_ShutsDriverDownAndClosesConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            try
            {
                TcpClient server;
                WindowsService service = Connected(listener, out server);
                using (server)
                {
                    OnStop(service);
                    Assert.Null(Field(service, "_driverInstance"));
                    server.ReceiveTimeout = (int)Bound.TotalMilliseconds;
                    Assert.Equal(0, server.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                listener.Stop();
            }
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
            string driver = typeof(KoneServerComponent).Assembly.FullName + "|" + driverSwitch.DisplayName + "|";
            HandlerTrace handlerTrace = new HandlerTrace();
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Trace.Listeners.Add(handlerTrace);
            try
            {
                TcpClient server;
                WindowsService service = Connected(listener, out server);
                using (server)
                {
                    StreamWriter writer = new StreamWriter(server.GetStream()) { AutoFlush = true };
                    writer.WriteLine(driver + "4");
                    Assert.True(SpinWait.SpinUntil(() => driverSwitch.Level == TraceLevel.Verbose, Bound));

                    // Another assembly's line is ignored; level 9 is traced and ignored.
                    writer.WriteLine(typeof(WindowsService).Assembly.FullName + "|" + driverSwitch.DisplayName + "|1");
                    writer.WriteLine(driver + "9");
                    Assert.True(handlerTrace.Traced.Wait(Bound));
                    Assert.Equal(TraceLevel.Verbose, driverSwitch.Level);
                    OnStop(service);
                }
            }
            finally
            {
                Trace.Listeners.Remove(handlerTrace);
                listener.Stop();
            }
        }

        [Fact]
        public void UnhandledException_IsWrittenToApplicationLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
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
                Assert.True(outer >= 0 && inner > outer, entry.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
