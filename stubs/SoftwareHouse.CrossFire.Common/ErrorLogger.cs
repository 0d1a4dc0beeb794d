// Stand-in for the server framework's ErrorLogger, which cannot be had here: it passes on the trace
// level updates that the server sends over ClientServerConnection.
using System;

using SoftwareHouse.CrossFire.Common.ClientInterfaceLayer;

namespace SoftwareHouse.CrossFire.Common.Core
{
    public class ErrorLogger : IDisposable
    {
        /// <summary>
        /// Raised with the assembly full name, the switch display name and the level of each trace
        /// level update.
        /// </summary>
        public event Action<string, string, int> TraceLevelUpdatedEvent;

        /// <summary>
        /// A logger made with true follows the trace level updates until it is disposed.
        /// </summary>
        public ErrorLogger(bool followTraceLevels)
        {
            if (followTraceLevels)
            {
                ClientServerConnection.TraceLevelReceived += OnTraceLevelReceived;
            }
        }

        private void OnTraceLevelReceived(string assemblyName, string switchName, int level)
        {
            Action<string, string, int> handler = TraceLevelUpdatedEvent;
            if (handler != null)
            {
                handler(assemblyName, switchName, level);
            }
        }

        public void Dispose()
        {
            ClientServerConnection.TraceLevelReceived -= OnTraceLevelReceived;
        }
    }
}
