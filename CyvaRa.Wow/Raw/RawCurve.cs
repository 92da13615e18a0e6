/*
 * Holds a curve, identified by Id, as an array of two-valued points.
 */
namespace CyvaRa.Wow.Raw
{
    public class RawCurve
    {
        public int Id;
        public RawCurvePoint[] Points;

        public class RawCurvePoint
        {
            public double Value1;
            public double Value2;
        }
    }
}
