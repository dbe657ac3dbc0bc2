using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Visualize.Network;
using Visualize.Stubs;
using Xunit;

namespace Visualize.Tests
{
    /// <summary>
    /// Plays the visualization tool on 127.0.0.1:5566 and starts the add-in through the stand-in
    /// host on a session file, as a user would.
    /// </summary>
    sealed class Tool : IDisposable
    {
        private TcpListener _listener = new TcpListener(IPAddress.Loopback, 5566);
        private TcpClient _conn;

        public StandInDTE Dte;
        public VisualizeForm Form;

        private string _session;

        public Tool(string session = "session.txt", bool listening = true)
        {
            if (listening) _listener.Start();
            _session = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, session);
            Command();
        }

        /// <summary>
        /// The host runs the add-in's command, which opens the dialog.
        /// </summary>
        public VisualizeForm Command()
        {
            Dte = Host.Start(_session);
            return Form = VisualizeForm.VFormInstance;
        }

        public void Listen()
        {
            _listener.Start();
        }

        /// <summary>
        /// Types the name in the dialog and clicks Confirm; returns the caption of the message box
        /// that it showed, or null.
        /// </summary>
        public string Confirm(string name)
        {
            bool clicked = false;
            Task<string> box = CloseMessageBox(() => clicked);
            Form.Controls.Find("txtbox_inuptVarName", true)[0].Text = name;
            Click("btn_confirm");
            clicked = true;
            return box.Result;
        }

        /// <summary>
        /// Confirms the name and returns what the tool then receives.
        /// </summary>
        public string Visualize(string name)
        {
            Assert.Null(Confirm(name));
            Accept();
            return Read();
        }

        public void Click(string button)
        {
            ((Button)Form.Controls.Find(button, true)[0]).PerformClick();
        }

        public void Accept()
        {
            if (_conn == null)
            {
                Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(5000), "the add-in did not connect");
                _conn = accept.Result;
            }
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            _conn.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string Ask(string line)
        {
            Send(line);
            return Read();
        }

        /// <summary>
        /// What arrives until the end mark, or within a second when nothing more comes.
        /// </summary>
        public string Read(string end = "<ENDLINE>")
        {
            StringBuilder text = new StringBuilder();
            while (!text.ToString().EndsWith(end) && _conn.Client.Poll(1000000, SelectMode.SelectRead))
            {
                byte[] buffer = new byte[4096];
                int count = _conn.GetStream().Read(buffer, 0, buffer.Length);
                if (count == 0) break;
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return text.ToString();
        }

        /// <summary>
        /// Closes the tool's side of the link and waits until the add-in has closed its own.
        /// </summary>
        public bool Drop()
        {
            _conn.Close();
            _conn = null;
            return SpinWait.SpinUntil(() => !VAddinClient.DivaIsConnected, 2000);
        }

        /// <summary>
        /// Closes the first message box that shows, from another thread as its user would, until
        /// stop holds or five seconds pass; gives its caption, or null.
        /// </summary>
        public static Task<string> CloseMessageBox(Func<bool> stop = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            return Task.Run(() =>
            {
                while (!(stop ?? (() => watch.ElapsedMilliseconds > 5000))())
                {
                    Form box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => !(f is VisualizeForm));
                    if (box != null)
                    {
                        string caption = box.Text;
                        box.Invoke(new Action(box.Close));
                        return caption;
                    }
                    Thread.Sleep(20);
                }
                return null;
            });
        }

        public void Dispose()
        {
            // A message box that a failing test left open would hold the server loop for good.
            int looks = 0;
            CloseMessageBox(() => looks++ > 0).Wait();
            if (_conn != null) Drop();
            _listener.Stop();
            // A link that the tool never accepted is closed as a drop would.
            VAddinClient.ClientInstance.CloseConnection();
            VAddinClient.DivaIsConnected = false;
            VisualizeForm.VFormInstance.Reset();
            Form.Dispose();
        }
    }
}
