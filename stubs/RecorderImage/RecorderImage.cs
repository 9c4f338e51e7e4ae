// Makes a flash image for the recorder stand-in (stubs/LibUsbDotNet): each file holds a CFG chunk 0,
// test audio X3-encoded (raw 16-bit, fixed-width difference and Rice blocks: the inverse of
// X3Handler) and CSV text chunks, cut into 512-byte-page blocks with V1/V2 block headers and laid
// on file boundaries (one page per block, 100 blocks per boundary, as the stand-in reports).
// Usage: mono RecorderImage.exe IMAGE_FILE, then SUDAR_FLASH_IMAGE=IMAGE_FILE for the stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SudarHost;

namespace RecorderImage
{
    /// <summary>
    /// For every block of every channel writes the cheapest of raw 16-bit samples, fixed-width
    /// differences and Rice-coded differences (codes 0 to 2), in 16-bit words, MSB first.
    /// </summary>
    public class X3Encoder
    {
        static readonly int[] RSUFFS = { 0, 1, 3 };
        /// <summary>Blocks written of each kind: raw 16-bit, fixed-width, Rice code 0, 1, 2.</summary>
        public int[] kinds = new int[5];
        List<ushort> words = new List<ushort>();
        uint acc;
        int nacc;

        void Put(uint v, int nbits)
        {
            for (int i = nbits - 1; i >= 0; i--)
            {
                acc = (acc << 1) | ((v >> i) & 1);
                if (++nacc == 16)
                {
                    words.Add((ushort)acc);
                    acc = 0;
                    nacc = 0;
                }
            }
        }

        /// <summary>
        /// Encodes interleaved samples: the first sample of each channel raw, then blocks of up to
        /// blockLen samples, channel after channel.
        /// </summary>
        public byte[] Encode(short[] pcm, int nchan, int blockLen)
        {
            words.Clear();
            int frames = pcm.Length / nchan;
            short[] last = new short[nchan];
            for (int ch = 0; ch < nchan; ch++)
            {
                Put((ushort)pcm[ch], 16);
                last[ch] = pcm[ch];
            }
            for (int pos = 1, c; pos < frames; pos += c)
            {
                c = Math.Min(blockLen, frames - pos);
                for (int ch = 0; ch < nchan; ch++)
                {
                    short[] s = new short[c];
                    for (int i = 0; i < c; i++)
                        s[i] = pcm[(pos + i) * nchan + ch];
                    Block(s, last[ch]);
                    last[ch] = s[c - 1];
                }
            }
            if (nacc > 0)
                Put(0, 16 - nacc);
            byte[] b = new byte[words.Count * 2];
            for (int i = 0; i < words.Count; i++)
            {
                b[i * 2] = (byte)words[i];
                b[i * 2 + 1] = (byte)(words[i] >> 8);
            }
            return b;
        }

        static int RiceIndex(int v)
        {
            return v >= 0 ? 2 * v : -2 * v - 1;
        }

        void Block(short[] s, short last)
        {
            int c = s.Length;
            int[] d = new int[c];
            int nb = 2;
            for (int i = 0; i < c; i++)
            {
                d[i] = (short)(s[i] - last);
                last = s[i];
                while (d[i] < -(1 << (nb - 1)) || d[i] >= (1 << (nb - 1)))
                    nb++;
            }
            int kind = 0, best = 6 + 16 * c;
            if (nb < 16 && 6 + nb * c < best)
            {
                kind = 1;
                best = 6 + nb * c;
            }
            for (int code = 0; code < 3; code++)
            {
                int cost = 2;
                foreach (int v in d)
                {
                    if (RiceIndex(v) > 52)
                    {
                        cost = int.MaxValue;
                        break;
                    }
                    cost += (RiceIndex(v) >> RSUFFS[code]) + 1 + RSUFFS[code];
                }
                if (cost < best)
                {
                    kind = code + 2;
                    best = cost;
                }
            }
            kinds[kind]++;
            if (kind == 0)
            {
                Put(0, 2);
                Put(15, 4);
                foreach (short v in s)
                    Put((ushort)v, 16);
            }
            else if (kind == 1)
            {
                Put(0, 2);
                Put((uint)nb - 1, 4);
                foreach (int v in d)
                    Put((uint)v & ((1u << nb) - 1), nb);
            }
            else
            {
                int sfx = RSUFFS[kind - 2];
                Put((uint)kind - 1, 2);
                foreach (int v in d)
                {
                    for (int z = RiceIndex(v) >> sfx; z > 0; z--)
                        Put(0, 1);
                    Put(1, 1);
                    Put((uint)RiceIndex(v), sfx);
                }
            }
        }
    }

