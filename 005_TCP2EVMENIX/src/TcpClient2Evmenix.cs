/*
 * Connects a TcpClient to a host and port, sends each command as a UTF-8 XML message, and then has
 * a background thread read replies. Each chunk of received bytes is raised through OnDataReceived
 * as a StringEventArgs. The sending thread and the reader thread share the client and both write
 * LastErrorMessage. A handler must be attached before the first successful SendCmd, because only
 * then is the reader thread started.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace TCP2EVMENIX
{
    public class TcpClient2Evmenix
    {
        private const Boolean bAsXML = true;

        public String LastErrorMessage { get; set; }

        private TcpClient client;

        public String hostname;
        public Int32 portnumber;

        public TcpClient2Evmenix(String ipaddress)
        {
            client = new TcpClient();
            if (!String.IsNullOrEmpty(ipaddress))
            {
                if (ipaddress.IndexOf(':') >= 0)
                {
                    var parts = ipaddress.Split(':');
                    hostname = parts[0];
                    portnumber = Convert.ToInt32(parts[1]);
                }
                else
                {
                    portnumber = Convert.ToInt32(ipaddress);
                    hostname = "127.0.0.1";
                }
            }
        }
        ~TcpClient2Evmenix()
        { Close(); }

        public void Close()
        {
            readthread?.Abort();
            client.Close();
        }
        /// <summary>
        /// Connects only when not already connected. If Connect fails, its exception goes to the
        /// caller, and SendCmd catches it.
        /// </summary>
        public Boolean Open()
        {
            if (client != null)
            {
                if (!client.Connected)
                    client.Connect(hostname, portnumber);
                return true;
            }
            return false;
        }

        /// <summary>
        /// True means the bytes were written, not that a reply came back. Failure from a missing
        /// host, zero port, empty command or any exception returns false.
        /// </summary>
        public Boolean SendCmd(String cmd, String id = null)
        {
            try
            {
                if (!String.IsNullOrEmpty(hostname) &&
                    portnumber != 0 &&
                    !String.IsNullOrEmpty(cmd) && Open())
                {
                    XElement command = new XElement("command", cmd);
                    if (!String.IsNullOrEmpty(id))
                        command.SetAttributeValue("id", id);
                    // Produces <sydevan><IPC><command id="...">cmd</command></IPC></sydevan>, leaving
                    // out id when it is empty.
                    XElement message = new XElement("sydevan", new XElement("IPC", command));
                    NetworkStream stream = client.GetStream();

                    Byte[] data = Encoding.UTF8.GetBytes(message.ToString());
                    stream.Write(data, 0, data.Length);
                    this.StartReading(stream);
                    return true;
                }
            }
            catch (Exception ex) { LastErrorMessage = ex.ToString(); }

            return false;
        }

        /// <summary>
        /// Each length is capped at its array's length, a negative length means the whole array,
        /// and a null array counts as zero. For example, a 4-byte first with firstl 10 and a null
        /// second gives a 4-byte result.
        /// </summary>
        public static Byte[] Combine(Byte[] first, Int32 firstl, Byte[] second, Int32 secondl)
        {
            firstl = first != null
                ? firstl >= 0
                    ? Math.Min(firstl, first.Length)
                    : first.Length
                : 0;
            secondl = second != null
                ? secondl >= 0
                    ? Math.Min(secondl, second.Length)
                    : second.Length
                : 0;
            Byte[] resultarr = new Byte[firstl + secondl];
            if (firstl > 0)
                Buffer.BlockCopy(first, 0, resultarr, 0, firstl);

            if (secondl > 0)
                Buffer.BlockCopy(second, 0, resultarr, firstl, secondl);
            return resultarr;
        }

        public event EventHandler OnDataReceived;

        protected void Read()
        {
            // Close aborts this thread, and a reset connection fails the read; Mono's
            // NetworkStream.Read then throws IOException, which is kept in LastErrorMessage as
            // SendCmd does.
            try
            {
            while (client.Connected)
            {
                NetworkStream stream = client.GetStream();
                if (stream.CanRead)
                {
                    // A new buffer is sized on each pass. Each event carries whatever a single
                    // Read returned, so one message may arrive split over several events.
                    Byte[] buffer = new Byte[client.ReceiveBufferSize];
                    Int32 received = stream.Read(buffer, 0, buffer.Length);

                    if (received > 0)
                    {
                        String s = Encoding.UTF8.GetString(buffer, 0, received);
                        OnDataReceived?.Invoke(this, new StringEventArgs(s));
                    }
                    else
                        break; // EVMENIX closed the connection.
                }
            }
            }
            catch (Exception ex) { LastErrorMessage = ex.ToString(); }
        }


        private Thread readthread;
        /// <summary>
        /// Thread entry point that receives the instance as its start parameter.
        /// </summary>
        private static void Reading(Object obj)
        {
            if (obj != null)
                ((TcpClient2Evmenix)obj).Read();
        }

        /// <summary>
        /// readthread is never cleared, so each instance starts at most one reader thread.
        /// </summary>
        void StartReading(NetworkStream stream)
        {
            if (client.Connected && OnDataReceived != null)
                if (readthread == null)
                {
                    readthread = new Thread(Reading);
                    readthread.Start(this);
                }
        }
    }
}
