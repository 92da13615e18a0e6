/*
 * Contract for random sources that give bounded integers, doubles in [0,1) and byte fills.
 */
namespace CyvaRa.OpenSource
{
    public interface IRandom
    {
        int Next(int inclusiveLower, int exclusiveUpper);
        double NextDouble();
        void NextBytes(byte[] bytes);
    }
}
