using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;

namespace SelcoOSITCP
{
    public class FormSelcoOSITCP : Form
    {
        private Socket m_socClient;
        IPEndPoint remoteEndPoint;
        Thread listenThread;
        string textline = "";
        string mcotempl;
        /// <summary>
        /// The queue front is the running program.
        /// </summary>
        public static Queue<string> programs;
        public static List<PieceEject> pieces;
        public static int cuttinglength = 0;
        public static string inputfile = null;


        private const int maxtextboxl = 1024 * 16;
        private const string startframetxt = "<STX>";
        private const string endframetxt = "<ETX>";
        private IContainer components;
        private TextBox textBox1;

        public FormSelcoOSITCP()
        {
            InitializeComponent();

            textBox1.Text = "";
            AddVersion();
            string msg = "";
            if (System.IO.File.Exists("mcotemplate.txt"))
            {
                mcotempl = System.IO.File.ReadAllText("mcotemplate.txt");
                msg = string.Format("Template for EVMENIX: {0}", "mcotemplate.txt");
                string old = mcotempl;
                // L and W can end in "!", so a template with bare {1} or {2} is rewritten to quote
                // them and saved once.
                mcotempl = mcotempl.Replace(@"SELCO_L={1}", @"SELCO_L='{1}'");
                mcotempl = mcotempl.Replace(@"SELCO_W={2}", @"SELCO_W='{2}'");
                if (old != mcotempl)
                {
                    System.IO.File.WriteAllText("mcotemplate.txt",mcotempl);
                    addLine("Template adjusted");
                }
            }
            else
            {
                mcotempl = 
                    "SELCO_Q={0}\r\n" +
                    "SELCO_L='{1}'\r\n" +
                    "SELCO_W='{2}'\r\n" +
                    "SELCO_REST={4}\r\n" +
                    "SELCO_ID='{5}'\r\n" +
                    "SELCO_CUTL={6}\r\n" +
                    @"MACRO 'C:\Program Files\Selco\Osi\SYDEVAN\{3}.MCO'";
                System.IO.File.WriteAllText("mcotemplate.txt", mcotempl);
                msg = string.Format("Template for EVMENIX created: {0}", "mcotemplate.txt");
            }
            programs = new Queue<string>();
            pieces = new List<PieceEject>();

            // The startup message also tests the EVMENIX link; if it fails, nothing is replayed or
            // listened for.
            if (SendMsgToEVMENIX(msg, inputfile))
            {
                if (!string.IsNullOrEmpty(inputfile))
                {
                    string[] lines = System.IO.File.ReadAllLines(inputfile);
                    foreach (string line in lines)
                    {
                        Simulate(line);
                    }
                }
                else
                {
                    listenThread = new Thread(ThreadAction);
                    // Started once the window is first shown, so the worker's lines reach the
                    // text box through Invoke.
                    Shown += (s, e) => listenThread.Start();
                }
            }
            else
            {
                addLine("Please activate IPC mailslot in EVMENIX");
                addLine("and re-start this program afterwards");
            }
          }

        private void Simulate(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                // Replays a line from this program's own log, where frames were written as
                // "<STX>...<ETX>". Only the first frame on a line is used, and text before it,
                // such as the timestamp, is skipped.
                int fidx = line.IndexOf(startframetxt);
                int lidx = line.IndexOf(endframetxt);
                if (fidx >= 0 && lidx > fidx)
                {
                    fidx += startframetxt.Length;
                    int len = lidx - fidx;
                    string f = line.Substring(fidx, len);
                    if (!string.IsNullOrEmpty(f))
                    {
                        bool inTXT = false;
                        string currentFrame = String.Empty;
                        // The control bytes are restored so ProcessData handles the frame as it
                        // would socket input.
                        f = "\x02" + f + "\x03";
                        char[] chars = f.ToCharArray();
                        ProcessData(chars, ref inTXT, ref currentFrame);
                    }
                }
            }
        }

