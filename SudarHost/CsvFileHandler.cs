/*
 * Writes text chunks to a CSV file next to the source file. Init reads SUFFIX and HEADER from the
 * CFG elements. The first ProcessChunk then creates the output file, named from the source's
 * directory and base name plus the suffix and .csv, and writes the header line. Each chunk is
 * decoded as UTF-16 text, appended and flushed. Close ends the file only if a chunk created it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace SudarHost
{
    public class CsvFileHandler : ISudarDataHandler
    {
        StreamWriter sw;
        string fileName;
        int id;
        string fileSuffix = "csv";
        string header;


        public CsvFileHandler(string sourceFileName)
        {
            // Keeps the directory and base name with a trailing dot. For example, C:\data\f.bin
            // becomes C:\data\f., so with the default suffix the output is C:\data\f.csv.csv.
            this.fileName = Path.GetDirectoryName(sourceFileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sourceFileName) + ".";
        }  
      
        public string FileType
        {
            get { return "csv"; }
        }

        public void ProcessChunk(SudarFile.ChunkHeader ch, ref byte[] buf)
        {
            if (sw == null)
            {
                // Created lazily, so Init must run before the first chunk for the suffix and
                // header to apply; the false argument overwrites any existing file.
                sw = new StreamWriter(fileName+fileSuffix+".csv", false);
                sw.WriteLine(header);
            }
            // Chunk bytes are taken as UTF-16 little-endian text.
            string str = System.Text.Encoding.Unicode.GetString(buf);
            sw.Write(str);
            sw.Flush();
        }

        public void Close()
	    {
            if (sw != null)
		        sw.Close();
	   	}

        public void SetTags(List<string> tags)
        {
        }

        // note -- innerXml could econtain multiple configs for this type of file
        public void Init(LogFileStream log, string innerXml,int id)
        {
            this.id = id;
            XmlDocument ld = new XmlDocument();
            ld.XmlResolver = null;
            ld.LoadXml(innerXml);
            foreach (XmlElement configNode in ld.GetElementsByTagName("CFG"))
            {
                foreach (XmlNode cn in configNode)
                {
                    if (cn.Name == "SUFFIX")
                        fileSuffix = cn.InnerXml.Trim();
                    if (cn.Name == "HEADER")
                        header = cn.InnerXml.Trim();
                }
            }
        }

    }
}
