/*
 * Tests for FormSelcoOSITCP, driven through replay files instead of a live connection. Each test
 * writes a template and a log of frames into a fresh working directory and sets the static
 * inputfile. It then constructs the window, which replays the frames during construction, and
 * reads the text of its first control. A FakeEvmenix on port 22222 collects the label commands the
 * window sends. Static state, the working directory and fixed ports are shared, so these tests
 * depend on the assembly-wide setting that runs tests one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SelcoOSITCP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the window as Program does, in a folder of its own, with a listener of the tests'
    /// own on EVMENIX's port taking the commands. Runs under Xvfb.
    /// </summary>
    public class SelcoFormTests : IDisposable
    {
        /// <summary>
        /// Seven placeholders separated by '|', so each label arrives as one compact line whose
        /// fields the tests can compare directly.
        /// </summary>
        const string Compact = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";
        readonly string oldDir = Environment.CurrentDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder for
        /// mcotemplate.txt, replay.txt and the window's OSITCP_*.txt log.
        /// </summary>
        public SelcoFormTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // Restoring the directory and clearing inputfile keeps a window built by a later test
            // from replaying this test's file.
            Environment.CurrentDirectory = oldDir;
            FormSelcoOSITCP.inputfile = null;
        }

        /// <summary>Replays the frames as a log of the window's own; gives the window's text.</summary>
        static string Replay(string template, params string[] frames)
        {
            // A null template leaves mcotemplate.txt as it is, or absent, so the window's default
            // can be tested.
            if (template != null) File.WriteAllText("mcotemplate.txt", template);
            // Every frame is wrapped in the same "time <STX>frame<ETX>" line form as the window's
            // own log, which is why that log can be replayed as well.
            File.WriteAllLines("replay.txt", frames.Select(f => "10:00:00 <STX>" + f + "<ETX>"));
            FormSelcoOSITCP.inputfile = "replay.txt";
            using (var form = new FormSelcoOSITCP())
                return form.Controls[0].Text;
        }

        static string[] Labels(FakeEvmenix evm, int count)
        {
            // Waits for count + 1 commands and drops the first one received, keeping only the
            // labels.
            return evm.Commands(count + 1).Skip(1).ToArray();
        }

        [Fact]
        public void ReplayedLogSendsOneLabelPerPieceAndTheWindowsLogReplaysTheSame()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                // Sizes are divided by 100, so 280000 shows as 2800 and 30000 as 300. A side equal
                // to the cutting length (2800) gets a '!'. The EP frame yields two labels of
                // quantity 2, with the IDs "P1;A1" and "P2" taken from the ES frame, and the ER
                // piece carries 1 in the fifth field.
                string text = Replay(Compact, "SO;1", "AD;1;0;0;0;280000", "SP;1;0;0;PGM1", "EP;2;2;50000;70000;280000",
                    "ES;1;2;P1;A1;P2;", "ER;1;1;30000;120000", "FP;1;0;0;PGM1");
                var expected = new[] { "2|2800!|500|PGM1|0|P1;A1|280000", "2|2800!|700|PGM1|0|P2|280000", "1|1200|300|PGM1|1||280000" };
                Assert.Equal(expected, Labels(evm, 3));
                Assert.Contains("<STX>SP;1;0;0;PGM1<ETX>Start PGM1", text);
                Assert.Contains("<STX>FP;1;0;0;PGM1<ETX>Finish PGM1", text);
                Assert.StartsWith("SelcoOSITCP\tVersion: ", text);
                Assert.DoesNotContain("01/01/2000", text.Split('\n')[0]);

                // Exactly one log file of the window's own must exist.
                string log = Directory.GetFiles(".", "OSITCP_*.txt").Single();
                File.Copy(log, "again.txt");
                FormSelcoOSITCP.inputfile = "again.txt";
                new FormSelcoOSITCP().Dispose();
                // The first run brought 1 + 3 commands and the replayed log brings 1 + 3 more.
                // Taking 8 and skipping 5 leaves the second run's three labels.
                Assert.Equal(expected, evm.Commands(8).Skip(5).ToArray());
            }
        }

        [Fact]
        public void TheSideEqualToTheCuttingLengthIsMarkedLengthFirst()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                Replay(Compact, "AD;1;0;0;0;250000", "SP;1;0;0;P", "ER;1;1;250000;90000", "ER;1;1;250000;250000", "ER;1;1;12345;67800", "AD;1");
                // Worked cases for a cutting length of 250000: a 2500 side is marked with '!', and
                // 12345 keeps its decimals as 123.45.
                Assert.Equal(new[] { "1|900|2500!|P|1||250000", "1|2500!|2500|P|1||250000", "1|678|123.45|P|1||250000" }, Labels(evm, 3));
            }
        }

        [Fact]
        public void EjectedPiecesWaitForTheNextEjectOrTheFinish()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                string text = Replay(Compact, "AD;1;0;0;0;1", "SP;1;0;0;P", "EP;1;1;10000;50000", "ER;1;1;20000;50000", "EP;1;1;30000;50000", "FP;1;0;0;P");
                Assert.Equal(new[] { "1|500|100|P|0||1", "1|500|200|P|1||1", "1|500|300|P|0||1" }, Labels(evm, 3));
                // The second EP line shows nothing after the frame, because its label is held
                // back.
                Assert.Contains("<STX>EP;1;1;30000;50000<ETX>\r\n", text);
                // The held label goes out when the FP frame arrives, and the window shows it under
                // that line.
                Assert.Contains("<STX>FP;1;0;0;P<ETX>evmenix_cmd(1|500|300|P|0||1)", text);
            }
        }

        [Fact]
        public void FinishOfAnotherProgramSkipsAheadOrIsNotFound()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                // Pieces are labelled with program A here. Finishing B while A is current is
                // reported as a mismatch and still logged as "Finish B". Finishing D, which was
                // never started, is reported as not found on the stack.
                string text = Replay(Compact, "AD;1;0;0;0;1", "SP;1;0;0;A", "SP;1;0;0;B", "ER;1;1;10000;50000", "FP;1;0;0;B", "SP;1;0;0;C", "FP;1;0;0;D");
                Assert.Contains("Finish B does NOT match program on stack A", text);
                Assert.Contains("Finish B\r\n", text);
                Assert.Contains("Finish D does NOT match program on stack C", text);
                Assert.Contains("Program D not found on stack", text);
                Assert.Equal(new[] { "1|500|100|A|1||1" }, Labels(evm, 1));
            }
        }

        [Fact]
        public void StartClearsTheQueueAndARepeatedProgramIsIgnored()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                string text = Replay(Compact, "AD;1;0;0;0;1", "SP;1;0;0;A", "SP;1;0;0;A", "SO;1", "ER;1;1;10000;50000");
                // Splitting on "Start A" gives one piece per occurrence plus the text before the
                // first, so Single checks that the second SP for A was not logged again.
                Assert.Single(text.Split(new[] { "Start A" }, StringSplitOptions.None).Skip(1));
                Assert.Contains("<STX>SO;1<ETX>Clear", text);
                Assert.Contains("No current Program defined", text);
                // After SO cleared the queue, no program is current, so the label's program field
                // is empty.
                Assert.Equal(new[] { "1|500|100||1||1" }, Labels(evm, 1));
            }
        }

        [Fact]
        public void TemplateIsCreatedWhenAbsentAndOldBareSizesAreQuoted()
        {
            using (var evm = new FakeEvmenix(22222))
            {
                Replay(null, "AD;1;0;0;0;1", "SP;1;0;0;P", "ER;2;1;10000;50000");
                // Without a template, the window writes a default one with quoted placeholders,
                // one assignment per line separated by '\n'.
                Assert.Contains("SELCO_L='{1}'", File.ReadAllText("mcotemplate.txt"));
                Assert.Contains("SELCO_Q=2\nSELCO_L='500'\nSELCO_W='100'\nSELCO_REST=1\nSELCO_ID=''\nSELCO_CUTL=1\n", Labels(evm, 1)[0]);

                // A template with bare {1} and {2} is rewritten with quotes around them, and the
                // window reports the change.
                string text = Replay("SELCO_L={1} SELCO_W={2}", "SP;1;0;0;P");
                Assert.Contains("Template adjusted", text);
                Assert.Equal("SELCO_L='{1}' SELCO_W='{2}'", File.ReadAllText("mcotemplate.txt"));
            }
        }

        [Fact]
        public void WithoutEvmenixTheWindowAsksForIpcAndReplaysNothing()
        {
            // Nothing listens on port 22222 in this test, so the window asks for the connection
            // and replays no frames.
            string text = Replay(Compact, "SP;1;0;0;P");
            Assert.Contains("Please activate IPC mailslot in EVMENIX", text);
            Assert.DoesNotContain("<STX>", text);
        }

        [Fact]
        public void LiveConnectionAnswersTheChallengeThenShowsFrames()
        {
            // Stands in for the machine side on port 12122, which the window connects to by itself
            // once it is created.
            var osi = new TcpListener(IPAddress.Loopback, 12122);
            osi.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            osi.Start();
            using (var evm = new FakeEvmenix(22222))
            {
                FormSelcoOSITCP form = null;
                var shown = new ManualResetEvent(false);
                // The window needs an STA thread with its own message loop. The test thread talks
                // to it only through Invoke.
                var ui = new Thread(() =>
                {
                    form = new FormSelcoOSITCP();
                    form.Shown += (s, e) => shown.Set();
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                try
                {
                    using (TcpClient saw = osi.AcceptTcpClient())
                    {
                        var stream = saw.GetStream();
                        // Sends an eight-hex-digit challenge. The window must answer with that
                        // value XORed with a fixed constant, written as lowercase hex without
                        // padding.
                        stream.Write(Encoding.ASCII.GetBytes("0A1B2C3D"), 0, 8);
                        var buffer = new byte[32];
                        int n = stream.Read(buffer, 0, buffer.Length);
                        Assert.Equal((0x0A1B2C3Du ^ 0xFEEDC0DE).ToString("x"), Encoding.ASCII.GetString(buffer, 0, n));
                        // The frame is sent only after Shown has fired, and the wait is capped at
                        // 10 s.
                        Assert.True(shown.WaitOne(10000));
                        byte[] frame = Encoding.ASCII.GetBytes("\x02SP;1;0;0;LIVE\x03");
                        stream.Write(frame, 0, frame.Length);
                        string text = "";
                        // Polls the window text up to 40 times at 100 ms, about four seconds,
                        // until the frame's interpretation appears.
                        for (int i = 0; i < 40 && !text.Contains("Start LIVE"); i++)
                        {
                            Thread.Sleep(100);
                            text = (string)form.Invoke(new Func<string>(() => form.Controls[0].Text));
                        }
                        Assert.Contains("<STX>SP;1;0;0;LIVE<ETX>Start LIVE", text);
                    }
                }
                finally
                {
                    osi.Stop();
                    // Close runs on the window's own thread, which ends Application.Run. Join then
                    // waits at most 10 s for that thread.
                    if (form != null) form.Invoke(new Action(form.Close));
                    ui.Join(10000);
                }
            }
        }
    }
}
