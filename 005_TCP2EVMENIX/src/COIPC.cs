using TCP2EVMENIX;

namespace CONETOEM
{
    /// <summary>
    /// Passes one IPC command to EVMENIX on this machine, at its IPC port 22222, through
    /// TcpClient2Evmenix; a failure is reported as false with the message in LastErrorMessage.
    /// </summary>
    public static class COIPC
    {
        public static string LastErrorMessage { get; private set; }

        /// <summary>
        /// iniFile is accepted for the callers' sake; the TCP link needs nothing from it.
        /// </summary>
        public static bool Send(string command, string iniFile)
        {
            var tcp = new TcpClient2Evmenix("22222");
            bool ok = tcp.SendCmd(command);
            LastErrorMessage = tcp.LastErrorMessage;
            tcp.Close();
            return ok;
        }
    }
}
