namespace SudarHost
{
	/// <summary>
	/// Decodes the chunks of one file type; the buffer it leaves in ProcessChunk is handed on.
	/// </summary>
	public interface ISudarDataHandler
	{
		string FileType { get; }
		void Init(LogFileStream log, string innerXml, int id);
		void ProcessChunk(SudarFile.ChunkHeader ch, ref byte[] buf);
		void Close();
	}
}
