/*
 * Runs the add-in side of a line-based text protocol with xDiva over one TCP client. StartServer
 * wraps the connection's stream in a reader and a writer, and WaitForConnection then reads lines
 * and passes each one to CommandHandler until "<OVER>" arrives, a version check fails or a read
 * fails. CommandHandler picks a branch by the line's prefix, queries VisualizeForm.VFormInstance
 * or the debugger, and writes a reply of space-separated XdivaTag markers that ends in "<ENDLINE>"
 * instead of a newline. The one instance is reached through ServerInstance, and closing the
 * connection clears it so the next access builds a fresh one.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Visualize.CommandCenter;
using Visualize.DebuggingInfo;

namespace Visualize.Network
{
    class VAddinServer
    {
        // Instance of the singleton
        private static VAddinServer serverInstance;

        // Socket information
        private IPAddress _addr = IPAddress.Parse("127.0.0.1");
        // Check version
        private double cmdVersion = 1.0;

        private TcpClient _client;
        private Stream _stream;
        private StreamReader _reader;
        private StreamWriter _writer;

        /// <summary>
        /// Read right after each RetrieveVarInfo call to build the ask and show replies, so a reply
        /// carries whatever this one shared record holds at that moment.
        /// </summary>
        private DebugInfo _theDebugInfo = new DebugInfo();

        /// <summary>
        /// Static, so it outlives any single instance; "&lt;sync_start&gt;" sets it,
        /// "&lt;sync_end&gt;" clears it, and while it is set, step, next and continue notifications
        /// are dropped.
        /// </summary>
        private static bool divaSocketSyncLocked = false;

        public DebugInfo TheDebugInfo
        {
            get { return _theDebugInfo; }
            set { _theDebugInfo = value; }
        }

        public static bool DivaSocketSyncLocked
        {
            get { return divaSocketSyncLocked; }
            set { divaSocketSyncLocked = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected VAddinServer() { }

        /// <summary>
        /// Sets up the streams for the given client connection
        /// </summary>
        public void StartServer(TcpClient client)
        {
            if (client == null) return;

            // Any failure is swallowed, so fields assigned before the throw keep their new values
            // and the rest keep their old ones.
            try
            {
                _client = client;

                _stream = _client.GetStream();
                _reader = new StreamReader(_stream);
                // The reader and the writer share one network stream, and writes are buffered, so
                // each reply below calls Flush to actually send it.
                _writer = new StreamWriter(_stream);
            }
            catch
            {
            }
        }

        public static VAddinServer ServerInstance
        {
            get
            {
                // The first access at startup or after a reset returns an instance with no client
                // attached until StartServer is called.
                if (serverInstance == null)
                {
                    serverInstance = new VAddinServer();
                }
                return serverInstance;
            }
        }

        /// <summary>
        /// Reset this instance
        /// </summary>
        public void Reset()
        {
            // Only drops the static reference; this object's client and streams stay open.
            serverInstance = null;
        }

        /// <summary>
        /// Reads and handles messages from xDiva
        /// </summary>
        public void WaitForConnection()
        {
            string receivedMsg = "";
            while (receivedMsg != "<OVER>")
            {
                if (_client != null)
                {
                    try
                    {
                        // ReadLine returns null at end of stream, so StartsWith throws and the
                        // outer catch ends the loop.
                        receivedMsg = _reader.ReadLine();

                        if (receivedMsg.StartsWith("<ver>"))
                        {
                            // The version text follows the five-character "<ver>" prefix, e.g.
                            // "<ver>1.0" parses to 1.0 whatever the host's culture.
                            double xDivaCmdVersion = Convert.ToDouble(receivedMsg.Substring(5), CultureInfo.InvariantCulture);
                            // Both "<ver>1.0" and "<ver>1" parse to 1.0 and match; any other
                            // number counts as a mismatch.
                            if (xDivaCmdVersion == cmdVersion)
                            {
                                // A matching version gets no reply, and the loop waits for the
                                // next line.
                                continue;
                            }
                            else if (xDivaCmdVersion > cmdVersion)
                            {
                                MessageBox.Show("The plugin is out of date,please update your plugin");
                            }
                            else
                            {
                                MessageBox.Show("xDiva is out of date,please update your xDiva");
                            }
                            // On any mismatch the tool is told once, and the loop then ends and
                            // closes this connection.
                            _writer.Write("software is out of date");
                            _writer.Flush();

                            break;
                        }

                        // A command that throws is skipped and the session goes on; for example, a
                        // bare "ask" makes Substring(4) run past its three characters.
                        try
                        {
                            this.CommandHandler(receivedMsg);
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            // Close Connection
            this.CloseConnection();
            // Ending this session also closes the client-side connection and marks xDiva as
            // disconnected.
            VAddinClient.ClientInstance.CloseConnection();

            VAddinClient.DivaIsConnected = false;
        }

        /// <summary>
        /// CMD handler
        /// </summary>
        /// <param name="receivedMsg">received message</param>
        private void CommandHandler(string receivedMsg)
        {
            // Prefixes are tested in the order below and the first match wins; a line that matches
            // none of them gets no reply.
            string outMessage = "";

            if (receivedMsg.StartsWith("ask"))
            {
                // Skips the command word and one separator character, so "ask list" yields "list".
                string theVarName = receivedMsg.Substring("ask".Length + 1);
                VisualizeForm.VFormInstance.RetrieveVarInfo(theVarName);

                // An empty type is reported in a message box and no reply is written for this
                // request.
                if (_theDebugInfo.VarType == "")
                {
                    MessageBox.Show("ERROR!! Can't Find " + _theDebugInfo.VarName + "'s Type");
                    return;
                }

                // The reply looks like "<VARNAME> x <VARTYPE> int <ADDR> none <ENDLINE>", with
                // single spaces between fields.
                outMessage = XdivaTag.VARNAME + " " + _theDebugInfo.VarName + " ";
                outMessage += XdivaTag.VARTYPE + " " + _theDebugInfo.VarType + " ";
                outMessage += XdivaTag.ADDR + " none " + "<ENDLINE>";

                _writer.Write(outMessage);
                _writer.Flush();

                return;
            }

            if (receivedMsg.StartsWith("show"))
            {
                string theVarName = receivedMsg.Substring("show".Length + 1);
                VisualizeForm.VFormInstance.RetrieveVarInfo(theVarName);

                // Unlike ask, this sends the value without checking the type first.
                outMessage = XdivaTag.VARNAME + " " + _theDebugInfo.VarName + " ";
                outMessage += XdivaTag.VALUE + " " + _theDebugInfo.VarValue + " ";
                outMessage += "<ENDLINE>";

                _writer.Write(outMessage);
                _writer.Flush();

                return;
            }

            if (receivedMsg.StartsWith("struct"))
            {
                // The class name goes back exactly as received, followed by whatever
                // GetMembersInfo returns after the ATTQUN marker.
                string theClassName = receivedMsg.Substring("struct".Length + 1);

                outMessage = XdivaTag.CLASSNAME + " " + theClassName + " ";
                outMessage += XdivaTag.ATTQUN + " ";
                outMessage += VisualizeForm.VFormInstance.GetMembersInfo(theClassName);
                outMessage += "<ENDLINE>";

                _writer.Write(outMessage);
                _writer.Flush();

                return;
            }

            if (receivedMsg.StartsWith("<STEP>") || receivedMsg.StartsWith("<NEXT>") ||
                receivedMsg.StartsWith("<CONT>"))
            {

                // While xDiva holds the sync lock these notifications are ignored; no reply is
                // sent in either case, and the whole line, prefix included, is handed on.
                if (!divaSocketSyncLocked)
                {
                    VisualizeForm.VFormInstance.ShiftCurrentExeLocation(receivedMsg);
                }

                return;
            }

            if (receivedMsg.StartsWith("scope"))
            {
                string theVarName = receivedMsg.Substring("scope".Length + 1);

                outMessage = XdivaTag.VARNAME + " " + theVarName + " ";
                outMessage += XdivaTag.VALUE + " ";
                // The scope result is placed in the VALUE field of the reply.
                outMessage += VisualizeForm.VFormInstance.ScopeHandler(theVarName) + " ";
                outMessage += "<ENDLINE>";

                _writer.Write(outMessage);
                _writer.Flush();

                return;
            }

            // These three markers are accepted without action or reply; "<OVER>" also ends the
            // read loop in WaitForConnection.
            if (receivedMsg.StartsWith("<start>"))
            {
                return;
            }

            if (receivedMsg.StartsWith("<end>"))
            {
                return;
            }

            if (receivedMsg.StartsWith("<OVER>"))
            {
                return;
            }

            if (receivedMsg.StartsWith("<sync_start>"))
            {
                divaSocketSyncLocked = true;

                return;
            }

            if (receivedMsg.StartsWith("<sync_end>"))
            {
                divaSocketSyncLocked = false;

                return;
            }

            if (receivedMsg.StartsWith("dangling"))
            {
                // Turns the dotted path into a dereference expression, so "dangling node.next"
                // becomes "*node->next".
                string theVarName = receivedMsg.Substring("dangling".Length + 1);
                theVarName = theVarName.Replace(".", "->");
                theVarName = "*" + theVarName;

                // The debugger evaluates the expression with auto-expand rules on and a timeout of
                // -1.
                EnvDTE.Expression resultExp = VisualizeForm.VFormInstance.GetDTE2().Debugger.GetExpression(theVarName, true, -1);

                if (resultExp.IsValidValue)
                {
                    theVarName = "1 ";
                }
                else
                {
                    theVarName = "0 ";
                }
                theVarName += "<ENDLINE>";

                // The reply is "1 <ENDLINE>" when the dereference evaluates to a valid value and
                // "0 <ENDLINE>" otherwise.
                _writer.Write(theVarName);
                _writer.Flush();

                return;
            }
        }

        /// <summary>
        /// Close connection and reset instance
        /// </summary>
        private void CloseConnection()
        {
            // Closes the client, stream, reader and writer in that order; an IOException skips the
            // remaining closes, but the instance is still cleared.
            try
            {
                if (_client != null) _client.Close();
                if (_stream != null) _stream.Close();
                if (_reader != null) _reader.Close();
                if (_writer != null) _writer.Close();
                serverInstance = null;
            }
            catch (System.IO.IOException)
            {
                serverInstance = null;
            }
        }
    }
}
