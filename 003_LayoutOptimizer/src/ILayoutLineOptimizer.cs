namespace LayoutOptimizer
{
    using System;

    /// <summary>
    /// A interface for the LayoutOptimizer
    /// </summary>
    [System.Runtime.InteropServices.Guid("D3572992-44C2-4483-B6B4-B0D3A780A570")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface ILayoutLineOptimizer
    {
        /// <summary>
        /// Optimize lines of the SYDEVAN xml
        /// </summary>
        /// <param name="sydevanXMLFilePath">Path to the xml file produced by SYDEVAN</param>
        /// <returns>1 when successful</returns>
        int OptimizeLines(string sydevanXMLFilePath);
    }
}
