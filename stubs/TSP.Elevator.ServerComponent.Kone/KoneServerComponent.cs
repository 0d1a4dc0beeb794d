// Stand-in for the Kone elevator driver: the real one drives the elevator system, a device that
// cannot be had here. It only traces its start and stop through its TraceSwitch.
using System.Diagnostics;

namespace TSP.Elevator.ServerComponent.Kone
{
    public class KoneServerComponent : SoftwareHouse.CrossFire.Common.Core.ServerComponent
    {
        private static readonly KoneServerComponent _instance = new KoneServerComponent();
        private static TraceSwitch _traceSwitch = new TraceSwitch("KoneServerComponent", "Kone elevator driver");

        public static KoneServerComponent Instance
        {
            get { return _instance; }
        }

        public override void Connect()
        {
            Trace.WriteLineIf(_traceSwitch.TraceInfo, "KoneServerComponent.Connect");
        }

        public override void Shutdown()
        {
            Trace.WriteLineIf(_traceSwitch.TraceInfo, "KoneServerComponent.Shutdown");
        }
    }
}
