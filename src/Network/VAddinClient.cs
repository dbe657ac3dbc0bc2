using System.IO;
using System.Net;
using System.Net.Sockets;
using Visualize.CommandCenter;

namespace Visualize.Network
{
    /// <summary>
    /// Singleton that connects to the visualization tool on first use and sends it commands; the
    /// same connection is handed to VAddinServer, which reads the tool's requests from it.
    /// </summary>
    class VAddinClient
    {
        // Instance of the singleton
        private static VAddinClient clientInstance;

        /// <summary>
        /// Set by the form when it starts the server thread, cleared by the server when the link
        /// drops.
        /// </summary>
        private static bool divaIsConnected = false;

        // Socket information
        private IPAddress _addr = IPAddress.Parse("127.0.0.1");
        private int _port = 5566;

        private TcpClient _client;
        private StreamWriter _writer;
        private bool _cisConnect = false;

        public bool CisConnect
        {
            get { return _cisConnect; }
        }

        public static bool DivaIsConnected
        {
            get { return divaIsConnected; }
            set { divaIsConnected = value; }
        }

        /// <summary>
        /// Connects to the tool; a refused connection leaves this client unconnected.
        /// </summary>
        protected VAddinClient()
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(_addr, _port);
                VAddinServer.ServerInstance.StartServer(_client);
                _writer = new StreamWriter(_client.GetStream());
                _cisConnect = true;
            }
            catch (SocketException)
            {
                _cisConnect = false;
            }
        }

        public static VAddinClient ClientInstance
        {
            get
            {
                if (clientInstance == null)
                {
                    clientInstance = new VAddinClient();
                }
                return clientInstance;
            }
        }

        /// <summary>
        /// Reset this instance, so that the next use connects again
        /// </summary>
        public void Reset()
        {
            clientInstance = null;
        }

        /// <summary>
        /// Close connection and reset instance
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (_writer != null) _writer.Close();
                if (_client != null) _client.Close();
            }
            catch (IOException)
            {
            }
            clientInstance = null;
        }

        /// <summary>
        /// Tells the tool which variable the user typed
        /// </summary>
        public void SendVisualizeCmd()
        {
            Send(XdivaTag.VISUALIZE + " " + VisualizeForm.VFormInstance.UserInputVarName + " <ENDLINE>");
        }

        /// <summary>
        /// Tells the tool that the program stepped and is still paused
        /// </summary>
        public void SendUpdateCmd()
        {
            Send(XdivaTag.UPDATE + " <ENDLINE>");
        }

        private void Send(string message)
        {
            _writer.Write(message);
            _writer.Flush();
        }
    }
}
