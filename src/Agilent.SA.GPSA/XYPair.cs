namespace Agilent.SA.GPSA
{
    /// <summary>
    /// One point of a trace, a peak or a limit line: X (frequency or time), Y (amplitude), the trace slot Z,
    /// and whether it holds a result.
    /// </summary>
    public class XYPair
    {
        public XYPair()
        {
        }

        /// <summary>
        /// Z and Valid keep their defaults, 0 and false, and must be set separately.
        /// </summary>
        public XYPair(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public int Z { get; set; }

        public bool Valid { get; set; }
    }
}
