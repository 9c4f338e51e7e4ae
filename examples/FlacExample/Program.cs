using System;
using System.IO;
using System.Linq;
using RennoBex;

namespace FlacExample
{
    // Encode:  FlacExample out.flac <rate> <channels> <pcm.raw> NAME=value ...
    //          (pcm.raw: interleaved little-endian 16-bit samples)
    // Retag:   FlacExample out.flac NAME=value ...
    class Program
    {
        static void Main(string[] args)
        {
            var flac = new FlacEnc();
            int firstTag = 1;
            if (args.Length > 3 && !args[1].Contains("="))
            {
                flac.Open(args[0], uint.Parse(args[1]), uint.Parse(args[2]));
                flac.WriteAudio(File.ReadAllBytes(args[3]));
                flac.Close();
                firstTag = 4;
            }
            flac.UpdateTags(args[0], args.Skip(firstTag).ToArray());
        }
    }
}
