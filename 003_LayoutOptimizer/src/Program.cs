namespace LayoutOptimizer
{
    using System;
    using System.IO;

    /// <summary>
    /// Merge Lines contained in the SYDEVAN XML input
    /// </summary>
    class Program
    {
        /// <summary>
        /// Call the line optimizer
        /// </summary>
        /// <param name="args">First argument should be the input XML file</param>
        static void Main(string[] args)
        {
            // Only the first argument is used; any others are ignored.
            if (args.GetLength(0) == 0)
            {
                Console.WriteLine("LayoutOptimizer: missing argument");
                return;
            }
            FileInfo fInfo = new FileInfo(args[0]);
            if (fInfo.Exists)
            {
                LayoutLineOptimizer lo = new LayoutLineOptimizer();
                // A failure (0) ends the process with exit code 1.
                if (lo.OptimizeLines(args[0]) == 0)
                    Environment.ExitCode = 1;
                return;
            }
            Console.WriteLine("LayoutOptimizer: {0} : file does not exist", fInfo.FullName);
        }
    }
}
