/*
 * Orders lines by SortCode, then puts lines of the preferred orientation before the rest, then by
 * the distance of the start point from the origin.
 */
namespace LayoutOptimizer
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// a comparer that defines the sort order of LayLines
    /// </summary>
    public class XComparer : IComparer<LayLine>
    {
        public bool HorizontalFirst { get; set; }

        public XComparer(bool bHorizontalFirst)
        {
            this.HorizontalFirst = bHorizontalFirst;
        }

        public int Compare(LayLine first, LayLine second)
        {
            int retVal = first.SortCode.CompareTo(second.SortCode);
            if (retVal == 0)
            {
                // 0 marks the preferred orientation: with HorizontalFirst true, a horizontal line
                // sorts before a vertical one of equal SortCode.
                int xF = HorizontalFirst == first.Horizontal ? 0 : 1;
                int yF = HorizontalFirst == second.Horizontal ? 0 : 1;
                retVal = xF.CompareTo(yF);
            }
            if (retVal == 0)
            {
                retVal = first.BeginToZero.CompareTo(second.BeginToZero);
            }
            return retVal;
        }
    }
}