    /// <summary>
    /// One recorder file as a run of chunks: CFG chunk 0 (id 1 x3v2 audio, id 2 wav fed from id 1,
    /// id 3 csv), then per audio chunk an X3 chunk and a csv line.
    /// </summary>
    public class RecorderFile
    {
        public const int BlockLen = 64;
        public const uint SampleRate = 48000;
        public const string CsvHeader = "time,temperature";
        public const string CsvSuffix = "sensor";
        /// <summary>The raw first sample, then one block of each signal below.</summary>
        const int ChunkFrames = 1 + 5 * BlockLen;
        static readonly int[] Rice1Pattern = { 0, 1, 2, 3, 4, 5 };
        static readonly int[] Rice2Pattern = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 1, 2, 3, 4, 5, 6, 40 };

        public int nchan;
        public uint time;
        public short[] pcm;
        public string csv = "";
        public X3Encoder x3 = new X3Encoder();
        public byte[] chunks;

        public RecorderFile(int nchan, int audioChunks, uint time)
        {
            this.nchan = nchan;
            this.time = time;
            MemoryStream ms = new MemoryStream();
            string cfg = string.Format("<CFG ID=\"1\" FTYPE=\"x3v2\"><BLKLEN>{0}</BLKLEN><NCHS>{1}</NCHS></CFG>" +
                "<CFG ID=\"2\" FTYPE=\"wav\" SRCID=\"1\"><FS>{2}</FS><NCHS>{1}</NCHS></CFG>" +
                "<CFG ID=\"3\" FTYPE=\"csv\"><SUFFIX>{3}</SUFFIX><HEADER>{4}</HEADER></CFG>",
                BlockLen, nchan, SampleRate, CsvSuffix, CsvHeader);
            Write(ms, Chunk(0, Encoding.Unicode.GetBytes(cfg), 0, time));
            pcm = new short[audioChunks * ChunkFrames * nchan];
            Random rnd = new Random(nchan);
            for (int k = 0; k < audioChunks; k++)
            {
                short[] p = new short[ChunkFrames * nchan];
                for (int ch = 0; ch < nchan; ch++)
                {
                    int v = 0, start = 0;
                    for (int f = 1; f < ChunkFrames; f++)
                    {
                        int j = (f - 1) % BlockLen;
                        if (j == 0)
                            start = v;
                        switch ((f - 1) / BlockLen)
                        {
                            case 0: v = j == 10 ? 20 + ch : 0; break;               // a click in silence: Rice code 0
                            case 1: v += Value(Rice1Pattern[(j + ch) % 6]); break;  // Rice code 1
                            case 2: v += Value(Rice2Pattern[(j + ch) % 16]); break; // Rice code 2
                            case 3: v = start + (int)(3000 * Math.Sin(2 * Math.PI * (j + 1) / (50 + 7 * ch))); break; // fixed width
                            default: v = rnd.Next(-32768, 32768); break;            // raw 16-bit
                        }
                        p[f * nchan + ch] = (short)v;
                    }
                }
                Array.Copy(p, 0, pcm, k * p.Length, p.Length);
                Write(ms, Chunk(1, x3.Encode(p, nchan, BlockLen), ChunkFrames, time + (uint)k));
                string line = string.Format(CultureInfo.InvariantCulture, "{0},{1:0.00}\r\n", time + k, 12.5 + 0.25 * k);
                csv += line;
                Write(ms, Chunk(3, Encoding.Unicode.GetBytes(line), 0, time + (uint)k));
            }
            chunks = ms.ToArray();
        }

        static void Write(Stream s, byte[] b)
        {
            s.Write(b, 0, b.Length);
        }

        static int Value(int riceIndex)
        {
            return (riceIndex & 1) == 0 ? riceIndex / 2 : -(riceIndex + 1) / 2;
        }

        /// <summary>A chunk: its header (CRCs over BIG_16BIT serialisation), then the data.</summary>
        public static byte[] Chunk(ushort id, byte[] data, int samples, uint time)
        {
            SudarFile.ChunkHeader ch = new SudarFile.ChunkHeader();
            ch.magicNo = 0xA952;
            ch.ChunkId = id;
            ch.DataLength = (ushort)data.Length;
            ch.SampleCount = (ushort)samples;
            ch.TimeS = time;
            ch.DataCrc = Crc.crc.calc(data, data.Length);
            Serializer se = new Serializer(EndianMode.BIG_16BIT);
            byte[] b = se.Serialize(ch);
            ch.HeaderCrc = Crc.crc.calc(b, b.Length - sizeof(ushort));
            MemoryStream ms = new MemoryStream();
            Write(ms, se.Serialize(ch));
            Write(ms, data);
            return ms.ToArray();
        }

