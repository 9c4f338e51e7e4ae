/*
 * Flash file-system geometry with derived sizes. Pages per file is pages per block times blocks
 * per file, and FileBoundaries is how many whole files fit in noOfPages.
 */
using System;

namespace SudarHost
{
    public class SudarFsParams
    {
        public uint pageSize;
        public uint PagesPerBlock;
        public uint BlocksPerFile;
        public uint noOfPages;
        public uint PagesPerFile
        {
            get
            {
                return PagesPerBlock * BlocksPerFile;
            }
        }
        public uint FileBoundaries
        {
            get
            {
                return noOfPages / PagesPerFile;
            }
        }
        public uint BytesPerBlock
        {
            get
            {
                return PagesPerBlock * pageSize;
            }
        }

        public ushort CapacityGB
        {
            get
            {
                // Decimal gigabytes, rounded: 1,000,000 pages of 2048 bytes give 2.048e9 bytes, so
                // 2.
                return (ushort)(Math.Round((double)this.noOfPages * this.pageSize / (1e9)));
            }
        }

    }
}
