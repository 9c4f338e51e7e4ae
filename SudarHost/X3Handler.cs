using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SudarHost
{
    /// <summary>
    /// Decodes X3 compressed audio chunks into interleaved little-endian 16-bit samples.
    /// </summary>
    public class X3Handler : ISudarDataHandler
    {
        int block_length;
        BitStream2 bs;

        int id;

        /// <summary>
        /// Rice suffix widths for codes 0 to 2, i.e. block kinds 1 to 3.
        /// </summary>
        ushort[] RSUFFS = { 0, 1, 3 };
        /// <summary>
        /// Maps an unsigned Rice index back to a signed value: 0, -1, 1, -2, 2 and so on.
        /// </summary>
        short[] IRT = { 0, -1, 1, -2, 2, -3, 3, -4, 4, -5, 5, -6, 6, -7, 7, -8, 8, -9, 9, -10, 10, -11, 11, -12, 12, -13, 13, -14, 14, -15, 15, -16, 16, -17, 17, -18, 18, -19, 19, -20, 20, -21, 21, -22, 22, -23, 23, -24, 24, -25, 25, -26, 26 };

        ushort nchan = 1;

        public X3Handler(string sourceFileName)
        {
        }

        public void SetTags(List<string> tags)
        {
        }

        /// <summary>
        /// Sign-extends an nbits two's complement field; with nbits 4, 0xE gives 14 - 16 = -2.
        /// </summary>
        private short FixSign(ushort d, int nbits)
        {

            uint NONVALUE = (uint)(1 << (nbits - 1));
            uint MAXNONVALUE = NONVALUE << 1;
            return (short)(d >= NONVALUE ? (int)d - MAXNONVALUE : d);
        }

        /// <summary>
        /// Rice-decodes n values: a prefix of leading zeros ending in a 1, then s suffix bits.
        /// </summary>
        private void unpackr(BitStream2 b, short[] bufOut, int n, int code)
        {
            long v = 0;
            long nbit;
            int l = 0;
            int z, j;
            int s = RSUFFS[code];
            int t = 1 << s;

            for (int i = 0; i < n; i++)
            {
                l = b.ReadIntLargerThan(t, out v);

                // Finds the first set bit of v from the top, which marks where the zero-run prefix
                // ends.
                for (z = 1, nbit = 1L << (l - 1); z <= l && ((v & nbit) == 0); z++, nbit >>= 1) ;

                if (z > l)
                {
                    throw new Exception("rice decode error");
                }
                // What is left in l is the number of bits read past the suffix for this value.
                l -= (z + s);
                j = (int)((v >> l) & (t - 1));
                v &= ((1 << l) - 1);
                // The prefix length picks a group of t entries and the suffix picks the entry
                // within it.
                bufOut[i] = IRT[(t * (z - 1)) + j];
            }
            if (l > 0)
            {
                throw new Exception("ntogo > 0 !");
            }
        }

        /// <summary>
        /// Running sum that turns differences back into samples, starting from the previous block's
        /// last sample.
        /// </summary>
        private void integrate(short[] op, short last, int count)
        {
            for (int i = 0; i < count; i++)
            {
                last = (short)(last + op[i]);
                op[i] = last;
            }
        }

        private void unpack(BitStream2 bufIn, short[] bufOut, int nb, int count)
        {
            for (int i = 0; i < count; i++)
            {
                bufOut[i] = FixSign(bufIn.ReadInt(nb), nb);
            }
        }

        // block is a function of the device sample clock but is generally 512 or 1024 (sample rate / 64) at present
        // count is the number of samples read from the file. Nominally this should also be equal to block_length 
        // at present,  the  first chunk is read with count = block_length-1
        private int BlockDecode(BitStream2 bufIn, out short[] buf,
        short last, int count)
        {
            // First 2 bits give the block kind: 0 means fixed-width raw samples, 1 to 3 mean Rice
            // codes.
            int nb = 0;

            int k = bufIn.ReadInt(2); // what kind of input this block is
            if (k == 0)
            { // function F 
                nb = bufIn.ReadInt(4); // first param of function F (count of zeros
                if (nb > 0)
                {
                    // Field value f means f+1 bits per sample; 0 instead brings in a short block
                    // with its own count.
                    nb++; // only if the param is 0 then the block was forced to be 16 zeros.
                }
                else // nb == 0
                {
                    // A 6-bit count gives 1 to 64 samples and must not exceed block_length.
                    int n = bufIn.ReadInt(6) + 1; // count of samples
                    if (n > block_length)
                    {
                        throw new Exception("bad block length");
                    }
                    count = n;
                    k = bufIn.ReadInt(2); // pick up a possible second parameter
                    if (k == 0)
                    { // second zero period is a parameter
                        // Width field of the short block, again stored as one less than the bit
                        // count.
                        nb = bufIn.ReadInt(4) + 1;
                    }
                }
            }
            buf = new short[count];

            if (k > 0)
            {
                unpackr(bufIn, buf, count, k - 1);
            }
            else
            {
                unpack(bufIn, buf, nb, count);

                // no integration for sixteens
                if (nb == 16)
                {
                    return count;
                }

            }
            // Every other kind holds differences from the previous sample.
            integrate(buf, last, buf.Length);

            return buf.Length;
        }

        /// <summary>
        /// uses Shorten 3:2 to decode the data
        /// assumption is that no minimum chunk length is enfored on the file
        /// </summary>
        /// <param name="ch">SUDAR chunk header associated with the data block</param>
        public void ProcessChunk(SudarFile.ChunkHeader ch, ref byte[] buf)
        {
            short[] bufTemp;

            // WARNING - this is an arbitrary value based on the assumption that the channels for a given 
            // SUDAR are the same size (see comment in SudarFile.ChunkHeader for further details
            int[] offset = { 0, 1, 2, 3 }; // 4 is the current maximum number of channels of any of our devices
            // Previous sample of each channel, carried across blocks for integration.
            short[] lastChan = new short[4];

            if (nchan > offset.Length)
                throw new Exception("bad channel count");
            if (block_length <= 0)
                throw new Exception("bad block length");
                        
            // Output holds SampleCount samples for every channel.
            short[] bufOut = new short[(ch.SampleCount) * nchan];

            bs = new BitStream2(buf);
            // read in nchan ints from the input buffer
            // the interleaving increments along the t wo-byte sample dimension, then over
            // the channel dimension
            for (int i = 0; i < nchan; i++)
            {
                // The first sample of every channel is stored raw as 16 bits.
                ushort n = bs.ReadInt(16);
                bufOut[offset[i]] = (short)n;
                lastChan[i] = bufOut[offset[i]];
                // The next slot for a channel is nchan places on, which keeps the output
                // interleaved.
                offset[i] += nchan;
            }

            // loop this logic until we have processed all of the zero length blocks as per the manual
            int rleft = ch.SampleCount - 1; // note we just took the first sample
            while (rleft > 0)
            {
                // we are going to read this fixed number of bits, which is n+1  

                int c = Math.Min(block_length, rleft);
             
                // ch.SampleCount is the current block length in number of samples per channel.
                // SampleCount may be changed by a block 5 options write.  Therefore we must compare 
                // it to BLOCK_LEN and choose the smaller value.

                for (int chan = 0; chan < nchan; chan++)
                {
                    // BlockDecode may return a smaller count for a short block, so c is updated
                    // and used for later channels and rleft.
                    c = BlockDecode(bs, out bufTemp, lastChan[chan], c); // bufTemp is a new array of n shorts len c
                    lastChan[chan] = bufTemp[bufTemp.Length - 1];
                    for (int i = 0; i < bufTemp.Length; i++)
                    {
                        bufOut[offset[chan]] = bufTemp[i];
                        offset[chan] += nchan;
                    }
                }
                // E.g. SampleCount 1025 with block_length 1024: one full block uses the remaining
                // 1024.
                rleft -= c; // rleft represents the block count left so far as this function 
                // it's 0 if we've finished with the block as a whole

            }
            // Output is two bytes per sample, low byte first.
            buf = new byte[bufOut.Length * 2];
            for (int i = 0; i < bufOut.Length; i++)
            {
                buf[i * 2] = (byte) (bufOut[i] & 0xFF);
                buf[i * 2 + 1] = (byte)((bufOut[i] >> 8) & 0xFF);
            }
        }

        public void Close()
        {
        }


        // note -- innerXml could econtain multiple variables for this type of file
        public void Init(LogFileStream log, string innerXml, int id)
        {
            this.id = id;
            XmlDocument ld = new XmlDocument();
            ld.XmlResolver = null;
            ld.LoadXml(innerXml);
            foreach (XmlElement configNode in ld.GetElementsByTagName("CFG"))
            {
                foreach (XmlNode cn in configNode)
                {
                    // block_length must be set here above zero, or ProcessChunk throws.
                    if (cn.Name == "BLKLEN")
                        block_length = Convert.ToInt32(cn.InnerXml);
                    if (cn.Name == "NCHS")
                        nchan = Convert.ToUInt16(cn.InnerXml);
                }
            }
        }


        public string FileType
        {
            get { return "x3v2"; }
        }
    }
}
