/* Part of Sudar host code. Class to read/write/manipulate configuration parameter structure. */

namespace SudarHost
{
	/// <summary>
	/// calcCrc leaves out the final two serialised bytes, so crc must stay the last field for the
	/// checksum to exclude its own value.
	/// </summary>
	public class SudarConfig
	{
		public uint startTriggerMode;
		public uint runMode;
		public uint startTime;
		
		public uint onTime;
		public uint onTimeScale;
		public uint onceEveryTime;
		public uint onceEveryTimeTimeScale;
		public uint sampleMode;
		public uint decimator;
		
		public uint auxSensorEnable;
		public uint syncMode; 
		public uint gain;
		public uint compressionMode;
		public uint auxSensorInterval;
		public uint flags;
		public uint hPass;
		
		public ushort serialLogMode;
		
		public ushort channelEnable;
		
		public uint DetectParam1;
		public uint DetectParam2;
		public uint DetectParam3;
		public uint DetectParam4;
		public uint DetectParam5;
		public uint DetectParam6;
		public uint DetectParam7;
		public uint DetectParam8;
		public uint DetectParam9;
		public uint DetectParam10;

		public ushort unused10;
		public ushort crc;
		
		/// <summary>
		/// Use the same EndianMode here as for UpdateCrc and CheckCrc, otherwise the stored
		/// checksum was computed over different bytes.
		/// </summary>
		public byte[] Serialise(EndianMode em)
		{
			Serializer s = new Serializer(em);
			return s.Serialize(this);
		}
		
		private ushort calcCrc(EndianMode em)
		{
			Serializer s = new Serializer(em);
			byte[] serData = s.Serialize(this);
			// Example: a 100-byte serialisation gives a CRC over bytes 0 to 97, so calling
			// UpdateCrc and then CheckCrc with the same mode returns true.
			return Crc.crc.calc(serData, serData.Length - 2);
		}
		
		public void UpdateCrc(EndianMode em)
		{
			crc = calcCrc(em);
			return;
		}
		
		public bool CheckCrc(EndianMode em)
		{
			return crc == calcCrc(em);
		}
	}
}
