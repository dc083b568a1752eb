// Stand-in for the SELCO OSI saw software's TCP output, which can't be had here: listens on
// 127.0.0.1:12122, sends a fresh random challenge as 8 hex digits, drops a client whose answer is
// not the challenge XORed with 0xFEEDC0DE in lowercase hex, then sends each non-empty line of the
// frames file given as argument (default frames.txt beside this program) as one STX line ETX
// frame, and keeps the connection open until the client closes it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelcoOsi
{
    static class Program
    {
        static void Main(string[] args)
        {
            string frames = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frames.txt");
            var listener = new TcpListener(IPAddress.Loopback, 12122);
            listener.Start();
            Console.WriteLine("SELCO OSI stand-in listening on 127.0.0.1:12122, frames from " + frames);
            var random = new Random();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), (uint)random.Next() ^ ((uint)random.Next(4) << 30), frames);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Connection ended: " + e.Message);
                    }
                }
            }
        }

        static void Serve(NetworkStream stream, uint challenge, string frames)
        {
            byte[] data = Encoding.ASCII.GetBytes(challenge.ToString("X8"));
            stream.Write(data, 0, data.Length);
            byte[] buffer = new byte[64];
            int n = stream.Read(buffer, 0, buffer.Length);
            string answer = Encoding.ASCII.GetString(buffer, 0, n);
            if (answer != (challenge ^ 0xFEEDC0DE).ToString("x"))
            {
                Console.WriteLine("Wrong answer " + answer + ", client dropped");
                return;
            }
            Console.WriteLine("Client authenticated");
            foreach (string line in File.ReadAllLines(frames))
            {
                if (line.Length == 0) continue;
                data = Encoding.UTF8.GetBytes("\x02" + line + "\x03");
                stream.Write(data, 0, data.Length);
                Console.WriteLine("sent " + line);
                Thread.Sleep(300);
            }
            // Waits until the client closes the connection.
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
        }
    }
}
