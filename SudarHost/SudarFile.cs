/*
 * Finds recordings on a device's flash file system and copies them to local files. GetFileList
 * steps through the flash one file boundary at a time, reading 512 bytes at each slot. A block
 * header whose block number equals its file start block starts a new SudarFile, and each later
 * valid header adds one boundary to the latest file. Download reads a file block by block from
 * startPage, writes a CRC-stamped offload header and then each block's payload without its header,
 * and stops at the first block that fails validation or has a different start block. Read
 * sequences first set a page increment and an address through FlashSetAddress, while Delete and
 * FormatFS erase page ranges with FLASH_FORMAT.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SudarHost
{
	public class SudarFile
	{
		public DateTime date;
		public uint index;
		public string description;
		
		public uint startPage;
		public uint startBlock;
		public uint blockLength;
		/// <summary>
		/// Shared by GetFileList, FlashSetAddress and Download as the retry budget for reads and
		/// addressing.
		/// </summary>
		const int NoOfRetries = 10;
		
		/// <summary>
		/// Number of file-boundary slots this file spans; GetFileList sets it to 1 and adds one for
		/// each continuation header.
		/// </summary>
		public ushort fileBoundaries;
		
		/// <summary>
		/// A true return asks for cancellation: FormatFS stops early and Download returns
		/// prCancelled, while GetFileList ignores it.
		/// </summary>
		public delegate bool ProgressCallback(string status, int percentComplete);
		
		public uint blocksPerFile;
		public uint pagesPerBlock;
		
		#region Offloaded File Header
		
		/// <summary>
		/// Written at the start of every downloaded file; Download fills only DeviceTime, HostTime
		/// and BlockLength, so the other fields keep their defaults.
		/// </summary>
		public class SudarOffloadFileHeader
		{
			public ushort HostCodeVersion;
			public uint HostTime;
			
			public byte DeviceType;
			public byte DeviceCodeVersion;
			public uint DeviceTime;
			public uint DeviceIdentifier;
			
			public uint BlockLength;
			public ushort StartBlock;
			public ushort EndBlock;
			public uint NoOfBlocks;
			
			public ushort Crc;
			
			public SudarOffloadFileHeader()
			{}
			
			/// <summary>
			/// The object is serialised twice: first to compute the CRC over everything except the
			/// trailing Crc field, then again so the returned bytes contain that new Crc.
			/// </summary>
			public byte[] CRCandSerialize()
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				byte[] b = se.Serialize(this);
				Crc = global::Crc.crc.calc(b,b.Length - sizeof(ushort));
				return se.Serialize(this);
			}
			
			public bool CheckCrc()
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				byte[] b = se.Serialize(this);
				return Crc == global::Crc.crc.calc(b,b.Length - sizeof(ushort));
			}
			
			/// <summary>
			/// Returns null when deserialisation fails or the stored Crc does not match.
			/// </summary>
			public static SudarOffloadFileHeader Deserialise(Stream buf)
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				SudarOffloadFileHeader c = se.Deserialize(typeof(SudarOffloadFileHeader), buf) as SudarOffloadFileHeader;
				if (c != null && c.CheckCrc())
					return c;
				return null;
			}
		}
		#endregion
		
		#region AUDIO CHUNK HEADER
		public class ChunkHeader
		{
			public ushort magicNo;
			public ushort ChunkId;
			public ushort DataLength;
			public ushort SampleCount;
			public uint TimeS;
			public uint TimeOffsetUs;
			public ushort DataCrc;
			public ushort HeaderCrc;
			
			public bool CheckId() {return magicNo == 0xA952;}
			/// <summary>
			/// The fields add up to 20 bytes: four ushorts (8), two uints (8), then DataCrc and
			/// HeaderCrc (4).
			/// </summary>
			public static ushort Length {get {return 20;}}
			
			public bool CheckCrc()
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				byte[] b = se.Serialize(this);
				return (HeaderCrc == Crc.crc.calc(b, b.Length - sizeof(ushort)));
			}
			
			public static ChunkHeader Deserialise(Stream buf)
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				return se.Deserialize(typeof(ChunkHeader), buf) as ChunkHeader;
			}

		}
		#endregion
		
		#region BLOCK HEADERS
		public abstract class BlockHeader
		{
			public abstract bool CheckCrc();
			public abstract uint BlockNumber{get;}
			public abstract uint TimeUS{get;}
			public abstract uint FileStartBlock {get;}
			public abstract uint BlockLength{get;}
			public abstract bool IdIsGood {get;}
			public abstract ushort HeaderLength {get;}
			
			public static BlockHeader Deserialise(byte[] buf)
			{
				MemoryStream ms = new MemoryStream(buf);
				// A value of 0x6a in byte 1 selects V2 and any other value selects V1; the id is
				// still checked afterwards through IdIsGood. buf must hold at least two bytes.
				Type t = (buf[1] == 0x6a) ? typeof(BlockHeaderV2) : typeof(BlockHeaderV1);
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				return se.Deserialize(t, ms) as BlockHeader;
			}
		}
		
		
		
		#endregion

		#region BLOCK HEADER V1
		public class BlockHeaderV1 : BlockHeader
		{
			public ushort id;
			public ushort pack1;
			public uint fileStartBlock;
			public uint blockNumber;
			public uint blockLength;
			public uint timeUS;
			public ushort Crc;
			public ushort pack2;
			
			public override uint BlockNumber {get {return blockNumber;}}
			public override uint TimeUS {get {return timeUS;}}
			public override uint FileStartBlock {get {return fileStartBlock;}}
			public override uint BlockLength {get {return blockLength;}}
			public override bool IdIsGood{get {return id == 0x5ABC;}}
			/// <summary>
			/// The fields add up to 24 bytes: id and pack1 (4), four uints (16), then Crc and pack2
			/// (4).
			/// </summary>
			public override ushort HeaderLength {get {return 24;}}
			
			public override bool CheckCrc()
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				byte[] b = se.Serialize(this);
				// sizeof(uint) leaves both Crc and pack2 out, so for this 24-byte header the CRC
				// covers bytes 0 to 19.
				return Crc == global::Crc.crc.calc(b,b.Length - sizeof(uint));
			}
			
			public static BlockHeader Deserialise(Stream buf)
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				return se.Deserialize(typeof(BlockHeaderV1), buf) as BlockHeader;
			}
		}
		#endregion
		
		#region BLOCK HEADER V2
		public class BlockHeaderV2 : BlockHeader
		{
			public ushort id;
			public ushort pack1;
			public uint fileStartBlock;
			public uint blockNumber;
			public uint blockLength;
			public uint timeUS;
			public uint serialNo;
			public uint serialNo2;
			public ushort Crc;
			public ushort pack2;
			
			public override uint BlockNumber {get {return blockNumber;}}
			public override uint TimeUS {get {return timeUS;}}
			public override uint FileStartBlock {get {return fileStartBlock;}}
			public override bool IdIsGood{get {return id == 0x6aBC;}}
			/// <summary>
			/// The fields add up to 32 bytes: id and pack1 (4), six uints (24), then Crc and pack2
			/// (4).
			/// </summary>
			public override ushort HeaderLength {get {return 32;}}	
			public override uint BlockLength {get {return blockLength;}}
			
			public override bool CheckCrc()
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				byte[] b = se.Serialize(this);
				return Crc == global::Crc.crc.calc(b,b.Length - sizeof(uint));
			}
			
			public static BlockHeaderV2 Deserialise(Stream buf)
			{
				Serializer se = new Serializer(EndianMode.BIG_16BIT);
				return se.Deserialize(typeof(BlockHeaderV2), buf) as BlockHeaderV2;
			}
		}
		#endregion
		
		
		
		
		public SudarFile(string description)
		{
			this.description = description;
		}
		
		public void Delete(Sudar sudar)
		{
			// The format count is given in pages, so pages per block must be set before calling
			// this.
			if (!sudar.SendCommand(Sudar.SudarCommands.FLASH_FORMAT, 2000, startPage, blocks * pagesPerBlock))
				throw new SudarIOException("Failed To Delete File");
		}
		
		/// <summary>
		/// Example: 3 boundaries of 4 blocks each give 12 blocks, so Delete formats 12 *
		/// pagesPerBlock pages from startPage.
		/// </summary>
		public uint blocks
		{
			get {return (uint)(fileBoundaries) * blocksPerFile;}
		}
		
		#region STATIC METHODS
		
		public static void FormatFS(Sudar sudar, ProgressCallback progressCallback)
		{
			// This is 0x100000 pages per command. Formatting begins at PagesPerFile, which leaves
			// the first file slot untouched.
			const uint page_increment = 0x400000 / 4;
			
			for (uint page = sudar.FsParams.PagesPerFile; page < sudar.FsParams.noOfPages; page+=page_increment)
			{
				int tryCount = 0;
				// The final chunk is shortened to noOfPages - page - 1. For example, page
				// 2,097,152 with noOfPages 2,500,000 formats 402,847 pages.
				uint pageCount = ((page + page_increment) > sudar.FsParams.noOfPages) ? (sudar.FsParams.noOfPages - page - 1) : page_increment;
				do
				{
					if (sudar.SendCommand(Sudar.SudarCommands.FLASH_FORMAT, 2000, page, pageCount))
						break;
					// Because the check uses a post-increment, the exception is thrown after the
					// seventh failed attempt on a chunk.
					if (tryCount++ > 5)
						throw new SudarIOException("SudarFile format failed");
				}
				while(true);

				if (progressCallback != null)
				{
					double percentComplete = (double)(page) / (sudar.FsParams.noOfPages/100) ;
					if (progressCallback.Invoke("", (int)(percentComplete)))
						break;
				}
			}
		}
		
		public static ChunkHeader ReadChunkHeader(MemoryStream s)
		{
			Serializer se = new Serializer(EndianMode.BIG_16BIT);
			return se.Deserialize(typeof(ChunkHeader), s) as ChunkHeader;
		}
		
		public static List<SudarFile> GetFileList(ISudarFileIO sudar, ProgressCallback progressCallback, bool thorough, bool useUtc)
		{
			int tryCount = 0;
			uint i;
			uint noOfFiles = 0;
			List<SudarFile> files = new List<SudarFile>();

			// With the increment set to PagesPerFile, each FlashRead advances to the next file
			// boundary, so a 512-byte read samples one slot.
			sudar.SetFileReadPageIncrement(sudar.FsParams.PagesPerFile);
			
			uint page = sudar.FsParams.PagesPerFile;
			SudarFile.FlashSetAddress(sudar, page);
			
			for(i = 1; i < sudar.FsParams.FileBoundaries; i++)
			{
				byte[] buf;
				// Progress is page / (noOfPages / 100); if noOfPages is under 100 the divisor is
				// zero and this throws. The callback is invoked without a null check, so a null callback
				// throws here.
				progressCallback.Invoke("", (int)(page/(sudar.FsParams.noOfPages/100)));
				// page tracks the slot being read, so a retry can re-address it.
				page = sudar.FsParams.PagesPerFile*i;
				int retries = SudarFile.NoOfRetries;
				do
				{
					try
					{
						sudar.FlashRead(out buf, 512);
						
						break;
					}
					catch(ArgumentException)
					{
						// Stops the scan and returns the files found so far, without updating
						// PercentFileSystemUsed.
						return files;
						
					}
					catch(Exception ex)
					{
						// Starting from 10, up to 11 reads are made before the exception is
						// rethrown, each retry re-addressing the current page.
						if (--retries < 0)
							throw ex;
						SudarFile.FlashSetAddress(sudar, page);
					}

				}while(true);
				
				SudarFile.BlockHeader bh = SudarFile.BlockHeader.Deserialise(buf);
				
				if (bh != null && bh.IdIsGood && bh.CheckCrc())
				{
					// tryCount is reset by every valid header, so in non-thorough mode the scan
					// stops only after more than 1024 consecutive invalid slots.
					tryCount = 0;
					// This is the highest slot index with a valid header. For example, slot 250 of
					// 1000 boundaries reports 25 percent used.
					noOfFiles = i;
					if (bh.BlockNumber == bh.FileStartBlock)
					{
						// This name is a placeholder that is overwritten with a
						// serial.yyMMddHHmmss description below.
						SudarFile f = new SudarFile(string.Format("File {0}", files.Count));
						if (useUtc)
							f.date = UnixDateTime.ConvertToDateTime(bh.TimeUS);
						else
							f.date = UnixDateTime.ConvertToDateTime(bh.TimeUS).ToLocalTime();
						
						// V2 headers carry their own serial number, while V1 headers fall back to
						// the connected device's SerialNumber.
						if (bh is BlockHeaderV2)
							f.description = (bh as BlockHeaderV2).serialNo.ToString() + "." + f.date.ToString("yyMMddHHmmss");
						else
							f.description = sudar.SerialNumber + "." + f.date.ToString("yyMMddHHmmss");
						f.index = i;
						f.startPage = page;
						f.startBlock = bh.FileStartBlock;
						f.blockLength = bh.BlockLength;
						f.fileBoundaries = 1;
						f.pagesPerBlock = sudar.FsParams.PagesPerBlock;
						f.blocksPerFile = sudar.FsParams.BlocksPerFile; 
						files.Add(f);
						
						
					}
					else if (files.Count!=0)
					{
						// A continuation header extends the most recent file by one boundary;
						// continuation headers seen before any start header are ignored.
						files[files.Count-1].fileBoundaries++;
					}
				}
				else
				{
					tryCount++;
					if (!thorough && tryCount > 1024)
						break;
				}
			
			}
			
			if (sudar.FsParams.FileBoundaries > 0)
				sudar.PercentFileSystemUsed = (int)((noOfFiles * 100) / sudar.FsParams.FileBoundaries);

			return files;
		}
		
		/// <summary>
		/// Success needs two consecutive true returns from SetFileReadPageAddress. A false return
		/// uses up one try, and an IOException resets the pipe and waits 100 ms first. After 10
		/// tries a SudarIOException is thrown.
		/// </summary>
		public static void FlashSetAddress(ISudarFileIO sudar, uint page)
		{
			int tryCount = NoOfRetries;
			while(tryCount-- > 0)
			{
				try
				{
					if(!sudar.SetFileReadPageAddress(page))
						continue;
					
					if(!sudar.SetFileReadPageAddress(page))
						continue;
				}
				catch(System.IO.IOException)
				{
					sudar.ResetFsPipe();
					System.Threading.Thread.Sleep(100);
					continue;
				}
				return;
			}
			throw new SudarIOException("Failed to read/reset SoundTrap FS");
		}
		#endregion
		
		#region DOWNLOAD
		public SudarProcessResult Download(string fileName, ISudarFileIO sudar, ProgressCallback progressCallback)
		{
			int percentSoFar;
			int lastPercentSoFar = 0;
			byte[] buf;
			uint blockOffset = 0;
			// FileMode.Create truncates any existing file of this name.
			FileStream outFile = new FileStream(fileName, FileMode.Create, FileAccess.Write);
			try
			{
				SudarOffloadFileHeader sh = new SudarOffloadFileHeader();
				sudar.GetStatus();
				sh.DeviceTime = UnixDateTime.ConvertToUnixTime(sudar.Time);
				sh.HostTime = UnixDateTime.ConvertToUnixTime(DateTime.Now);
				sh.BlockLength = blockLength;
				buf = sh.CRCandSerialize();
				outFile.Write(buf,0, buf.Length);
									
				// An increment of 1 makes each read of PagesPerBlock * pageSize bytes cover
				// exactly one block.
				sudar.SetFileReadPageIncrement(1);
				FlashSetAddress(sudar, startPage);
				DateTime startTime = System.DateTime.Now;
				uint totalNoOfBytes = 0;
				do
				{
					int retries = NoOfRetries;
					do
					{
						try
						{
							sudar.FlashRead(out buf, sudar.FsParams.PagesPerBlock * sudar.FsParams.pageSize);
							break;
						}
						catch(SudarIOException ex)
						{
							if (--retries < 0)
								throw ex;
							// Re-addresses to the block being read, so a retry does not skip or
							// repeat data.
							FlashSetAddress(sudar,startPage + (blockOffset * sudar.FsParams.PagesPerBlock));
						}
					}while(true);
					totalNoOfBytes += (uint)buf.Length;
					
					BlockHeader bh = BlockHeader.Deserialise(buf);
					
					// The end of the file is detected here. The stream is closed now and closed
					// again in finally.
					if (bh == null || !bh.IdIsGood || !bh.CheckCrc() || bh.FileStartBlock != startBlock)
					{
						outFile.Close();
						break;
					}
					
					// Only the payload is written. For example, a V2 block with BlockLength 4096
					// writes 4064 bytes starting at offset 32.
					outFile.Write(buf, bh.HeaderLength, (int)bh.BlockLength - bh.HeaderLength);
					blockOffset++;
					TimeSpan ts = DateTime.Now - startTime;
					double MbsPerSecond = totalNoOfBytes/(ts.TotalSeconds * 1024 * 1024);
					
					// Example: 30 blocks read out of 120 gives 25. The callback runs only when the
					// value is more than one point above the last reported value.
					percentSoFar = (int)(blockOffset * 100 / blocks);
					
					if (percentSoFar > lastPercentSoFar+1)
					{
							lastPercentSoFar = percentSoFar; 
							if (progressCallback.Invoke(string.Format("Downloading, MBs = {0:0.0}", MbsPerSecond), percentSoFar))
							{
								// On cancel, the increment is restored to 2 and the address reset,
								// matching the cleanup after a normal finish.
								sudar.SetFileReadPageIncrement(2);
								FlashSetAddress(sudar, startPage);
								return new SudarProcessResult(SudarProcessResult.resultEnum.prCancelled, "");
							}
					}
				}
				while(true);
				
				sudar.SetFileReadPageIncrement(2);
				FlashSetAddress(sudar, startPage);
			}
			catch(SudarIOException)
			{
				// Errors are returned as prError results rather than thrown, and any partly
				// written output file is left in place.
				return new SudarProcessResult(SudarProcessResult.resultEnum.prError, "USB IO Exception - check USB comms / SD memory cards");
			}
			catch(IOException)
			{
				return new SudarProcessResult(SudarProcessResult.resultEnum.prError, "File IO Exception - check file save location");
			}
			catch(Exception ex)
			{
				return new SudarProcessResult(SudarProcessResult.resultEnum.prError, string.Format("Unhandled exception - {0}", ex.Message));
			}
			finally
			{
				outFile.Close();
			}
			return new SudarProcessResult(SudarProcessResult.resultEnum.prSuccess, "");
		}
		#endregion
	}
}