        /// <summary>The file as Download leaves it: an offload file header, then the chunks.</summary>
        public static byte[] OffloadFile(byte[] chunks, uint time)
        {
            SudarFile.SudarOffloadFileHeader sh = new SudarFile.SudarOffloadFileHeader();
            sh.HostTime = time;
            sh.DeviceTime = time;
            sh.BlockLength = 512;
            MemoryStream ms = new MemoryStream();
            byte[] b = sh.CRCandSerialize();
            Write(ms, b);
            Write(ms, chunks);
            return ms.ToArray();
        }
    }

    public static class ImageMaker
    {
        public const uint PageSize = 512;
        public const uint DemoSerial = 4321;

        /// <summary>
        /// Lays the files on file boundaries from boundary 1, each in blocks of consecutive numbers
        /// (V1 headers for even files, V2 for odd ones); the last block of a file counts only the
        /// bytes it holds, and everything else stays erased (0xFF).
        /// </summary>
        public static byte[] Make(IList<RecorderFile> files, uint pagesPerBlock, uint blocksPerFile)
        {
            uint blockBytes = pagesPerBlock * PageSize;
            MemoryStream img = new MemoryStream();
            uint block = blocksPerFile;
            for (int n = 0; n < files.Count; n++)
            {
                byte[] data = files[n].chunks;
                uint startBlock = block;
                for (int pos = 0; pos < data.Length; block++)
                {
                    int hdr = n % 2 == 0 ? 24 : 32;
                    int len = (int)Math.Min(blockBytes - hdr, data.Length - pos);
                    byte[] b = Header(hdr == 32, startBlock, block, (uint)(hdr + len), files[n].time, DemoSerial);
                    Erase(img, block * blockBytes);
                    img.Write(b, 0, b.Length);
                    img.Write(data, pos, len);
                    pos += len;
                }
                block = (block + blocksPerFile - 1) / blocksPerFile * blocksPerFile;
            }
            Erase(img, block * blockBytes);
            return img.ToArray();
        }

        /// <summary>
        /// A V1 (24-byte) or V2 (32-byte) block header, CRC'd with the program's own Serializer and Crc.
        /// </summary>
        public static byte[] Header(bool v2, uint startBlock, uint block, uint length, uint time, uint serialNo)
        {
            Serializer se = new Serializer(EndianMode.BIG_16BIT);
            if (!v2)
            {
                SudarFile.BlockHeaderV1 h = new SudarFile.BlockHeaderV1 { id = 0x5ABC, fileStartBlock = startBlock, blockNumber = block, blockLength = length, timeUS = time };
                h.Crc = Crc.crc.calc(se.Serialize(h), 24 - sizeof(uint));
                return se.Serialize(h);
            }
            SudarFile.BlockHeaderV2 h2 = new SudarFile.BlockHeaderV2 { id = 0x6ABC, fileStartBlock = startBlock, blockNumber = block, blockLength = length, timeUS = time, serialNo = serialNo };
            h2.Crc = Crc.crc.calc(se.Serialize(h2), 32 - sizeof(uint));
            return se.Serialize(h2);
        }

        static void Erase(MemoryStream img, long upTo)
        {
            while (img.Length < upTo)
                img.WriteByte(0xFF);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: RecorderImage.exe IMAGE_FILE");
                return 1;
            }
            uint t = UnixDateTime.ConvertToUnixTime(new DateTime(2024, 5, 1, 12, 0, 0));
            RecorderFile[] files = { new RecorderFile(2, 8, t), new RecorderFile(1, 4, t + 3600) };
            File.WriteAllBytes(args[0], Make(files, 1, 100));
            foreach (RecorderFile f in files)
                Console.WriteLine("{0}-channel file: {1} samples, {2} csv lines, blocks raw/fixed/rice0/rice1/rice2 {3}",
                    f.nchan, f.pcm.Length / f.nchan, f.csv.Split('\n').Length - 1, string.Join("/", f.x3.kinds));
            Console.WriteLine("wrote {0}", args[0]);
            return 0;
        }
    }
}
