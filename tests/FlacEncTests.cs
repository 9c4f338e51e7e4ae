/*
 * Checks FlacEnc against the external flac and metaflac command-line tools, which must be on the
 * path. Run starts a tool, captures its standard output and fails the test on a non-zero exit
 * code. Audio is written with Open, WriteAudio and Close in that order. UpdateTags then rewrites
 * tags in the closed file.
 */
using System;
using System.Diagnostics;
using System.IO;
using RennoBex;
using Xunit;

namespace Tests
{
    public class FlacEncTests
    {
        static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe cannot block.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        [Fact]
        public void EncodesStereoAndReplacesTagsOfTheSameName()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string flacFile = Path.Combine(dir, "a.flac"), rawFile = Path.Combine(dir, "a.raw");
            try
            {
                // 3000 stereo frames of 16-bit little-endian samples. Even indices carry a sine
                // wave and odd indices a descending ramp, so the two channels differ.
                var pcm = new byte[3000 * 2 * 2];
                for (int i = 0; i < pcm.Length / 2; i++)
                {
                    short v = (short)(i % 2 == 0 ? 12000 * Math.Sin(i * 0.01) : -(i * 7 % 30000));
                    pcm[2 * i] = (byte)v;
                    pcm[2 * i + 1] = (byte)(v >> 8);
                }
                var flac = new FlacEnc();
                flac.Open(flacFile, 44100, 2);
                flac.WriteAudio(pcm);
                flac.Close();
                flac.UpdateTags(flacFile, new[] { "TITLE=First", "ARTIST=Ünder" });

                // flac decodes the file back to raw signed little-endian PCM, which must match the
                // input byte for byte.
                Run("flac", $"-s -d --force-raw-format --endian=little --sign=signed -o \"{rawFile}\" \"{flacFile}\"");
                Assert.Equal(pcm, File.ReadAllBytes(rawFile));
                Assert.Equal("TITLE=First\nARTIST=Ünder\n", Run("metaflac", $"--export-tags-to=- \"{flacFile}\""));

                // Tag names match without regard to case. "title" replaces TITLE in its place,
                // ahead of ARTIST, and ARTIST is kept.
                flac.UpdateTags(flacFile, new[] { "title=Second" });
                Assert.Equal("title=Second\nARTIST=Ünder\n", Run("metaflac", $"--export-tags-to=- \"{flacFile}\""));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UpdateTagsOnANonFlacFileThrows()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "not flac");
            try
            {
                // A file that is not FLAC makes UpdateTags throw a plain Exception with this
                // message.
                Assert.Equal("failed to init flac iterator", Assert.Throws<Exception>(() => new FlacEnc().UpdateTags(file, new[] { "A=b" })).Message);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
