/*
 * Writes a 16-bit value to any stream as two bytes, in platform byte order.
 */
using System;
using System.Text;
using System.IO;

namespace SudarHost
{
    public static class StreamExtension
    {

        public static void WriteInt(this Stream s, short val)
        {
            s.Write(BitConverter.GetBytes(val), 0, 2);
        }
    }
}
