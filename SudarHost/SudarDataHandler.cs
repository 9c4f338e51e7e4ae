using System.Collections.Generic;
using LibUsbDotNet.Main;
using LibUsbDotNet;
using System.Windows.Forms;

namespace SudarHost
{
    /// <summary>
    /// Base for a handler in a parent/child chain; settings lookups climb toward the root through
    /// Parent.
    /// </summary>
    public abstract class SudarDataHandler
    {
        public Dictionary<string, string> Parameters;
        public SudarDataHandler Parent;
        public SudarDataHandler Child;

        abstract public void ProcessChunk(SudarFile.ChunkHeader ch, byte[] buf);

        abstract public void Close();
        abstract public void Init(Dictionary<string, string> Parameters, LogFileStream log);

        public SudarDataHandler(string sourceFileName, SudarDataHandler parent, SudarDataHandler child)
        {
            Parent = parent;
            Child = child;
        }
        /// <summary>
        /// Returns the first matching key here, otherwise asks the parent; an empty string means no
        /// handler in the chain defines it. Parameters must be set before calling, or the loop
        /// throws.
        /// </summary>
        public string FindParameterValue(string name)
        {
            foreach (KeyValuePair<string, string> kvp in Parameters)
            {
                if (kvp.Key == name)
                {
                    return kvp.Value;
                }
            }
            if (Parent != null)
                return Parent.FindParameterValue(name);
            return "";
        }

        abstract public string FileType { get; }
    }
}
