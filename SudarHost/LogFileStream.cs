using System.IO;

namespace SudarHost
{
	/// <summary>
	/// Text log written beside a decoded file.
	/// </summary>
	public class LogFileStream : StreamWriter
	{
		public LogFileStream(string fileName) : base(fileName, false)
		{
		}
	}
}
