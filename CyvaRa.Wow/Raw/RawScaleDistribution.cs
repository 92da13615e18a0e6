/*
 * Ties the level range from MinLevel to MaxLevel to a curve through CurveId.
 */
namespace CyvaRa.Wow.Raw
{
    public class RawScaleDistribution
    {
        public int Id;


        public int MinLevel;


        public int MaxLevel;


        public int CurveId;
    }
}
