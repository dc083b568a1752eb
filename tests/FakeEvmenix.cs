using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// A listener of the tests' own on 127.0.0.1: keeps every document it receives and, unless told
    /// not to, answers each with "OK " and the command text.
    /// </summary>
    sealed class FakeEvmenix : IDisposable
    {
        readonly TcpListener listener;
        readonly List<string> documents = new List<string>();
        readonly bool reply;

        public int Port { get; }

        public FakeEvmenix(int port = 0, bool reply = true)
        {
            this.reply = reply;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            using (var f = new FakeEvmenix()) return f.Port;
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    // One connection at a time, so documents keep the order they were sent in.
                    using (TcpClient c = listener.AcceptTcpClient()) Serve(c);
                }
            }
            catch (Exception) { }
        }

        void Serve(TcpClient c)
        {
            try
            {
                var stream = c.GetStream();
                var pending = new StringBuilder();
                var buffer = new byte[4096];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, n));
                    string text = pending.ToString();
                    int end;
                    while ((end = text.IndexOf("</sydevan>")) >= 0)
                    {
                        string doc = text.Substring(0, end + 10);
                        text = text.Substring(end + 10);
                        lock (documents) documents.Add(doc);
                        if (reply)
                        {
                            byte[] r = Encoding.UTF8.GetBytes("OK " + XElement.Parse(doc).Value);
                            stream.Write(r, 0, r.Length);
                        }
                    }
                    pending.Clear().Append(text);
                }
            }
            catch (Exception) { }
        }

        /// <summary>The documents received so far, once count have come or the time is up.</summary>
        public string[] Documents(int count, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                lock (documents)
                    if (documents.Count >= count || sw.ElapsedMilliseconds > ms) return documents.ToArray();
                Thread.Sleep(20);
            }
        }

        /// <summary>The command texts received so far, once count have come or the time is up.</summary>
        public string[] Commands(int count, int ms = 5000)
        {
            return Array.ConvertAll(Documents(count, ms), d => XElement.Parse(d).Value);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
