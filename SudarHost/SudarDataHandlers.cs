/*
 * Keeps a shared static handler registry: Register adds each handler once, FindHandler looks one
 * up by file type, and Close shuts every handler down and empties the list, so handlers must
 * register again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SudarHost
{
    public class SudarDataHandlers
    {
        static public List<ISudarDataHandler> handlers = new List<ISudarDataHandler>();
        static public void Register(ISudarDataHandler sdh)
        {
            if (!handlers.Contains(sdh))
            {
                handlers.Add(sdh);
            }
        }
        static public ISudarDataHandler FindHandler(string ftype)
        {
            foreach(ISudarDataHandler sdh in handlers)
            {
                // Only the query is lowercased, so a handler whose FileType contains capitals
                // never matches.
                if (sdh.FileType == ftype.ToLower())
                    return sdh;
            }
            return null;
        }
        static public void Close()
        {
            foreach (ISudarDataHandler sdh in handlers)
            {
                sdh.Close();
            }
            handlers.Clear();
        }
    }
}
