using System;
using System.IO;
using SudarHost;

namespace Tests
{
    /// <summary>
    /// A recorder flash image of 512-byte pages, one block per page, 100 blocks per file boundary:
    /// block headers are made by the image maker of stubs/RecorderImage.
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
            MemoryStream payload = new MemoryStream();
            for (uint b = page; b < page + n; b++)
            {
                byte[] h = RecorderImage.ImageMaker.Header(v2, page, b, PageSize, time, serialNo);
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
