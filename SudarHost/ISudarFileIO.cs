using System;

namespace SudarHost
{
	/// <summary>
	/// The file system side of the recorder link, as SudarFile uses it.
	/// </summary>
	public interface ISudarFileIO
	{
		SudarFsParams FsParams { get; }
		bool SetFileReadPageIncrement(uint increment);
		bool SetFileReadPageAddress(uint page);
		void FlashRead(out byte[] buf, uint length);
		void ResetFsPipe();
		string SerialNumber { get; }
		int PercentFileSystemUsed { get; set; }
		bool GetStatus();
		DateTime Time { get; }
	}
}
