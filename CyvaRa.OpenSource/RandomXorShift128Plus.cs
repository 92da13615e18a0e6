/*
 * Keeps two 64-bit state words, expanded from a single seed by RandomSplitMix64. NextUlong
 * advances that state, and every public output, including Jump, is drawn through it. Clone builds
 * a new instance from the stored seed, so the copy restarts at the beginning of the sequence and
 * does not carry over the current state. Jump replaces the state with an XOR of the states met
 * during 128 steps, chosen by the bits of JUMP.
 */
using System;
using System.Diagnostics;

namespace CyvaRa.OpenSource
{
    /// <summary>
    /// xorshift128+ random number generator with jump-ahead support.
    /// </summary>
    public class RandomXorShift128Plus : IRandom
    {
        /// <summary>
        /// Two 64-bit words giving the 128 bits that Jump walks, lowest bit of each word first.
        /// </summary>
        private static readonly ulong[] JUMP = new ulong[]{ 0x8a5cd789635d2dff, 0x121fd2155c472f96 };

        private  ulong s0;
        private  ulong s1;

        /// <summary>
        /// Kept only so that Clone can reseed from it.
        /// </summary>
        private long _seed;

        public RandomXorShift128Plus()
        {
            // The Stopwatch timestamp serves as the seed when none is given.
            Initialize(Stopwatch.GetTimestamp());
        }

        public RandomXorShift128Plus(long seed)
        {
            Initialize(seed);
        }

        public RandomXorShift128Plus Clone()
        {
            return new RandomXorShift128Plus(_seed);
        }

        private void Initialize(long seed)
        {
            _seed = seed;
            var initRandomSplitMix64 = new RandomSplitMix64(seed);
            this.s0 = (ulong)initRandomSplitMix64.NextLong();
            this.s1 = (ulong)initRandomSplitMix64.NextLong();
        }

        public void Jump()
        {

            // These locals shadow the fields; the fields are reached through this and keep
            // advancing while the locals collect the XOR.
            ulong s0 = 0UL;
            ulong s1 = 0UL;

            for (int i = 0; i < JUMP.Length; i++)
            {
                for (int b = 0; b < 64; b++)
                {
                    // For each set bit, the current state is folded into the accumulator before
                    // the state steps forward.
                    if ((JUMP[i] & 1UL << b) != 0UL)
                    {
                        s0 ^= this.s0;
                        s1 ^= this.s1;
                    }

                    // The returned value is discarded; only the state step matters here.
                    NextUlong();
                }
            }

            this.s0 = s0;
            this.s1 = s1;
        }

        ulong NextUlong()
        {
            ulong x = s0;
            ulong y = s1;
            s0 = y;
            x ^= x << 23; // shift & xor
            // The output is the new s1 plus the old s1, held in y.
            return (s1 = (x ^ y ^ (x >> 18) ^ (y >> 5))) + y; // set s1 to the new value, return that result and y added together
        }

        /// <summary>
        /// Fills the array with random bytes, eight bytes per generated value
        /// </summary>
        public void NextBytes(byte[] bytes)
        {
            var count = bytes.Length;
            var bytesLeft = 0;

            while (count != 0)
            {
                // Each generated value supplies at most 8 bytes; an empty array skips the loop
                // entirely.
                bytesLeft = Math.Min(count, 8);
                var randomLong = NextUlong();

                while (bytesLeft-- != 0)
                {
                    // Bytes are filled from the end toward the start, lowest byte first. For a
                    // 10-byte array, the first value fills indexes 9 to 2 and the second value's
                    // two low bytes fill 1 and 0.
                    bytes[--count] = (byte)randomLong;
                    randomLong >>= 8;
                }
            }
        }

        public long NextLong()
        {
            return (long) NextUlong();
        }

        public int NextInt()
        {
            // The cast keeps only the low 32 bits of the value.
            return (int) NextUlong();
        }

        /// <summary>
        /// Chooses an integer within a range by reducing a random value modulo the range
        /// </summary>
        public int Next(int inclusiveLower, int exclusiveUpper)
        {
            var range = (ulong)(exclusiveUpper - inclusiveLower);

            ulong result;
            ulong x;
            do
            {
                // Shifting right by one leaves a 63-bit value, which is then reduced modulo the
                // range.
                x = NextUlong() >> 1;
                result = x % range;

            } while (x - result + (range - 1) < 0);

            return inclusiveLower + (int)result;
        }
        

        public double NextDouble()
        {
            // Putting the top 52 bits under the exponent of 1.0 gives a double in [1,2), and
            // subtracting 1 yields [0,1).
            return BitConverter.Int64BitsToDouble((long)(NextUlong() >> 12) | 0x3FF0000000000000L) - 1.0;
        }
    }
}
