using System;
using System.IO;
using SudarHost;

namespace Tests
{
    /// <summary>
    /// A recorder flash image of 512-byte pages, one block per page, 100 blocks per file boundary:
    /// block headers are made and CRC'd with the program's own Serializer and Crc.
    /// </summary>
    class FlashImage
    {
        public const int PageSize = 512;
        public readonly byte[] image;

        public FlashImage(int pages)
        {
            image = new byte[pages * PageSize];
            for (int i = 0; i < image.Length; i++)
                image[i] = 0xFF;
        }

        /// <summary>Writes a recording of n blocks from page on; gives the payload of its blocks.</summary>
        public byte[] Recording(uint page, int n, bool v2, uint time, uint serialNo = 0)
        {
            Serializer se = new Serializer(EndianMode.BIG_16BIT);
            MemoryStream payload = new MemoryStream();
            for (uint b = page; b < page + n; b++)
            {
                byte[] h;
                if (v2)
                {
                    var hv2 = new SudarFile.BlockHeaderV2 { id = 0x6ABC, fileStartBlock = page, blockNumber = b, blockLength = PageSize, timeUS = time, serialNo = serialNo };
                    hv2.Crc = Crc.crc.calc(se.Serialize(hv2), 28);
                    h = se.Serialize(hv2);
                }
                else
                {
                    var hv1 = new SudarFile.BlockHeaderV1 { id = 0x5ABC, fileStartBlock = page, blockNumber = b, blockLength = PageSize, timeUS = time };
                    hv1.Crc = Crc.crc.calc(se.Serialize(hv1), 20);
                    h = se.Serialize(hv1);
                }
                h.CopyTo(image, b * PageSize);
                for (int i = h.Length; i < PageSize; i++)
                {
                    image[b * PageSize + i] = (byte)(b * 7 + i);
                    payload.WriteByte(image[b * PageSize + i]);
                }
            }
            return payload.ToArray();
        }

        /// <summary>Connects to the recorder stand-in with a card holding this image, of cardPages pages
        /// (null: the stand-in's nominal card).</summary>
        public Sudar Connect(string cardPages)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            Environment.SetEnvironmentVariable("SUDAR_CARD_PAGES", cardPages);
            Environment.SetEnvironmentVariable("SUDAR_FLASH_IMAGE", file);
            Sudar sudar = new Sudar();
            sudar.Open(SudarUsbIO.GetDeviceList()[0]);
            File.Delete(file);
            Environment.SetEnvironmentVariable("SUDAR_CARD_PAGES", null);
            Environment.SetEnvironmentVariable("SUDAR_FLASH_IMAGE", null);
            return sudar;
        }
    }
}
