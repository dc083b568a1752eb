using System;
using System.Windows.Forms;

namespace SelcoOSITCP
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // An optional first argument names a log file to replay instead of connecting to
                // the saw.
                if (args.Length >= 1)
                {
                    FormSelcoOSITCP.inputfile = args[0];
                }
                Application.Run(new FormSelcoOSITCP());
            }
            catch(Exception E)
            {
                // Any startup or form error is shown with its stack trace.
                MessageBox.Show(E.Message + "\r\n" + E.StackTrace +"\r\n");
            }
        }
    }
}
