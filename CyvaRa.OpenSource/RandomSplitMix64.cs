/*
 * Adds PHI to a 64-bit state on every call and passes the new state through a bit-mixing function.
 * Each output therefore depends only on the seed and how many calls have been made. The
 * constructor scrambles the seed with the MurmurHash3 finalizer before the first step.
 */
using System;

namespace CyvaRa.OpenSource
{
    public class RandomSplitMix64
    {
        private static readonly ulong PHI = 0x9E3779B97F4A7C15;

        private ulong _x;

        public static ulong MurmurHash3(ulong x)
        {
            //  Compute the final MurmurHash3 value, which is a strong avalanching hash function for long inputs:
            x ^= x >> 33;
            x *= 0xff51afd7ed558ccd;
            x ^= x >> 33;
            x *= 0xc4ceb9fe1a85ec53;
            x ^= x >> 33;

            return x;
        }

        public RandomSplitMix64(long seed)
        {
            _x = MurmurHash3((ulong)seed);
        }

        static ulong staffordMix13(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
            z = (z ^ (z >> 27)) * 0x94d049bb133111eb;
            return z ^ (z >> 31);
        }

        static uint staffordMix4Upper32(ulong z)
        {
            z = (z ^ (z >> 33)) * 0x62a9d9ed799705f5;
            return (uint)((((z ^ (z >> 28)) * 0xcb24d0a5c88c35b3) >> 32));
        }

        public int Next(int inclusiveLower, int exclusiveUpper)
        {
            // The mixed value is shifted to 63 bits and reduced modulo the range, which is cast to
            // uint.
            return inclusiveLower + (int)((staffordMix13(_x += PHI) >> 1) % (uint)(exclusiveUpper - inclusiveLower));
        }

        public double NextDouble()
        {
            // The top 52 mixed bits become the mantissa of a double in [1,2), and subtracting 1
            // shifts it to [0,1).
            return BitConverter.Int64BitsToDouble((long)(staffordMix13(_x += PHI) >> 12) | 0x3FF0000000000000L) - 1.0;
        }

        public long NextLong()
        {
            return (long)(staffordMix13(_x += PHI));
        }

        public int NextInt()
        {
            // NextInt uses a separate mixer and keeps only the upper 32 bits of its result.
            return (int)(staffordMix4Upper32(_x += PHI));
        }
    }
}
