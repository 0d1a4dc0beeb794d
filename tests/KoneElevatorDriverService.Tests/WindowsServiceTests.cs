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
    }
}
