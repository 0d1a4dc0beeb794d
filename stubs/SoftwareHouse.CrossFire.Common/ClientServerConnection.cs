// Stand-in for the server framework's client connection, which cannot be had here: a TCP connection
// to the host:port in the appSettings key "CrossFireServer". Each line the server sends is one trace
// level update, "assembly full name|switch display name|level".
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SoftwareHouse.CrossFire.Common.ClientInterfaceLayer
{
    public class ClientServerConnection : IDisposable
    {
        private static readonly ClientServerConnection _instance = new ClientServerConnection();
        private readonly object _lockObject = new object();
        private TcpClient _client;

        /// <summary>
        /// Raised once when the server closes the connection while HeartBeat is on.
        /// </summary>
        public static event EventHandler LostServerCommunication;

        /// <summary>
        /// Raised for each trace level update that the server sends.
        /// </summary>
        internal static event Action<string, string, int> TraceLevelReceived;

        public static ClientServerConnection Instance
        {
            get { return _instance; }
        }

        public bool HeartBeat { get; set; }

        /// <summary>
        /// Connects to the server; false when nothing answers.
        /// </summary>
        public bool ConnectToServer()
        {
            string[] server = ConfigurationManager.AppSettings["CrossFireServer"].Split(':');
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(server[0], int.Parse(server[1], CultureInfo.InvariantCulture));
            }
            catch (SocketException)
            {
                client.Close();
                return false;
            }

            lock (_lockObject)
            {
                _client = client;
            }
            new Thread(() => Receive(client)) { IsBackground = true }.Start();
            return true;
        }

        private void Receive(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] update = line.Split('|');
                    int level;
                    Action<string, string, int> handler = TraceLevelReceived;
                    if (update.Length == 3 && int.TryParse(update[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out level) && handler != null)
                    {
                        handler(update[0], update[1], level);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Dispose closed the connection under the reader.
            }

            lock (_lockObject)
            {
                if (_client != client || !HeartBeat)
                {
                    return;
                }
                _client = null;
            }
            client.Close();
            EventHandler lost = LostServerCommunication;
            if (lost != null)
            {
                lost(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Closes the connection without raising LostServerCommunication.
        /// </summary>
        public void Dispose()
        {
            TcpClient client;
            lock (_lockObject)
            {
                client = _client;
                _client = null;
            }
            if (client != null)
            {
                client.Close();
            }
        }
    }
}
