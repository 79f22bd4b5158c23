/*
 * Test SMTP server for checking the mail that the service sends: the listener binds port 0 on
 * loopback so the system picks a free port, which Port reads back. A background thread serves one
 * connection at a time, answers each command with 250 and keeps the lines between DATA and a lone
 * "." as one mail. Dispose stops the listener, which ends that thread.
 */
namespace DRAVILIN.WebService.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// An SMTP server on 127.0.0.1 that accepts every mail and keeps its text
    /// </summary>
    public sealed class SmtpListener : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> _mails = new List<string>();

        public SmtpListener()
        {
            _listener.Start();
            // Background, so this thread never keeps the test process running.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public List<string> Mails
        {
            // A copy taken under the lock, so callers can read it while the thread adds mails.
            get { lock (_mails) return new List<string>(_mails); }
        }

        private void Serve()
        {
            // Stopping the listener makes AcceptTcpClient throw, and the catch turns that into a
            // quiet end of the thread.
            try
            {
                while (true)
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 localhost");
                        // Null means the client closed the connection; QUIT ends the session with
                        // 221.
                        for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                        {
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 end with .");
                                StringBuilder mail = new StringBuilder();
                                for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                                    mail.AppendLine(line);
                                lock (_mails) _mails.Add(mail.ToString());
                            }
                            // Also answers the end of a mail, after its ".".
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
