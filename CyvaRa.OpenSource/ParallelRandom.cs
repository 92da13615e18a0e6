/*
 * Serves 64-bit random values from a byte buffer filled by a wrapped IRandom, with Next and
 * NextDouble both built on NextUlong. When the read offset runs past the end, a second buffer is
 * filled through the wrapped generator's NextBytes and swapped in. The reads, the swap and the
 * position reset all run under one lock object.
 */
using System;
using System.Threading;

namespace CyvaRa.OpenSource
{
    public class  ParallelRandom : IRandom
    {
        private readonly IRandom _rng;
        private readonly object _lock = new object();

        private readonly int _len;
        private int _bufferPos;
        private byte[] _buffer;
        private byte[] _otherBuffer;

        public ParallelRandom(IRandom rng, int bufferSize = 1024)
        {
            _rng = rng;
            // The buffer holds bufferSize ulong values; the default 1024 gives 8192 bytes.
            _len = 8 * bufferSize;
            // Starting 8 short of the end makes the first add give _len (8184 + 8 = 8192), so the
            // first call refills the buffer before anything is read from it.
            _bufferPos = _len - 8;
            _buffer = new byte[_len];
            _otherBuffer = new byte[_len];
        }

        ulong NextUlong()
        {
            lock (_lock)
            {
                var buffer = _buffer;
                // Interlocked.Add gives each call its own offset.
                var offset = Interlocked.Add(ref _bufferPos, 8);
                // The offset is taken after the add, and a read needs 8 bytes from it, so any
                // offset at or past _len means the buffer is used up.
                if (offset >= _len)
                {
                    lock (_lock)
                    {
                        // The outer lock is held, so no other call has swapped the buffers since the read.
                        if (buffer == _buffer)
                        {
                            _rng.NextBytes(_otherBuffer);
                            var temp = Interlocked.Exchange(ref _buffer, _otherBuffer);
                            _otherBuffer = temp;
                            // Resetting to -8 makes the recursive call's add of 8 land on offset 0
                            // of the new buffer.
                            Interlocked.Exchange(ref _bufferPos, -8);
                        }
                    }

                    // Tail call recursion
                    return NextUlong();
                }

                return BitConverter.ToUInt64(buffer, offset);
            }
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
                // Dropping the top bit leaves a 63-bit value before it is reduced by the range.
                x = NextUlong() >> 1;
                result = x % range;

        } while (x - result + (range - 1) < 0);
    
            return inclusiveLower + (int)result;
        }


        public double NextDouble()
        {
            // The top 52 bits go into the mantissa with the exponent of 1.0, giving a double in
            // [1,2); subtracting 1 maps it to [0,1).
            return BitConverter.Int64BitsToDouble((long)(NextUlong() >> 12) | 0x3FF0000000000000L) - 1.0;
        }

        public void NextBytes(byte[] bytes)
        {
            throw new NotSupportedException();
        }
    }
}
