using System;

namespace SudarHost
{
    /// <summary>
    /// Links a data source id and file format type to the handler that decodes it.
    /// </summary>
    public class DataConfig
    {
        public DataConfig()
        {

        }
        public int id;
        public int srcId;
        public string ftype; // file format type
        public Object context; // object passed to the handler by the caller
        public Object innerXml; // any inner xml passed to the handler
        public ISudarDataHandler handler;  // handler that deals with file format type
    }
}
