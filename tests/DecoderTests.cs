/*
 * Builds recorder offload files in memory, writes each one to a temporary directory under one
 * fixed name, runs SudarFileDecoder on it and checks the files the decoder leaves beside it. The
 * success test checks several things: the WAV header byte for byte, the samples against the
 * generated PCM, a read back through WavFileReader, and the CSV and log outputs. The failure test
 * flips single bits and declares an unknown file type, then checks the error results. Every Decode
 * call reuses the same file name, so each call overwrites the previous input and its outputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RecorderImage;
using SudarDataProc;
using SudarHost;
using Xunit;

namespace Tests
{
    public class DecoderTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the name gives each test its own directory, and Dispose deletes it
        /// recursively along with everything the decoder wrote.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "decoder-tests-" + Guid.NewGuid().ToString("N"));

        public DecoderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        SudarProcessResult Decode(byte[] file)
        {
            // The decoder names its outputs from this base name, which is why the assertions look
            // for 4321.wav, 4321.log and 4321.<suffix>.csv in the same directory.
            string name = Path.Combine(dir, "4321.sud");
            File.WriteAllBytes(name, file);
            return SudarFileDecoder.Decode(name);
        }

        // Every chunk of audio holds a raw 16-bit, a fixed-width difference and a block of each
        // Rice code (code 0 with a click whose code is longer than 32 bits).
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void DecodesX3AndCsvChunksIntoWavAndCsv(int nchan)
        {
            RecorderFile f = new RecorderFile(nchan, 3, 1714564800);
            // Checks a precondition before decoding: every count in f.x3.kinds equals three times
            // the channel count, which is 6 with two channels.
            Assert.All(f.x3.kinds, n => Assert.Equal(3 * nchan, n));

            SudarProcessResult r = Decode(RecorderFile.OffloadFile(f.chunks, f.time));

            Assert.Equal(SudarProcessResult.resultEnum.prSuccess, r.result);
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, "4321.wav"));
            // Each 16-bit sample takes two bytes, so the data size is the interleaved sample count
            // times 2.
            int dataBytes = f.pcm.Length * 2;
            MemoryStream h = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(h);
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the data plus the 36 header bytes after this field. A 16-byte
            // fmt chunk follows, with format 1, byte rate = rate × channels × 2 and block align =
            // 2 × channels.
            bw.Write(dataBytes + 36);
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)nchan);
            bw.Write(RecorderFile.SampleRate);
            bw.Write(RecorderFile.SampleRate * (uint)nchan * 2);
            bw.Write((short)(2 * nchan));
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(dataBytes);
            Assert.Equal(h.ToArray(), wav.Take(44).ToArray());
            short[] samples = new short[(wav.Length - 44) / 2];
            Buffer.BlockCopy(wav, 44, samples, 0, samples.Length * 2);
            Assert.Equal(f.pcm, samples);
            // Read back: frames count from the first data byte, and a read past the end gives what is left.
            using (WavFileReader reader = new WavFileReader(Path.Combine(dir, "4321.wav")))
            {
                // Only channel 0 is compared, as every nchan-th interleaved sample. After skipping
                // one frame, asking for the full count returns Length − 1 values.
                reader.SeekSamples(1, SeekOrigin.Begin);
                short[] first = f.pcm.Where((v, i) => i % nchan == 0).ToArray();
                Assert.Equal(first.Skip(1), reader.ReadInt16((uint)first.Length));
            }
            // A file that is no WAV is refused and not left open.
            string log = Path.Combine(dir, "4321.log");
            Assert.Throws<WavFileBadFormatException>(() => new WavFileReader(log));
            File.AppendAllText(log, "");
            // The CSV output is the header line, a platform newline, then the generated chunk text
            // unchanged.
            Assert.Equal(RecorderFile.CsvHeader + Environment.NewLine + f.csv,
                File.ReadAllText(Path.Combine(dir, "4321." + RecorderFile.CsvSuffix + ".csv")));
            Assert.Contains("FTYPE=\"x3v2\"", File.ReadAllText(Path.Combine(dir, "4321.log")));
        }

        [Fact]
        public void BrokenFilesGiveErrors()
        {
            RecorderFile f = new RecorderFile(1, 1, 1714564800);
            byte[] file = RecorderFile.OffloadFile(f.chunks, f.time);
            byte[] badHeader = (byte[])file.Clone();
            // A one-bit flip in byte 3 must make the decoder reject the offload header with this
            // exact message.
            badHeader[3] ^= 1;
            byte[] badChunk = (byte[])file.Clone();
            // Offset 30 plus one chunk header plus one lands one byte into the first chunk's data.
            // The flipped bit there must be caught as a CRC error.
            badChunk[30 + SudarFile.ChunkHeader.Length + 1] ^= 1;
            // A config chunk whose UTF-16 text declares an unknown FTYPE; the error message must
            // name that type.
            byte[] unknownType = RecorderFile.OffloadFile(RecorderFile.Chunk(0,
                Encoding.Unicode.GetBytes("<CFG ID=\"1\" FTYPE=\"flac\"></CFG>"), 0, f.time), f.time);

            Assert.Equal("Bad offload file header", Decode(badHeader).message);
            SudarProcessResult r = Decode(badChunk);
            Assert.Equal(SudarProcessResult.resultEnum.prError, r.result);
            Assert.Contains("CRC", r.message);
            r = Decode(unknownType);
            Assert.Equal(SudarProcessResult.resultEnum.prError, r.result);
            Assert.Contains("flac", r.message);
            // After the three failed decodes, no data handlers are left registered.
            Assert.Empty(SudarDataHandlers.handlers);
        }
    }
}
