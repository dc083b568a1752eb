/*
 * Tests TcpClient2Evmenix against a FakeEvmenix listener or a bare TcpListener. They cover the XML
 * document each command is written as, the reply raised through OnDataReceived, the reader thread
 * ending on close or reset, refused sends and connection errors, and how Combine handles lengths.
 * Two tests run TCPClientCmd.exe under mono as a child process with redirected input and output,
 * once with the command on its command line and once typed in. The last test checks that COIPC
 * reaches port 22222 and reports a failure once nothing listens there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TCP2EVMENIX;
using Xunit;

namespace Tests
{
    public class EvmenixLinkTests
    {
        /// <summary>
        /// The programs under test are looked for beside the test assembly.
        /// </summary>
        static string Exe(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        static Process Start(string args)
        {
            // The exe path is quoted so a path with spaces stays one argument; mono must be on the
            // path for the child to start.
            var psi = new ProcessStartInfo("mono", "\"" + Exe("TCPClientCmd.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(psi);
        }

        /// <summary>True when the process ended by itself in time; else it is killed.</summary>
        static bool Ended(Process p)
        {
            // Waits at most 15 seconds; a hung child is killed so it cannot outlive the test, and
            // false makes the caller's assertion fail.
            if (p.WaitForExit(15000)) return true;
            p.Kill();
            return false;
        }

        [Fact]
        public void SendCmdWritesTheDocumentAndRaisesTheReply()
        {
            using (var evm = new FakeEvmenix())
            {
                // The target is given as host:port here, while other tests pass a bare port or
                // null.
                var tcp = new TcpClient2Evmenix("127.0.0.1:" + evm.Port);
                string reply = null;
                var got = new ManualResetEvent(false);
                // The handler runs off the test thread, so the event hands the reply back to the
                // test.
                tcp.OnDataReceived += (s, e) => { reply = ((StringEventArgs)e).data; got.Set(); };
                // The ampersand must come out escaped in the XML, as docs[0] checks, and "7"
                // becomes the command's id attribute.
                Assert.True(tcp.SendCmd("MSG(\"a&b\")", "7"));
                Assert.True(got.WaitOne(5000));
                Assert.Equal("OK MSG(\"a&b\")", reply);
                Assert.True(tcp.SendCmd("HIDE"));
                var docs = evm.Documents(2);
                // Line endings are normalised, so the check holds whether the document was written
                // with CRLF or LF.
                Assert.Equal("<sydevan>\n  <IPC>\n    <command id=\"7\">MSG(\"a&amp;b\")</command>\n  </IPC>\n</sydevan>", docs[0].Replace("\r\n", "\n"));
                Assert.Equal("<sydevan>\n  <IPC>\n    <command>HIDE</command>\n  </IPC>\n</sydevan>", docs[1].Replace("\r\n", "\n"));
                tcp.Close();
            }
        }

        [Fact]
        public void ReaderEndsWhenEvmenixClosesOrResetsTheConnection()
        {
            // Runs once with an orderly close and once with an abortive reset.
            foreach (bool reset in new[] { false, true })
            {
                // Port 0 lets the system pick a free port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var tcp = new TcpClient2Evmenix("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                var got = new ManualResetEvent(false);
                tcp.OnDataReceived += (s, e) => got.Set();
                Assert.True(tcp.SendCmd("HIDE"));
                // SendCmd could connect before this accept because the connection waits in the
                // listener's backlog.
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    // Reads the sent document so that the reply follows it; its content is not
                    // checked here.
                    peer.GetStream().Read(new byte[4096], 0, 4096);
                    byte[] reply = Encoding.UTF8.GetBytes("OK HIDE");
                    peer.GetStream().Write(reply, 0, reply.Length);
                    Assert.True(got.WaitOne(5000));
                    if (reset)
                    {
                        // A linger time of zero makes Close send a reset instead of an orderly
                        // close.
                        peer.Client.LingerState = new LingerOption(true, 0);
                        peer.Client.Close();
                    }
                }
                listener.Stop();
                // The reader thread is held in a private field, so reflection fetches readthread
                // to check that it has stopped.
                var reader = (Thread)typeof(TcpClient2Evmenix).GetField("readthread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tcp);
                Assert.True(reader.Join(5000), reset ? "reset" : "closed");
                // Only the reset case must leave an IOException in LastErrorMessage; an orderly
                // close is not required to set one.
                if (reset) Assert.Contains("IOException", tcp.LastErrorMessage);
            }
        }

        [Fact]
        public void NothingIsSentWithoutCommandOrTargetAndAClosedPortGivesAMessage()
        {
            using (var evm = new FakeEvmenix())
            {
                // An empty command and a null target both give false, and the fake must then have
                // received no document at all.
                Assert.False(new TcpClient2Evmenix(evm.Port.ToString()).SendCmd(""));
                Assert.False(new TcpClient2Evmenix(null).SendCmd("HIDE"));
                Assert.Empty(evm.Documents(1, 300));
            }
            // Connecting to a port with no listener must fail and name a SocketException in
            // LastErrorMessage.
            var closed = new TcpClient2Evmenix(FakeEvmenix.FreePort().ToString());
            Assert.False(closed.SendCmd("HIDE"));
            Assert.Contains("SocketException", closed.LastErrorMessage);
        }

        [Fact]
        public void CombineCutsLengthsAndCountsNullAsEmpty()
        {
            byte[] a = { 1, 2, 3, 4 }, b = { 5, 6 };
            // A length of -1 takes all of a, and 1 takes one byte of b.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, TcpClient2Evmenix.Combine(a, -1, b, 1));
            // Lengths past the end are cut: 10 takes the 4 bytes of a and 9 the 2 of b.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, TcpClient2Evmenix.Combine(a, 10, b, 9));
            // A null array counts as empty whatever its length, so only b's bytes remain.
            Assert.Equal(new byte[] { 5, 6 }, TcpClient2Evmenix.Combine(null, 3, b, -1));
            // A length of 0 takes nothing from a and a null b adds nothing, which leaves an empty
            // array.
            Assert.Empty(TcpClient2Evmenix.Combine(a, 0, null, -1));
        }

        [Fact]
        public void ClientCmdOneShotDeliversItsCommand()
        {
            using (var evm = new FakeEvmenix())
            {
                // With the port and a command as arguments, the tool sends once and exits with 0;
                // the whole string, colon and quotes included, must arrive as one command.
                var p = Start(evm.Port + " \"WAIT(3;;\\\"hi\\\"):HIDE\"");
                Assert.True(Ended(p));
                Assert.Equal(0, p.ExitCode);
                Assert.Equal(new[] { "WAIT(3;;\"hi\"):HIDE" }, evm.Commands(1));
            }
        }

        [Fact]
        public void ClientCmdInteractivePrintsEachReplyAndEndsWhenInputStops()
        {
            using (var evm = new FakeEvmenix())
            {
                // With no arguments, the tool reads the port and then one command per line, and an
                // empty line ends it.
                var p = Start("");
                p.StandardInput.WriteLine(evm.Port);
                p.StandardInput.WriteLine("FIRST");
                p.StandardInput.WriteLine("SECOND");
                p.StandardInput.WriteLine();
                Assert.True(Ended(p));
                string output = p.StandardOutput.ReadToEnd();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("Reply: OK FIRST", output);
                Assert.Contains("Reply: OK SECOND", output);
                Assert.Equal(new[] { "FIRST", "SECOND" }, evm.Commands(2));
            }
            // Against a fake that never replies, the tool must still end by itself within the
            // wait, with exit code 0, though no empty line is written.
            using (var silent = new FakeEvmenix(reply: false))
            {
                var p = Start("");
                p.StandardInput.WriteLine(silent.Port);
                p.StandardInput.WriteLine("UNANSWERED");
                Assert.True(Ended(p));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void CoipcSendsToPort22222AndReportsWhenNothingListens()
        {
            // COIPC always targets port 22222, so the fake must take that port; the ini path is
            // passed to show that it is not used.
            using (var evm = new FakeEvmenix(22222))
            {
                Assert.True(CONETOEM.COIPC.Send("LABEL", "ignored.ini"));
                Assert.Equal(new[] { "LABEL" }, evm.Commands(1));
            }
            // With the fake disposed, nothing listens on 22222, so Send fails and keeps the error
            // message.
            Assert.False(CONETOEM.COIPC.Send("LABEL", null));
            Assert.False(string.IsNullOrEmpty(CONETOEM.COIPC.LastErrorMessage));
        }
    }
}
