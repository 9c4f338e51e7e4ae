/*
 * Turns the 16-bit PCM chunks it is handed into a wav file beside the source file. Init reads the
 * sample rate and channel count from the CFG elements of its XML, the first ProcessChunk opens the
 * writer with those values, and Close finishes it, so Init has to run before the first chunk.
 */
using System;
using System.IO;
using System.Xml;

namespace SudarHost
{
    /// <summary>
    /// Writes the 16-bit PCM it is handed to a wav file named from the source file, at the FS and
    /// NCHS of its config.
    /// </summary>
    public class WavFileHandler : ISudarDataHandler
    {
        WavFileWriter wav;
        string fileName;
        uint sampleRate;
        /// <summary>
        /// Stays 1 when the config has no NCHS, while sampleRate has no such default and stays 0
        /// without FS.
        /// </summary>
        ushort nchan = 1;

        public WavFileHandler(string sourceFileName)
        {
            // Only the extension is swapped, so data/rec1.sud gives data/rec1.wav.
            this.fileName = Path.GetDirectoryName(sourceFileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sourceFileName) + ".wav";
        }

        public string FileType
        {
            get { return "wav"; }
        }

        public void ProcessChunk(SudarFile.ChunkHeader ch, ref byte[] buf)
        {
            if (wav == null)
            {
                wav = new WavFileWriter(fileName, FileMode.Create);
                wav.Init(sampleRate, nchan);
            }
            // The chunk header is not used, and every byte of buf is written.
            wav.Write(buf, 0, buf.Length);
        }

        public void Close()
        {
            if (wav != null)
                wav.Close();
        }

        public void Init(LogFileStream log, string innerXml, int id)
        {
            XmlDocument ld = new XmlDocument();
            // A null resolver keeps the parser from fetching external entities or DTDs named in
            // the XML.
            ld.XmlResolver = null;
            ld.LoadXml(innerXml);
            foreach (XmlElement configNode in ld.GetElementsByTagName("CFG"))
            {
                foreach (XmlNode cn in configNode)
                {
                    if (cn.Name == "FS")
                        sampleRate = Convert.ToUInt32(cn.InnerXml);
                    if (cn.Name == "NCHS")
                        nchan = Convert.ToUInt16(cn.InnerXml);
                }
            }
        }
    }
}
