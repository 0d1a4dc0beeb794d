/*
 * Hosts the Kone elevator driver as a Windows service that runs only while the
 * CrossFireServerComponentFramework service is running. OnStart checks for that service and then
 * starts two timers: one retries the client-server connection every second, and the other rechecks
 * the framework service every 20 seconds. Once the connection succeeds, the retry timer is
 * disposed and StartProcess creates the logger and connects the driver. OnStart, both timer
 * callbacks, StartProcess and OnStop all take the same lock. A failed driver connect, a lost
 * server connection, a stopped framework service or an unhandled exception calls Stop, and OnStop
 * then tears everything down.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using SoftwareHouse.CrossFire.Common.ClientInterfaceLayer;
using SoftwareHouse.CrossFire.Common.Core;
using TSP.Elevator.ServerComponent.Kone;

namespace KoneElevatorDriverService
{
    public partial class WindowsService : ServiceBase
    {
        /// <summary>
        /// Serialises OnStart, the timer callbacks, StartProcess and OnStop. StartProcess takes it
        /// again while ConnectToServer already holds it on the same thread, which Monitor locks
        /// allow.
        /// </summary>
        private object _lockObject = new object();
        private ErrorLogger _traceLogger;
        /// <summary>
        /// Set only after the driver's Connect returns. ConnectToServer checks it so that a tick
        /// arriving after a successful start does nothing.
        /// </summary>
        private bool _loaded;
        private Timer _commTimer;
        private Timer _checkServiceTimer;

        ServerComponent _driverInstance;

        public WindowsService()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
            lock (_lockObject)
            {
                try
                {
                    NameValueCollection appSettings = ConfigurationManager.AppSettings;

                    // Only the value "1" for the key "LaunchDebugger" attaches a debugger, and
                    // both comparisons are case-sensitive. The loop stops at that key whatever its
                    // value.
                    if (appSettings != null && appSettings.Count > 0)
                    {
                        foreach (string key in appSettings.AllKeys)
                        {
                            if (key.Equals("LaunchDebugger"))
                            {
                                if (appSettings[key].Equals("1"))
                                {
                                    Debugger.Launch();
                                }
                                break;
                            }
                        }
                    }

                    bool crossFireServiceActive = false;

                    // The framework service counts as active only in the Running state.
                    // StartPending or any other status makes the service stop itself at once.
                    foreach (ServiceController sc in ServiceController.GetServices())
                    {
                        if (sc.ServiceName == "CrossFireServerComponentFramework" && sc.Status == ServiceControllerStatus.Running)
                        {
                            crossFireServiceActive = true;
                            break;
                        }
                    }

                    if (crossFireServiceActive)
                    {
                        // A due time of 0 fires both callbacks immediately on pool threads. They
                        // block on the lock until OnStart releases it.
                        _commTimer = new Timer(ConnectToServer, null, 0, 1000);
                        _checkServiceTimer = new Timer(CheckServer, null, 0, 20000);
                    }
                    else
                    {
                        Stop();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.OnStart got exception as " + e.Message);
                }
            }
        }

        /// <summary>
        /// Raised by the logger. It acts only when the event's assembly name equals the full name
        /// of the driver's concrete type's assembly. It scans the static fields declared on that
        /// type itself, not inherited ones, and reads each TraceSwitch field. Any switch whose
        /// DisplayName matches gets the level cast to TraceLevel, so for example 4 becomes Verbose.
        /// Before the driver exists it does nothing.
        /// </summary>
        private void TraceSwitchEventHandler(string assemblyName, string switchName, int level)
        {
            try
            {
                if (_driverInstance != null)
                {
                    Type driverType = _driverInstance.GetType();
                    if (driverType.Assembly.FullName == assemblyName)
                    {
                        const BindingFlags scanBindingFlags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.GetField;
                        const BindingFlags invokeBindingFlags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField;
                        foreach (FieldInfo field in driverType.GetFields(scanBindingFlags))
                        {
                            if (field.FieldType == typeof(TraceSwitch))
                            {
                                TraceSwitch traceSwitch = (TraceSwitch)driverType.InvokeMember(field.Name, invokeBindingFlags, null, null, null);
                                if (traceSwitch != null && traceSwitch.DisplayName == switchName)
                                {
                                    traceSwitch.Level = (TraceLevel)level;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.TraceSwitchEventHandler got exception as " + e.Message);
            }
        }

        private void ConnectToServer(object state)
        {
            lock (_lockObject)
            {
                try
                {
                    // Once _loaded is true, no connection is attempted. If ConnectToServer returns
                    // false, nothing changes and the timer tries again a second later.
                    if (!_loaded && ClientServerConnection.Instance.ConnectToServer())
                    {
                        ClientServerConnection.Instance.HeartBeat = true;
                        ClientServerConnection.LostServerCommunication += ClientServerConnection_LostServerCommunication;
                        // Stops further retries. The field is not cleared, so OnStop disposes this
                        // timer again, which a Timer tolerates.
                        _commTimer.Dispose();
                        StartProcess();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.ConnectToServer got exception as " + e.Message);
                }
            }
        }

        private void CheckServer(object state)
        {
            lock (_lockObject)
            {
                try
                {
                    bool foundCrossFireServiceNotRunning = false;

                    // Only the first service with this name is checked. If no service by that name
                    // is found, the flag stays false and this service keeps running.
                    foreach (ServiceController sc in ServiceController.GetServices())
                    {
                        if (sc.ServiceName == "CrossFireServerComponentFramework")
                        {
                            if (sc.Status != ServiceControllerStatus.Running)
                            {
                                foundCrossFireServiceNotRunning = true;
                            }
                            break;
                        }
                    }

                    if (foundCrossFireServiceNotRunning)
                    {
                        Stop();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.CheckServer got exception as " + e.Message);
                }
            }
        }

        private void ClientServerConnection_LostServerCommunication(object sender, EventArgs e)
        {
            // Stops the service, which runs the teardown in OnStop.
            Stop();
        }



        protected override void OnStop()
        {
            // One try block covers every step, so an exception in one step skips the steps after
            // it. Driver shutdown comes before the client-server connection is disposed.
            lock (_lockObject)
            {
                try
                {
                    if (_traceLogger != null)
                    {
                        _traceLogger.Dispose();
                    }

                    if (_commTimer != null)
                    {
                        _commTimer.Dispose();
                        _commTimer = null;
                    }

                    if (_checkServiceTimer != null)
                    {
                        _checkServiceTimer.Dispose();
                        _checkServiceTimer = null;
                    }

                    if (_driverInstance != null)
                    {
                        _driverInstance.Shutdown();
                        _driverInstance = null;
                    }

                    ClientServerConnection.Instance.Dispose();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.OnStop got exception as " + e.Message);
                }
            }
        }

        private void StartProcess()
        {
            lock (_lockObject)
            {
                try
                {
                    // The trace-level handler is attached before the driver is assigned. Until
                    // then it ignores events because _driverInstance is null.
                    _traceLogger = new ErrorLogger(true);
                    _traceLogger.TraceLevelUpdatedEvent += TraceSwitchEventHandler;
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionEventHandler);
                    // The singleton driver is stored as its ServerComponent base type.
                    // TraceSwitchEventHandler reflects over its concrete type.
                    _driverInstance = KoneServerComponent.Instance;

                    _driverInstance.Connect();
                    // This is set only after Connect returns. If Connect throws, the flag stays
                    // false and the service is stopped.
                    _loaded = true;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("KoneElevatorDriverWindowsService.StartProcess got exception as " + e.Message);
                    // On failure _loaded stays false and the whole service stops rather than
                    // running without a driver.
                    Stop();
                }
            }
        }

        /// <summary>
        /// Builds one Error entry in the Application event log under the source
        /// "KoneElevator.Server". The text starts with the app id stored in the AppDomain data
        /// ".appId", if there is one. It then walks the InnerException chain from the outermost
        /// exception inward and adds each exception's type, message and stack trace. After writing
        /// the entry it stops the service.
        /// </summary>
        public void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            string source = "KoneElevator.Server";

            StringBuilder error = new StringBuilder("\r\n\r\nUnhandledException logged by UnhandledExceptionModule.dll:\r\n\r\nappId=");

            string appId = (string)AppDomain.CurrentDomain.GetData(".appId");
            if (appId != null)
                error.Append(appId);

            Exception exception = (Exception)e.ExceptionObject;

            while (exception != null)
            {
                error.AppendFormat("\r\n\r\ntype={0}\r\n\r\nmessage={1}\r\n\r\nstack=\r\n{2}\r\n\r\n",
                    exception.GetType().FullName, exception.Message, exception.StackTrace);

                exception = exception.InnerException;
            }

            EventLog log = new EventLog("Application", ".", source);

            // The source is created if it is missing, before WriteEntry uses it.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");

            log.WriteEntry(error.ToString(), EventLogEntryType.Error);

            Stop();
        }



        /// <summary>
        /// Disposes the designer's component container when called from Dispose(), then lets
        /// ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
