/*
 * Drives the host library against a simulated recorder. FlashImage builds a card image of pages
 * and writes recordings at chosen start pages. Connect then attaches the image as a USB device, so
 * Sudar and SudarFile talk to it as they would to hardware. SudarTests covers connecting, listing,
 * downloading, deleting, formatting, firmware upload and the DSP bootloader. SudarRuleTests checks
 * the rules underneath without a device: serializer endian modes, the CRC, block header layouts
 * and the bit reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LibUsbDotNet;
using SudarHost;
using Xunit;

namespace Tests
{
    // Tests that attach the recorder stand-in share its process-wide state: they run in this collection.
    [Collection("Recorder stand-in")]
    public class SudarTests
    {
        /// <summary>
        /// Unix times in seconds. TimeB is TimeA plus 86400 and TimeC is TimeB plus 13600.
        /// </summary>
        const uint TimeA = 1700000000, TimeB = 1700086400, TimeC = 1700100000;
        /// <summary>
        /// The firmware and offloader images are read from the test assembly's directory.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>A card of 10 file boundaries: A (V1) fills boundary 1, B (V2) spans 2 and 3, C (V1) at 5.</summary>
        static Sudar CardWithRecordings(out byte[] payloadA, out byte[] payloadB)
        {
            FlashImage img = new FlashImage(600);
            // The arguments are start page, page count, whether a V2 header is used, time and, for
            // V2, a serial. The returned payload is what a download must reproduce.
            payloadA = img.Recording(100, 100, false, TimeA);
            payloadB = img.Recording(200, 150, true, TimeB, 4242);
            img.Recording(500, 10, false, TimeC);
            return img.Connect("1000");
        }

        static List<SudarFile> List(Sudar sudar, bool useUtc = true)
        {
            // The callback never cancels. useUtc chooses whether dates stay UTC or are converted
            // to local time.
            return SudarFile.GetFileList(sudar, (s, p) => false, false, useUtc);
        }

        [Fact]
        public void ConnectReadsIdentityFsParamsAndStatus()
        {
            // Exactly one recorder must be enumerated.
            Assert.Single(SudarUsbIO.GetDeviceList());
            Sudar sudar = new FlashImage(1).Connect(null);
            Assert.Equal("90517", sudar.HwSerial);
            // Before a serial is set, SerialNumber equals HwSerial. Setting 321 changes
            // SerialNumber only once the id is re-read, and HwSerial keeps its value.
            Assert.Equal(sudar.HwSerial, sudar.SerialNumber);
            Assert.Contains("HF", sudar.modelName);
            Assert.Equal("3.2.7", sudar.FirmwareVersion);
            Assert.Equal(32, sudar.FsParams.CapacityGB);
            // The status temperature is in hundredths of a degree, hence the division by 100.
            Assert.InRange(sudar.LastStatusPacket.temperature / 100.0, 21, 22);
            // The recorder clock must be within five seconds of the host's UTC time.
            Assert.InRange((sudar.Time - DateTime.UtcNow).TotalSeconds, -5, 5);

            Assert.True(sudar.setSerialNumber(321) && sudar.RefreshId());
            Assert.Equal("321", sudar.SerialNumber);
            Assert.Equal("90517", sudar.HwSerial);
        }

        [Fact]
        public void FileListFindsRecordingsWithBoundariesDatesAndUsage()
        {
            byte[] a, b;
            Sudar sudar = CardWithRecordings(out a, out b);
            List<SudarFile> files = List(sudar);
            Assert.Equal(new uint[] { 100, 200, 500 }, files.Select(f => f.startPage));
            // B spans two file boundaries, while A and C each fit in one.
            Assert.Equal(new ushort[] { 1, 2, 1 }, files.Select(f => f.fileBoundaries));
            // Dates are Unix seconds from the block header, kept in UTC here. The last assertion
            // repeats the listing with useUtc false and expects local time.
            Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(TimeB), files[1].date);
            // The description is a serial, then a timestamp text. V1 files use the hardware
            // serial, and V2 files use the serial stored in the header, here 4242.
            Assert.Equal("90517.231114221320", files[0].description);
            Assert.Equal("4242.231115221320", files[1].description);
            // The last boundary holding a good header is the fifth of ten.
            Assert.Equal(50, sudar.PercentFileSystemUsed);
            Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(TimeC).ToLocalTime(), List(sudar, false)[2].date);
        }

        [Fact]
        public void DownloadWritesHeaderAndBlockPayloadsToTheFileEnd()
        {
            byte[] a, b;
            Sudar sudar = CardWithRecordings(out a, out b);
            List<SudarFile> files = List(sudar);
            string fileName = Path.GetTempFileName();
            try
            {
                // A stops at B's first block, B at the erased page after its last block.
                foreach (var (file, payload) in new[] { (files[0], a), (files[1], b) })
                {
                    Assert.Equal(SudarProcessResult.resultEnum.prSuccess, file.Download(fileName, sudar, (s, p) => false).result);
                    using (FileStream fs = File.OpenRead(fileName))
                    {
                        SudarFile.SudarOffloadFileHeader h = SudarFile.SudarOffloadFileHeader.Deserialise(fs);
                        Assert.Equal(512u, h.BlockLength);
                        // The header records the device time at download, so it must be within
                        // five seconds of now.
                        Assert.InRange((long)h.DeviceTime - UnixDateTime.ConvertToUnixTime(DateTime.UtcNow), -5, 5);
                        // The test asks for one byte more than the payload. ReadBytes returns
                        // fewer bytes at end of stream, so any trailing byte would break the
                        // equality.
                        Assert.Equal(payload, new BinaryReader(fs).ReadBytes(payload.Length + 1));
                    }
                }
                int calls = 0;
                // A callback that returns true cancels on its first call. The partial file must be
                // shorter than a full download of B, which is 30 header bytes plus the payload.
                Assert.Equal(SudarProcessResult.resultEnum.prCancelled, files[1].Download(fileName, sudar, (s, p) => ++calls > 0).result);
                Assert.Equal(1, calls);
                Assert.True(new FileInfo(fileName).Length < 30 + b.Length);
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        [Fact]
        public void DeleteRemovesARecordingAndFormatRemovesAll()
        {
            byte[] a, b;
            Sudar sudar = CardWithRecordings(out a, out b);
            // B on a card of two pages a block: its 200 pages hold 100 blocks.
            SudarFile b2 = List(sudar)[1];
            // Delete works in blocks per file boundary. 50 blocks × 2 pages gives 100 pages per
            // boundary, and B's two boundaries give its 200 pages.
            b2.pagesPerBlock = 2;
            b2.blocksPerFile = 50;
            b2.Delete(sudar);
            // Only B is removed. A and C keep their start pages and one boundary each.
            Assert.Equal(new uint[] { 100, 500 }, List(sudar).Select(f => f.startPage));
            Assert.Equal(new ushort[] { 1, 1 }, List(sudar).Select(f => f.fileBoundaries));
            // After a format nothing is listed and usage drops to 0.
            SudarFile.FormatFS(sudar, (s, p) => false);
            Assert.Empty(List(sudar));
            Assert.Equal(0, sudar.PercentFileSystemUsed);
        }

        [Fact]
        public void SerialFlashFirmwareReachesTheRecorder()
        {
            Sudar sudar = new FlashImage(2).Connect(null);
            int last = -1;
            // The progress callback records the last percentage and returns false so the upload
            // continues. The final report must be 100.
            sudar.UpdateSerialFlashFirmware(Path.Combine(Dir, "SoundtrapMainApp.bin"), (s, p) => { last = p; return false; });
            // Recorder.Current holds the bytes the simulated recorder received.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "SoundtrapMainApp.bin")), Recorder.Current.Firmware);
            Assert.Equal(100, last);
        }

        [Fact]
        public void BootloaderSendsTheOffloaderOnceInSwappedPacketsOfSixtyFourAndATail()
        {
            string sink = Path.GetTempFileName();
            // The bootloader writes to the path named in this variable, a temp file here. The
            // finally block clears the variable so later tests see the default.
            Environment.SetEnvironmentVariable("SUDAR_BOOT_DEVICE", sink);
            try
            {
                // Packets is static, so it is cleared first; otherwise packets from earlier runs
                // would be counted.
                BootDevice.Packets.Clear();
                new DspBootloader().Init();
                byte[] image = File.ReadAllBytes(Path.Combine(Dir, "SoundTrapOffloader.bin"));
                // Expected sizes are length/64 packets of 64, then one packet of the remainder. A
                // 1000-byte image gives 15 of 64 and a tail of 40. An exact multiple of 64 would
                // expect a zero-length tail.
                Assert.Equal(Enumerable.Repeat(64, image.Length / 64).Concat(new[] { image.Length % 64 }), BootDevice.Packets.Select(p => p.Length));
                byte[] sent = File.ReadAllBytes(sink);
                Assert.Equal(image.Length, sent.Length);
                // Bytes are swapped in pairs: sent[i] is image[i ^ 1], so bytes 0 and 1 trade
                // places, then 2 and 3, and so on.
                for (int i = 0; i < image.Length; i++)
                    Assert.Equal(image[i ^ 1], sent[i]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SUDAR_BOOT_DEVICE", null);
                File.Delete(sink);
            }
        }
    }

    public class SudarRuleTests
    {
        [Fact]
        public void SerializerSwapsHalvesOfWideValuesOnlyInBig16BitMode()
        {
            var big = new Serializer(EndianMode.BIG_16BIT);
            // BIG_16BIT writes each 16-bit word low byte first but puts the high word first, so
            // 0x11223344 becomes 22 11 44 33. A lone ushort stays plain little-endian.
            Assert.Equal(new byte[] { 0x22, 0x11, 0x44, 0x33 }, big.Serialize(0x11223344u));
            Assert.Equal(new byte[] { 0x34, 0x12 }, big.Serialize((ushort)0x1234));
            // LITTLE writes the value fully reversed, 44 33 22 11.
            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, new Serializer(EndianMode.LITTLE).Serialize(0x11223344u));
            var cfg = new SudarConfig { startTime = 0xA1B2C3D4, channelEnable = 3 };
            // UpdateCrc runs before Serialise so that the round-tripped copy passes CheckCrc.
            cfg.UpdateCrc(EndianMode.BIG_16BIT);
            var back = (SudarConfig)big.Deserialize(typeof(SudarConfig), new MemoryStream(cfg.Serialise(EndianMode.BIG_16BIT)));
            Assert.True(back.startTime == 0xA1B2C3D4 && back.channelEnable == 3 && back.CheckCrc(EndianMode.BIG_16BIT));
            // An array takes its count from the rest of the stream.
            Assert.Equal(new short[] { 1, -2, 3 }, (short[])big.Deserialize(typeof(short[]), new MemoryStream(new byte[] { 1, 0, 0xFE, 0xFF, 3, 0 })));
            // Static fields are left out; a bool is one byte; an array field after others reads its own type.
            byte[] bytes = big.Serialize(new Packet { on = true, flags = 5, words = new uint[] { 0x11223344, 7 } });
            // The bool writes 1 and flags writes 5. Each uint then follows in BIG_16BIT order, so
            // 7 becomes 00 00 07 00. No length prefix is written, and Made adds nothing.
            Assert.Equal(new byte[] { 1, 5, 0x22, 0x11, 0x44, 0x33, 0, 0, 7, 0 }, bytes);
            Packet back2 = (Packet)big.Deserialize(typeof(Packet), new MemoryStream(bytes));
            Assert.True(back2.on && back2.flags == 5);
            Assert.Equal(new uint[] { 0x11223344, 7 }, back2.words);
            // A string field writes nothing rather than recursing.
            Assert.Equal(26, big.Serialize(new SudarFile("File 0")).Length);
        }

        public class Packet
        {
            public static ushort Made = 9;
            public bool on;
            public byte flags;
            public uint[] words;
        }

        [Fact]
        public void CrcIsCcittFalseOverTheGivenLength()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789xyz");
            // 0x29B1 is the standard CRC-16/CCITT-FALSE check value for "123456789". Only the
            // first 9 bytes are used, and a length of 0 returns the initial value 0xFFFF.
            Assert.Equal(0x29B1, Crc.crc.calc(check, 9));
            Assert.Equal(0xFFFF, Crc.crc.calc(check, 0));
        }

        [Fact]
        public void BlockHeaderLayoutFollowsTheSecondByteAndCrcSkipsTheLastFourBytes()
        {
            FlashImage img = new FlashImage(2);
            // Two one-page recordings at pages 0 and 1: V1 first, then V2 with serial 77. The
            // second header starts at byte 512.
            img.Recording(0, 1, false, 5);
            img.Recording(1, 1, true, 5, 77);
            byte[] raw = img.image;
            // Deserialise chooses the V1 or V2 layout from the header's second byte.
            var v1 = SudarFile.BlockHeader.Deserialise(raw.Take(512).ToArray());
            var v2 = SudarFile.BlockHeader.Deserialise(raw.Skip(512).ToArray());
            Assert.True(v1 is SudarFile.BlockHeaderV1 && v1.IdIsGood && v1.CheckCrc() && v1.HeaderLength == 24);
            Assert.True(v2 is SudarFile.BlockHeaderV2 && v2.IdIsGood && v2.CheckCrc() && ((SudarFile.BlockHeaderV2)v2).serialNo == 77);
            raw[22] ^= 0xFF;  // pack2 of V1 lies outside the CRC, blockLength inside it
            Assert.True(SudarFile.BlockHeader.Deserialise(raw.Take(512).ToArray()).CheckCrc());
            // Byte 12 lies inside the CRC range, so flipping it must fail the check.
            raw[12] ^= 0xFF;
            Assert.False(SudarFile.BlockHeader.Deserialise(raw.Take(512).ToArray()).CheckCrc());
        }

        [Fact]
        public void BitStreamReadsMsbFirstAcrossWords()
        {
            // Bits come from 16-bit little-endian words, most significant bit first, so the stream
            // reads as 0x1234 and then 0xABCD.
            var bs = new BitStream2(new byte[] { 0x34, 0x12, 0xCD, 0xAB, 0x00 });
            Assert.Equal(0x1, bs.ReadInt(4));
            // After the top nibble 1, the next 16 bits are 234 from the first word and A from the
            // second, giving 0x234A.
            Assert.Equal(0x234A, bs.ReadInt(16));
            long v;
            // 0xBCD: bits 1011 1100 1101; reading on until the value reaches 5 takes 101 (3 bits).
            Assert.Equal(3, bs.ReadIntLargerThan(5, out v));
            Assert.Equal(5, v);
            // Only 9 bits of the second word remain, and the lone trailing byte adds none, so
            // reading 16 more bits runs past the end.
            Assert.Throws<EndOfStreamException>(() => bs.ReadInt(16));
        }
    }
}
