namespace SudarHost
{
	/// <summary>
	/// Byte order of packets and headers; timeLittleEndian is the same plain little-endian layout as
	/// LITTLE, BIG_16BIT swaps the 16-bit halves of 32- and 64-bit values.
	/// </summary>
	public enum EndianMode { LITTLE, timeLittleEndian = LITTLE, BIG_16BIT }
}
