// Stand-in for EVMENIX's IPC port, which can't be had here: listens on 127.0.0.1 at the port given
// as argument (default 22222), takes any number of connections, splits each connection's stream
// into <sydevan>…</sydevan> documents, prints each command and answers "OK <command text>".
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Evmenix
{
    static class Program
    {
        const string EndTag = "</sydevan>";

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 22222;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("EVMENIX stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    var pending = new StringBuilder();
                    byte[] buffer = new byte[4096];
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        pending.Append(Encoding.UTF8.GetString(buffer, 0, n));
                        string text = pending.ToString();
                        int end;
                        while ((end = text.IndexOf(EndTag, StringComparison.Ordinal)) >= 0)
                        {
                            string doc = text.Substring(0, end + EndTag.Length);
                            text = text.Substring(end + EndTag.Length);
                            string reply = Handle(doc);
                            byte[] data = Encoding.UTF8.GetBytes(reply);
                            stream.Write(data, 0, data.Length);
                        }
                        pending.Clear().Append(text);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection ended: " + e.Message);
            }
        }

        static string Handle(string doc)
        {
            try
            {
                XElement command = XElement.Parse(doc.Trim()).Element("IPC").Element("command");
                string id = (string)command.Attribute("id");
                Console.WriteLine(id != null ? "command id=" + id + ": " + command.Value : "command: " + command.Value);
                Console.Out.Flush();
                return "OK " + command.Value;
            }
            catch (Exception e)
            {
                Console.WriteLine("bad document: " + e.Message);
                return "ERROR " + e.Message;
            }
        }
    }
}
