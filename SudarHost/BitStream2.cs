/*
 * Reads values bit by bit, most significant bit first, from a buffer of 16-bit words built from
 * little-endian byte pairs. A byte array or a seekable stream is packed two bytes per word, and an
 * odd trailing byte is dropped. bufPos and bitPos form one shared read cursor. ReadInt and
 * ReadIntLargerThan both advance it, so successive calls consume the data in order.
 */
using System;
using System.Linq;
using System.IO;

namespace SudarHost
{
    public class BitStream2
    {
        ushort[] buffer;

        int bufPos;
        int bitPos;

        public BitStream2()
        {
            buffer = new ushort[1];
        }

        byte[] streamToArray(Stream buf, int count)
        {
            byte[] b = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int d = buf.ReadByte();
                if (d == -1)
                    throw new EndOfStreamException();
                b[i] = (byte)d;
            }
            return b;
        }

        public BitStream2(byte[] bits) : this()
        {
            buffer = new ushort[bits.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                // Low byte first: the bytes 0x34, 0x12 give the word 0x1234.
                buffer[i] = (ushort)(256 * bits[i * 2 + 1] + bits[i * 2]);
            }
        }

        public BitStream2(Stream bits) : this()
        {
            // Rewinds first, so reading starts at offset zero whatever the stream's current
            // position is.
            bits.Seek(0, SeekOrigin.Begin);

            buffer = new ushort[bits.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                byte[] arr = streamToArray(bits, 2);
                buffer[i] = BitConverter.ToUInt16(arr, 0);
            }

        }


        private void updateIndex(int bits)
        {
            bitPos += bits;
            // Moves to the next word once all 16 bits of the current one are used.
            if (bitPos == 16)
            {
                bufPos++;
                bitPos = 0;
            }
            if (bitPos > 16)
                throw new Exception();
        }


        /// <summary>
        /// Reads bits into a value until the value reaches lev. Returns the number of bits read.
        /// </summary>
        public int ReadIntLargerThan(long lev, out long outVal)
        {
            int noOfbits = 0;
            // check if it's the end of a number
            long val = 0;
            while (true)
            {
                noOfbits++;
                if (bufPos > buffer.Length - 1)
                    throw new EndOfStreamException();

                // Tests the bit at bitPos counted from the word's top bit; for example 0x8000 >> 3
                // tests the fourth bit.
                if ((buffer[bufPos] & (0x8000 >> bitPos)) != 0)
                {
                    val++;
                }
                bitPos++;

                if (bitPos == 16)
                {
                    bufPos++;
                    bitPos = 0;
                }
                // Stops as soon as the accumulated value reaches lev. With lev 2, the bits 0, 1, 0
                // give val 0, then 1 (shifted to 2), then 2, so the call returns 3 bits with
                // outVal 2.
                if (val >= lev)
                {
                    outVal = val;
                    return noOfbits;
                }
                val <<= 1;
            }

        }

        public ushort ReadInt(int bitsToRead)
        {
            if (bitsToRead == 0)
                return 0;

            if (bufPos > buffer.Length - 1)
                throw new EndOfStreamException();

            // Takes at most the bits left in the current word. Any remainder is read recursively
            // from the next word.
            int c = Math.Min(bitsToRead, 16 - bitPos);

            int toShift = 16 - (bitPos + c);

            uint mask = (uint)(1 << c) - 1;

            // With bitPos 4 and c 8, toShift is 4 and the mask is 0xFF, so the word 0xABCD yields
            // 0xBC.
            uint bits = ((uint)buffer[bufPos] >> toShift) & mask;

            updateIndex(c);

            int leftToRead = bitsToRead - c;

            if (leftToRead > 0)
            {
                // Earlier bits become the high part. Reading 6 bits at bitPos 12 takes 4 bits,
                // shifts them left 2 and ORs in 2 bits from the next word.
                bits <<= leftToRead;
                // read the remaining bits
                bits |= ReadInt(leftToRead);
            }
            return (ushort)bits;
        }



    }
}