        private void AddVersion()
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Build counts days from the base day and Revision counts two-second steps; Revision
            // 1800 adds 3600 seconds, one hour past midnight.
            DateTime d = new DateTime(2000, 1, 1);
            d = d.AddDays(v.Build);
            DateTime s = d.AddSeconds(v.Revision * 2);
            string version = s.ToString();
            addLine(Application.ProductName + "\tVersion: " + version);
            addLine("Current time: \t" + DateTime.Now.ToString());
        }

        private bool SendMsgToEVMENIX(string msg, string iniFile)
        {
            string cmd = String.Format(@"WAIT(3;;""{0}""):HIDE", msg);
            addLine("evmenix_cmd(" + cmd + ")");
            return SendToEVMENIX(cmd, iniFile);
        }

        private bool SendToEVMENIX(string command, string iniFile)
        {
            bool ok =  CONETOEM.COIPC.Send(command, iniFile);
            if (!ok)
            {
                addLine("Error SendToEVMENIX: " + CONETOEM.COIPC.LastErrorMessage);
            }
            return ok;
        }

        private void ThreadAction()
        {
            try
            {
                // Create the listening socket...  
                m_socClient = new Socket(AddressFamily.InterNetwork,
                   SocketType.Stream, ProtocolType.Tcp);

                // Get server related information.
                string addrstr = "127.0.0.1";
                // The port is parsed as Int16, so a value above 32767 would throw.
                int port = Convert.ToInt16("12122", 10);
                IPAddress ipAdd = IPAddress.Parse(addrstr);
                // Server's IP end point
                remoteEndPoint = new IPEndPoint(ipAdd, port);

                // Connect to the remote host.
                m_socClient.Connect(remoteEndPoint);

                // Send authentication data.
                Byte[] bytesReceived = new Byte[8];
                m_socClient.Receive(bytesReceived);
                Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
                Char[] chars = new Char[utf8Decoder.GetCharCount(bytesReceived, 0, bytesReceived.Length)];
                utf8Decoder.GetChars(bytesReceived, 0, bytesReceived.Length, chars, 0);
                // The 8 received bytes are read as a hex number, XORed with a fixed key and sent
                // back as lowercase hex with no leading zeros; listening starts only after this
                // reply.
                uint dataval = UInt32.Parse(new String(chars), System.Globalization.NumberStyles.HexNumber);
                dataval ^= 0xFEEDC0DE;
                byte[] buffer = Encoding.UTF8.GetBytes(dataval.ToString("x"));
                m_socClient.Send(buffer);
                WaitForData();
            }
            catch (Exception Se)
            {
                // Closing the form aborts this thread, so that exception is not reported.
                if (Se.GetType() != typeof(ThreadAbortException))
                {
                    addLine(Se.Message);
                    addLine(Se.StackTrace);
                    addLine("Please start the SELCO OSI software");
                    addLine("and re-start this program afterwards");
                }
            }
        }

        void addLine(string text)
        {
            // Prefixes the pending timestamp and raw frame text gathered by addText, then clears
            // it.
            addTextToWindow(textline + text + "\r\n");
            textline = "";
        }

        public string LogFPath { get; set; }
        string LogBuffer { get; set; }

        void addLog(string text)
        {
            if (string.IsNullOrEmpty(LogBuffer))
            {
                LogBuffer = text;
            }
            else
            {
                LogBuffer += text;
            }
            if (!string.IsNullOrEmpty(LogBuffer))
            {
                if (string.IsNullOrEmpty(LogFPath))
                {
                    // The file name is fixed on the first write with a minute stamp, so one file
                    // covers the whole run.
                    LogFPath = "OSITCP_" + DateTime.Now.ToString("yyMMdd_HHmm", System.Globalization.DateTimeFormatInfo.InvariantInfo) + ".txt";
                }
                System.IO.StreamWriter sw = new System.IO.StreamWriter(LogFPath, true);
                sw.Write(text);
                sw.Close();
                LogBuffer = "";
            }
        }

        void addTimestamp()
        {
            string text = DateTime.Now.ToLongTimeString() + " ";
            this.addText(text);
        }

        void addText(string text)
        {
            textline += text;
        }

        delegate void addTextCallBack(string text);

        void addTextToWindow(string text)
        {
            if (this.textBox1.InvokeRequired)
            {
                addTextCallBack d = new addTextCallBack(addTextToWindow);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                string current = this.textBox1.Text;
                // Above 16384 characters only the oldest line is dropped per call, so the box
                // shrinks gradually.
                if (current.Length > maxtextboxl)
                {
                    int p = current.IndexOf("\r\n");
                    if (p >= 0)
                    {
                        current = current.Remove(0, p + "\r\n".Length);
                    }
                }
                this.textBox1.Text = current + text;
                textBox1.SelectionStart = textBox1.Text.Length;
                textBox1.SelectionLength = 0;
                textBox1.ScrollToCaret();
                // Logging happens only on the UI-thread branch, so each text is written once.
                addLog(text);
            }
        }

        void WaitForData()
        {
            // Frame state lives outside the loop, so a frame split across reads is still
            // assembled.
            bool inTXT = false;
            string currentFrame = String.Empty;

            while (m_socClient.Connected)
            {
                // Reads whenever bytes wait, taking everything available; otherwise it polls
                // every 250 ms.
                if (m_socClient.Available > 0)
                {
                    try
                    {
                        Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
                        Byte[] bytesReceived = new Byte[m_socClient.Available];
                        m_socClient.Receive(bytesReceived);
                        Char[] chars = new Char[utf8Decoder.GetCharCount(bytesReceived, 0, bytesReceived.Length)];
                        utf8Decoder.GetChars(bytesReceived, 0, bytesReceived.Length, chars, 0);
                        ProcessData(chars, ref inTXT, ref currentFrame);
                    }
                    catch (Exception E)
                    {
                        MessageBox.Show(E.Message);
                    }
                }
                else
                {
                    // Readable with nothing to read: the OSI software closed the connection.
                    if (m_socClient.Poll(0, SelectMode.SelectRead) && m_socClient.Available == 0)
                        break;
                    Thread.Sleep(250);
                }
            }
        }

        void ProcessData(char[] chars, ref bool inTXT, ref string currentFrame)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                // Characters outside STX/ETX are shown on screen but never added to a frame.
                if (chars[i] == 0x02)
                {
                    addTimestamp();
                    addText(startframetxt);
                    inTXT = true;
                }
                else if (chars[i] == 0x03)
                {
                    addText(endframetxt);
                    // Each completed frame is handled at once, then the frame buffer is reset for
                    // the next STX.
                    ProcessFrame(currentFrame);
                    inTXT = false;
                    currentFrame = String.Empty;
                }
                else
                {
                    addText(chars[i].ToString());
                    if (inTXT)
                    {
                        currentFrame += chars[i].ToString();
                    }
                }
            }
        }

        public static string SubField(string[] split, int fieldnr)
        {
            string field = string.Empty;
            // An index past the end gives an empty string instead of throwing.
            if (fieldnr < split.Length)
            {
                field = split[fieldnr];
                field = field.Trim();
            }
            return field;
        }

        public static int IntField(string[] split, int fieldnr)
        {
            string numfield = SubField(split, fieldnr);
            int value;
            // Missing or non-numeric fields give 0.
            if (!string.IsNullOrEmpty(numfield) && int.TryParse(numfield, out value))
            {
                return value;
            }
            return 0;
        }

        public static string CleanTxt(string txt)
        {
            txt = txt.Replace('\r', ':');
            txt = txt.Replace('\n', ' ');
            return txt;
        }

        public static int Int(string istr)
        {
            if (string.IsNullOrEmpty(istr))
            {
                return 0;
            }
            // Keeps only the part before the first '&', so "1250&3" gives 1250; empty gives 0 and
            // non-numeric text throws.
            istr = istr.Split(new char[] {'&' })[0];
            return int.Parse(istr);

        }

        /// <summary>
        /// Field layout is [0] EP/ER, [1] qty, [2] piece count n, [3..3+n-1] widths, [3+n] strip
        /// length. Example: "EP;2;2;500;700;2500" gives pieces 25 x 5 and 25 x 7, qty 2.
        /// </summary>
        void AddStripPieces(string[] split)
        {
            string p = GetCurrentProgram();
            int qty = int.Parse(SubField(split, 1));
            int npieces = int.Parse(SubField(split, 2));
            int striplen = Int(SubField(split, 3 + npieces));
            for (int i = 0; i < npieces; i++)
            {
                int wid = Int(SubField(split, 3 + i));
                PieceEject pe = new PieceEject();
                pe.program = p;
                pe.qty = qty.ToString();
                // Values are divided by 100, and a culture comma is replaced so the decimal
                // separator is always a point.
                pe.l = (striplen / 100.0).ToString().Replace(",", "."); //int cm
                pe.w = (wid / 100.0).ToString().Replace(",", "."); //int cm
                pe.rest = split[0] == "ER" ? "1" : "0";
                pe.cutl = cuttinglength.ToString();
                // "!" marks the side equal to the cutting length from the last AD frame; length is
                // checked first, so at most one side is marked.
                if (striplen == cuttinglength)
                {
                    pe.l = pe.l + "!";
                }
                else if (wid == cuttinglength)
                {
                    pe.w = pe.w + "!";
                }
                pieces.Add(pe);
            }
        }
       
        void AddPiecesID(string[] split)
        {
           for (int i = pieces.Count - 1; i >= 0; i--)
            {
                // Piece i takes fields 3+2i and 4+2i, so pieces 0 and 1 use fields 3,4 and 5,6. A
                // missing field leaves an empty id, and a non-empty second field is appended after
                // ";".
                pieces[i].id = SubField(split, 3 + i * 2);
                string an = SubField(split, 4 + i * 2);
                if (!string.IsNullOrEmpty(an))
                {
                    pieces[i].id = pieces[i].id + ";" + an;
                }
            }
        }

        string GetCurrentProgram()
        {
            if (programs.Count == 0)
            {
                addLine("No current Program defined !! Please re-start the cutting program in OSI");
                // An empty string rather than null, so every piece still carries a program value.
                return ""; //Allways pass a program to do the peeling and checking
            }
            string p = programs.Peek();
            if (p.Length == 0)
            {
                addLine("No current Program defined !! Please re-start the cutting program in OSI");
            }
            return p;
        }
        
        public bool AllPieces(PieceEject p)
        {
            return true;
        }

        void SendPieces()
        {
            foreach (PieceEject pe in pieces)
            {
                // Template placeholders: {0} qty, {1} l, {2} w, {3} program, {4} rest, {5} id, {6}
                // cutl; the template and this argument order must agree.
                string cmd = string.Format(mcotempl, pe.qty, pe.l, pe.w, pe.program,pe.rest,pe.id, pe.cutl );
                // Line breaks are replaced only for the screen line; the command sent keeps them.
                string txt = CleanTxt(cmd);
                addLine("evmenix_cmd(" + txt + ")");
                SendToEVMENIX(cmd, null);
            }
            // The list is cleared whether or not each send succeeded; failures are only logged.
            pieces.RemoveAll(AllPieces);
        }

        public string CurrentPgm
        {
            get
            {
                if (programs.Count == 0)
                    return string.Empty;
                else
                    return programs.Peek();
            }
        }

        public bool HasCurrentPgm
        {
            get
            {
                return (programs.Count > 0);
            }
        }

        bool MatchCurrentPgm(string program)
        {
            return (string.Compare(program, CurrentPgm) == 0);
        }

        bool HasAlreadyPgm(string program)
        {
            foreach(string s in programs)
            {
                if (s.Equals(program))
                {
                    return true;
                }
            }
            return false;
        }

        bool SkipToProgram(string program)
        {
            while (HasCurrentPgm && !MatchCurrentPgm(program))
            {
                programs.Dequeue();
            }
            return HasCurrentPgm;
        }

        void ProcessFrame(string currentFrame)
        {
            string[] split = currentFrame.Split(";".ToCharArray());

            switch (split[0])
            {
                case "SO": //Start stacking operation 
                    if (programs.Count > 0)
                    {
                        // A new stacking operation discards all queued programs.
                        programs.Clear();
                        addLine("Clear");
                    }
                    break;
                case "SP": //New program 
                    string pnsp = SubField(split, 4);
                    // A program already queued is ignored, so a repeated SP does not add it twice.
                    if (HasAlreadyPgm(pnsp))
                    {
                        break; //no new program is issued 
                    }
                    programs.Enqueue(pnsp);
                    addLine("Start " + pnsp);
                    break;
                case "FP": //Finish program 
                    if (programs.Count <= 0)
                    {
                        break;
                    }
                    string pn = SubField(split, 4);
                    //Sanity check original OSI does not always seem to match
                    //We've seen FP output after the next SP
                    //and we've seen a FP PGM do not match program on stack
                    if (!MatchCurrentPgm(pn))
                    {
                        addLine("Finish " + pn + " does NOT match program on stack "+CurrentPgm);
                        if (!SkipToProgram(pn))
                        {
                            addLine("Program " + pn+" not found on stack. Initializing with new stacking of programs");
                        }
                    }
                    if (MatchCurrentPgm(pn))
                    {
                        SendPieces();
                        programs.Dequeue();
                        addLine("Finish " + pn);
                    }
                    break;
                case "FO": //Finish operation
                     break;
                case "PL":
                    break;
                case "EP": //Eject
                case "ER": //Eject rest
                    // Pieces from an earlier eject are flushed first, so each batch holds one
                    // eject. ER pieces go out at once; EP pieces wait for ES, the next eject or
                    // FP.
                    if (pieces.Count > 0)
                    {
                        SendPieces();
                    }
                    AddStripPieces(split);
                    if (split[0] == "ER")
                        SendPieces();
                    break;
                case "ES":
                    AddPiecesID(split);
                    //send labels
                    SendPieces();
                    break;
                case "AD":
                    // Field 5 sets the cutting length used for "!" marks; it becomes 0 if absent.
                    cuttinglength = IntField(split, 5);
                    break;
                case "EG":
                    break;
                case "LH":
                    break;
                case "LQ":
                    break;
                case "LW":
                    break;
                case "LD":
                    break;
                case "LR":
                    break;
                case "LL":
                    break;
                case "LB":
                    break;
                default:
                    break;
            }
            FinishLine();
        }

        void FinishLine()
        {
            if (!string.IsNullOrEmpty(textline))
                addLine("");
        }

        private void FormSelcoOSITCP_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The socket is closed before the abort, so the listen thread's socket calls end.
            if (m_socClient != null)
                m_socClient.Close();
            if (listenThread != null)
                listenThread.Abort();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox1.Location = new System.Drawing.Point(0, 0);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(511, 501);
            this.textBox1.TabIndex = 0;
            // 
            // FormSelcoOSITCP
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 501);
            this.Controls.Add(this.textBox1);
            this.Name = "FormSelcoOSITCP";
            this.Text = "Sydevan Selco OSI labeling";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormSelcoOSITCP_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
