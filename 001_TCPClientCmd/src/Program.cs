/*
 * Sends IPC commands to a TCP endpoint given as [IPAddress:]Port, either once from the command
 * line or interactively. In the loop, a static flag is cleared before each prompt and set again by
 * the reply handler; the next prompt waits up to five seconds for it, and the loop stops on
 * timeout or when SendCmd returns false.
 */
using System;
using System.Threading;
using TCP2EVMENIX;

namespace TCPClientCmd {
    class Program {
        /// <summary>
        /// Starts true so that the first prompt does not wait.
        /// </summary>
        static bool bPreviousReplied = true;
        static void Main(string[] args) {
            if (args.Length > 1) {
                var tcp = new TcpClient2Evmenix(args[0]);
                // One-shot mode subscribes no handler, so any reply is not printed.
                tcp.SendCmd(args[1], null);
            }
            else {
                Console.WriteLine("Usage: [IPAddress:]Port \"IPC command\"\r\n" + "Or enter arguments here:");
                Console.Write("Port (default=22222): ");
                var p = Console.ReadLine();
                if (string.IsNullOrEmpty(p))
                    p = "22222";
                var tcp = new TcpClient2Evmenix(p);
                 tcp.OnDataReceived += TCP_OnDataReceived;
                string cmd;
                do {
                    if (!WaitForReplied())
                        break;
                    bPreviousReplied = false;
                    Console.Write("Enter IPC command: ");
                    cmd = Console.ReadLine();
                } while (tcp.SendCmd(cmd, null));
                // Stops the reader thread, which would otherwise keep the process alive.
                tcp.Close();
            }
        }
        static bool WaitForReplied(int secs = 5) {
            var t_end = DateTime.Now + new TimeSpan(0, 0, secs);
            while (!bPreviousReplied && t_end > DateTime.Now) {
                Thread.Sleep(500);
            }
            return bPreviousReplied;
        }
        static void TCP_OnDataReceived(object sender, EventArgs e) {
            if (e is StringEventArgs sa) {
                bPreviousReplied = true;
                Console.WriteLine($"Reply: {sa.data}");
            }
        }
    }
}
