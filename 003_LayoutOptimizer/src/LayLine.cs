/*
 * Models one axis-aligned layout line segment and the geometry used to combine overlapping
 * segments. The constructor stores the coordinates and puts the smaller endpoint first. It throws
 * if the thickness is negative, or if the segment is not horizontal or vertical with positive
 * length. Merge grows a line to cover another collinear line of equal code and thickness that
 * touches or overlaps it. Equality and hashing use only the coordinates and thickness, and the
 * distance properties feed the sort order.
 */
namespace LayoutOptimizer
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A line on the layout tool
    /// </summary>
    public class LayLine : IEquatable<LayLine>
    {
        #region properties

        public string StripID { get; set; }

        public double X1 { get; set; }

        public double Y1 { get; set; }

        public double X2 { get; set; }

        public double Y2 { get; set; }

        public double LineThick { get; set; }

        public int StripLevel { get; set; }

        public int SortCode { get; set; }

        public string LineCode { get; set; }

        /// <summary>
        /// A horizontal line is empty when its X ends coincide, otherwise emptiness is judged on Y.
        /// A line cleared by SetEmpty has all coordinates 0, so it counts as horizontal and empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (Horizontal)
                {
                    return X1 == X2;
                }
                else
                {
                    return Y1 == Y2;
                }
            }
        }

        #endregion properties

        #region constructors

        /// <summary>
        /// Leaves every property at its default and runs neither Normalize nor the invariant check.
        /// </summary>
        private LayLine()
        { }

        public LayLine(double x1, double y1, double x2, double y2, double lineThick, int striplevel, int SortCode, string LineCode)
        {
            this.StripID = "";
            this.X1 = x1;
            this.Y1 = y1;
            this.X2 = x2;
            this.Y2 = y2;
            this.LineThick = lineThick;
            this.StripLevel = striplevel;
            this.SortCode = SortCode;
            this.LineCode = LineCode;
            // Normalize must run before the check, because the invariant demands the smaller
            // coordinate first; (10,5)-(0,5) becomes (0,5)-(10,5) instead of throwing.
            Normalize();
            CheckRepInvariant();
        }

        #endregion constructors

        #region representation

        /// <summary>
        /// A point such as (3,3)-(3,3) counts as horizontal and fails X1 &lt; X2, so it breaks the
        /// invariant, as does any diagonal line.
        /// </summary>
        private bool RepInvariant()
        {
            // thickness must not be negative;
            if (LineThick < 0)
            {
                return false;
            }
            // ensure that the PositiveX property is true
            if (Horizontal)
            {
                return X1 < X2;
            }
            // ensure that the PositiveY property is true
            else if (Vertical)
            {
                return Y1 < Y2;
            }
            return false;
        }

        private void CheckRepInvariant()
        {
            if (!RepInvariant())
            {
                throw new InvalidOperationException(string.Format("{0} violates LayLine invariant", this));
            }
        }

        /// <summary>
        /// Swaps whole endpoints, so both coordinates of a point move together; a diagonal line is
        /// left as is.
        /// </summary>
        public void Normalize()
        {
            if (Horizontal)
            {
                // the smaller X first
                if (X1 > X2)
                {
                    Swap();
                }
            }
            if (Vertical)
            {
                // the smaller y first
                if (Y1 > Y2)
                {
                    Swap();
                }
            }
        }

        private void Swap()
        {
            double newX1 = X2;
            double newY1 = Y2;
            double newX2 = X1;
            double newY2 = Y1;
            X1 = newX1;
            Y1 = newY1;
            X2 = newX2;
            Y2 = newY2;
        }
        #endregion representation

        #region merging

        public bool Horizontal
        {
            get { return Y1 == Y2; }
        }

        public bool Vertical
        {
            get { return X1 == X2; }
        }

        /// <summary>
        /// Only this line's orientation is tested; when this line is not horizontal, the else
        /// branch asks whether other is vertical at the same X.
        /// </summary>
        public bool OnSameLine(LayLine other)
        {
            if (Horizontal)
            {
                return other.Horizontal && (Y1 == other.Y1);
            }
            else
            {
                return other.Vertical && (X1 == other.X1);
            }
        }

        public bool CanMerge(LayLine other)
        {
            return LineCode == other.LineCode && LineThick == other.LineThick && HasIntersection(other);
        }

        public bool HasIntersection(LayLine other)
        {
            CheckRepInvariant();
            if (!OnSameLine(other))
            {
                return false;
            }
            double intersectionMin, intersectionMax;
            if (Horizontal)
            {
                intersectionMin = Math.Max(X1, other.X1);
                intersectionMax = Math.Min(X2, other.X2);
            }
            else
            {
                intersectionMin = Math.Max(Y1, other.Y1);
                intersectionMax = Math.Min(Y2, other.Y2);
            }
            return intersectionMax - intersectionMin >= 0;
        }

        /// <summary>
        /// Throws NotSupportedException unless CanMerge holds. Because the two ranges touch or
        /// overlap, their union is one span from the smallest to the largest of the four
        /// coordinates: 0..10 merged with 8..20 gives 0..20.
        /// </summary>
        public void Merge(LayLine other)
        {
            CheckRepInvariant();
            if (CanMerge(other))
            {
                List<double> coordinates = new List<double>();
                if (Horizontal)
                {
                    coordinates.Add(X1);
                    coordinates.Add(X2);
                    coordinates.Add(other.X1);
                    coordinates.Add(other.X2);
                    coordinates.Sort();
                    X1 = coordinates[0];
                    X2 = coordinates[3];
                }
                else
                {
                    coordinates.Add(Y1);
                    coordinates.Add(Y2);
                    coordinates.Add(other.Y1);
                    coordinates.Add(other.Y2);
                    coordinates.Sort();
                    Y1 = coordinates[0];
                    Y2 = coordinates[3];
                }
                // because of the foregoing checks we can override the striplevel and similar properties with the higher level others value
                if (other.StripLevel < StripLevel)
                {
                    StripLevel = other.StripLevel;
                    LineCode = other.LineCode;
                    SortCode = other.SortCode;
                    StripID = other.StripID;
                }
            }
            else
            {
                throw new NotSupportedException("Cannot merge two lines with no intersection or unequal linethickness");
            }
            CheckRepInvariant();
        }
        #endregion merging

        #region equals

        public override bool Equals(object obj)
        {
            return this.Equals(obj as LayLine);
        }

        /// <summary>
        /// StripLevel, SortCode, LineCode and StripID are ignored, so lines with the same geometry
        /// and thickness compare equal even when their codes differ.
        /// </summary>
        public bool Equals(LayLine other)
        {
            if (other == null)
            {
                return false;
            }
            else
            {
                return X1 == other.X1 && Y1 == other.Y1 && X2 == other.X2 && Y2 == other.Y2 && LineThick == other.LineThick;
            }
        }
        #endregion equals

        #region toString
        public override string ToString()
        {
            // The fixed en-us culture keeps a dot as the decimal separator whatever the machine's
            // settings.
            return string.Format(new System.Globalization.CultureInfo("en-us"), "LayLine({0},{1},{2},{3},{4})", X1, Y1, X2, Y2, LineThick);
        }
        #endregion toString

        #region hashcode
        /// <summary>
        /// Built from the same five values Equals compares, so equal lines hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return GetType().ToString().GetHashCode() ^ X1.GetHashCode() ^ X2.GetHashCode()
                ^ Y1.GetHashCode() ^ Y2.GetHashCode() ^ LineThick.GetHashCode();
        }
        #endregion hashcode

        #region distance

        private static double Distance(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Distance from the origin to the start point; a line starting at (3,4) gives 5. XComparer
        /// uses it as its last sort key.
        /// </summary>
        public double BeginToZero
        {
            get
            {
                return Distance(0, 0, X1, Y1);
            }
        }

        public double EndToZero
        {
            get
            {
                return Distance(0, 0, X2, Y2);
            }
        }

        #endregion

        /// <summary>
        /// The zeroed line is horizontal with equal X ends, so IsEmpty is true and DeleteEmptyLines
        /// drops it. It no longer meets the invariant, so calling Merge or HasIntersection on it
        /// throws.
        /// </summary>
        public void SetEmpty()
        {
            X1 = X2 = Y1 = Y2 = 0;
        }
    }
}
