/*
 * Decodes an offloaded recording file in one pass, holding the whole file in memory. After the
 * header, each chunk's header and data are checked against their CRCs. Chunk 0 carries XML
 * configuration that creates DataConfigs, and later chunks go to the handlers of the configs whose
 * ID or SRCID matches. Handlers are registered per file and always closed at the end. Any failure
 * becomes a prError result carrying its message rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SudarHost;

namespace SudarDataProc
{
    /// <summary>
    /// Decodes an offloaded file: its header, then its chunks, each handed to the handler that its
    /// CFG names; outputs and the decode log are written beside the file.
    /// </summary>
    public static class SudarFileDecoder
    {
        public static SudarProcessResult Decode(string fileName)
        {
            fileName = Path.GetFullPath(fileName);
            // The path without its extension: for C:\data\rec1.bin the log is C:\data\rec1.log.
            string baseName = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fileName);
            List<DataConfig> configs = new List<DataConfig>();
            LogFileStream log = null;
            try
            {
                MemoryStream ms = new MemoryStream(File.ReadAllBytes(fileName));
                SudarFile.SudarOffloadFileHeader sh;
                try
                {
                    sh = SudarFile.SudarOffloadFileHeader.Deserialise(ms);
                }
                catch (EndOfStreamException)
                {
                    sh = null;
                }
                if (sh == null)
                    return new SudarProcessResult(SudarProcessResult.resultEnum.prError, "Bad offload file header");

                SudarDataHandlers.Register(new X3Handler(fileName));
                SudarDataHandlers.Register(new CsvFileHandler(fileName));
                SudarDataHandlers.Register(new WavFileHandler(fileName));
                log = new LogFileStream(baseName + ".log");

                while (ms.Position < ms.Length)
                {
                    long pos = ms.Position;
                    SudarFile.ChunkHeader ch = SudarFile.ReadChunkHeader(ms);
                    // The length check comes before reading, so a truncated last chunk is reported
                    // instead of being read short.
                    if (!ch.CheckId() || !ch.CheckCrc() || ms.Length - ms.Position < ch.DataLength)
                        return ChunkError(log, "Bad chunk header", pos);
                    byte[] buf = new byte[ch.DataLength];
                    ms.Read(buf, 0, buf.Length);
                    if (Crc.crc.calc(buf, buf.Length) != ch.DataCrc)
                        return ChunkError(log, "Bad chunk data CRC", pos);

                    // Config chunks are UTF-16 text; they are read for their CFG elements and are
                    // not passed to any handler.
                    if (ch.ChunkId == 0)
                    {
                        ReadConfigs(log, System.Text.Encoding.Unicode.GetString(buf), configs);
                        continue;
                    }
                    // Handlers whose ID matches go first and may replace buf through ref. Handlers
                    // whose SRCID matches then receive that result, each through its own
                    // reference, so none of them can swap the array for the next.
                    foreach (DataConfig dc in configs)
                    {
                        if (dc.id == ch.ChunkId)
                            dc.handler.ProcessChunk(ch, ref buf);
                    }
                    foreach (DataConfig dc in configs)
                    {
                        if (dc.srcId == ch.ChunkId)
                        {
                            byte[] b = buf;
                            dc.handler.ProcessChunk(ch, ref b);
                        }
                    }
                }
                log.WriteLine("Decoded {0}", fileName);
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.WriteLine(ex.Message);
                return new SudarProcessResult(SudarProcessResult.resultEnum.prError, ex.Message);
            }
            finally
            {
                // Runs on every exit, including the ChunkError and bad-header returns, so handlers
                // and the log are closed even when decoding stops early.
                SudarDataHandlers.Close();
                if (log != null)
                    log.Close();
            }
            return new SudarProcessResult(SudarProcessResult.resultEnum.prSuccess, "");
        }

        static SudarProcessResult ChunkError(LogFileStream log, string what, long pos)
        {
            // pos is the offset of the chunk header, e.g. 'Bad chunk data CRC at byte 4096'.
            string msg = string.Format("{0} at byte {1}", what, pos);
            log.WriteLine(msg);
            return new SudarProcessResult(SudarProcessResult.resultEnum.prError, msg);
        }

        /// <summary>
        /// Each CFG element of a config chunk becomes a DataConfig whose handler is found by FTYPE
        /// and given the element's xml.
        /// </summary>
        static void ReadConfigs(LogFileStream log, string xml, List<DataConfig> configs)
        {
            log.WriteLine(xml);
            XmlReaderSettings rs = new XmlReaderSettings();
            // Fragment conformance accepts several top-level CFG elements; a DTD is refused and no
            // resolver is set, so only the text itself is parsed.
            rs.ConformanceLevel = ConformanceLevel.Fragment;
            rs.DtdProcessing = DtdProcessing.Prohibit;
            rs.XmlResolver = null;
            // Trailing NUL characters are trimmed, since they are not valid XML.
            XmlReader r = XmlReader.Create(new StringReader(xml.TrimEnd('\0')), rs);
            r.Read();
            while (!r.EOF)
            {
                if (r.NodeType != XmlNodeType.Element || r.Name != "CFG")
                {
                    r.Read();
                    continue;
                }
                DataConfig dc = new DataConfig();
                // Convert.ToInt32 gives 0 for a missing ID, which matches no data chunk because
                // chunk 0 is always read as config.
                dc.id = Convert.ToInt32(r.GetAttribute("ID"));
                dc.ftype = r.GetAttribute("FTYPE");
                if (r.GetAttribute("SRCID") != null)
                    dc.srcId = Convert.ToInt32(r.GetAttribute("SRCID"));
                // ReadOuterXml returns the element and moves past it, so the loop needs no extra
                // Read after a CFG.
                string cfg = r.ReadOuterXml();
                dc.innerXml = cfg;
                dc.handler = SudarDataHandlers.FindHandler(dc.ftype ?? "");
                if (dc.handler == null)
                    throw new FileFormatNotSupportedException(string.Format("Unknown file type {0}", dc.ftype));
                // The handler gets the full CFG xml and its id before any data chunk reaches it.
                dc.handler.Init(log, cfg, dc.id);
                configs.Add(dc);
            }
        }
    }
}
