/*
 * Keeps four uint words of xorshift state, and each Next or NextDouble call advances them by one
 * step. The new fourth word, masked to its low 31 bits, is scaled to [0,1) and, for Next, into the
 * requested range. Only the first word depends on the seed; the other three start from fixed
 * constants.
 */
using System;

namespace CyvaRa.OpenSource
{
    /// <summary>
    /// Not thread safe 128 bit xorshift random number generator.
    /// </summary>
    public class Randizzle
    {
        /// <summary>
        /// Create a randomly seeded instance.
        /// </summary>
        public Randizzle() : this(Environment.TickCount)
        {
        }

        /// <summary>
        /// Create a seeded instance.
        /// </summary>
        /// <param name="seed">seed for the random number generator.</param>
        public Randizzle(int seed)
        {
            // The seed is multiplied by four constants, the products are summed, and the result is
            // cast to uint to form the first state word.
            _x = (uint)(seed * 0x55555565
                + seed * 0x4685FE9F
                + seed * 0x251E1A3B
                + seed * 0x1429F64B);
            _y = Y;
            _z = Z;
            _w = W;
        }

        public int Next(int inclusiveLower, int exclusiveUpper)
        {
            // Equal bounds pass this check and give a range of 0, so the result is always
            // inclusiveLower.
            if (inclusiveLower > exclusiveUpper)
            {
                throw new ArgumentException("inclusiveLower bound must be less than or equal to the exclusiveUpper bound.", nameof(inclusiveLower));
            }

            var t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            // t mixes the old first word, the words shift down, and the new fourth word combines
            // itself and t. Masking with int.MaxValue keeps the value non-negative before scaling.
            // With a range of 10 and a fraction of 0.73, the result is inclusiveLower + 7.
            return inclusiveLower + (int)(DOUBLE_MULTIPLIER * (int.MaxValue & (int)(_w = _w ^ (_w >> 19) ^ (t ^ (t >> 8)))) * (exclusiveUpper - inclusiveLower));
        }

        public double NextDouble()
        {
            var t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            return (DOUBLE_MULTIPLIER * (int.MaxValue & (int)(_w = _w ^ (_w >> 19) ^ (t ^ (t >> 8)))));
        }

        private const uint Y = 842502087;

        private const uint Z = 3579807591;

        private const uint W = 273326509;
        
        private uint _x;
        private uint _y;
        private uint _z;
        private uint _w;
        /// <summary>
        /// This equals 1/2^31, so the largest 31-bit value, 2^31 - 1, maps just below 1.0.
        /// </summary>
        private const double DOUBLE_MULTIPLIER = 1.0 / (int.MaxValue + 1.0);
    }
}
