/*
 * Provides the USB link to the device, Unix-time conversion, helpers for serial numbers and label
 * printing, and readers and writers for 16-bit PCM WAV files. SudarUsbIO finds devices by
 * interface GUID or by vendor and product ID. Open must run before any transfer, because it
 * creates the four endpoint objects that the read and write calls use. WavFileReader parses the
 * header in its constructor and then returns one channel per sample frame. WavFileWriter writes a
 * zero-size header on Init and rewrites it with the real sizes on Close. Each label is written as
 * a command file in the temp folder and then copied to a printer share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Threading;
using System.Xml.Serialization;

namespace SudarHost
{
    /// <summary>
    /// Holds a time as whole seconds since the epoch in a uint, so fractions of a second are lost
    /// when converting from a DateTime.
    /// </summary>
    public class UnixDateTime
    {
        
        uint unixTicks;
        /// <summary>
        /// The epoch has DateTimeKind.Unspecified, so the subtraction and Add work on the clock
        /// value exactly as given, with no UTC conversion.
        /// </summary>
        DateTime epoch = new DateTime(1970, 1, 1);
        public UnixDateTime(uint unixTicks)
        {
            this.unixTicks = unixTicks;
        }

        public UnixDateTime(DateTime dateTime)
        {
            // TotalSeconds is a double, and the cast keeps only the whole seconds; a time 90.7 s
            // after the epoch stores 90.
            this.unixTicks = (uint)(dateTime - epoch).TotalSeconds;
        }

        public DateTime DateTime
        {
            get 
            {
                // Adds the stored seconds back onto the epoch, so a round trip through the
                // DateTime constructor loses only the sub-second part.
                return epoch.Add(TimeSpan.FromSeconds(this.unixTicks));
            }
        }

        public uint UnixTicks { get { return unixTicks; } }

        public static uint ConvertToUnixTime(DateTime dateTime)
        {
            return (uint)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds ;
        }

        /// <summary>
        /// Any exception from building the TimeSpan or from the addition is swallowed, and the
        /// epoch itself is returned instead.
        /// </summary>
        public static DateTime ConvertToDateTime(uint unixTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            try 
            {
                return epoch + new TimeSpan(0,0,(int)unixTime);
            }
            catch 
            {
                return epoch;
            }
        }
    }

    /// <summary>
    /// Thrown by SudarUsbIO when a transfer reports an error code; since it derives from
    /// IOException, callers can catch device failures separately or together with other IO errors.
    /// </summary>
    public class SudarIOException : IOException 
    {
        public SudarIOException(string message) : base(message){}
    }

    /// <summary>
    /// Owns one opened device with two endpoint pairs: Ep02/Ep01 serve Write and Read, and
    /// Ep04/Ep03 serve WriteToFs and ReadFromFs. Replies on Ep01 pass through rxQueue, so bytes
    /// from one USB packet beyond what a caller asked for are kept for the next Read.
    /// </summary>
    public class SudarUsbIO
    {
        const int vid = 0x0451;
        const int pid = 0x5058;
        /// <summary>
        /// Timeout in milliseconds, used for both the ReadFromFs and the WriteToFs transfers.
        /// </summary>
        const int fsTimeout = 2000;
        /// <summary>
        /// Each transfer started by Read asks for at most this many bytes.
        /// </summary>
        const int packetSize = 512;
        UsbDevice usbDevice;

        UsbEndpointWriter epWriterCommand;
        UsbEndpointReader epReaderCommand;

        UsbEndpointWriter epWriterFs;
        UsbEndpointReader epReaderFs;

        bool isOpen;
        /// <summary>
        /// Holds reply bytes that have been received but not yet handed out; it is emptied only by
        /// FlushReadBuf or by Read consuming them.
        /// </summary>
        Queue<byte> rxQueue = new Queue<byte>();

        public SudarUsbIO()
        {
        }

        /// <summary>
        /// Must run before any Read, Write or Fs call, since those dereference the endpoint fields
        /// assigned here.
        /// </summary>
        public virtual void Open(UsbRegistry usbreg)
        {
            usbreg.Open(out usbDevice);

            IUsbDevice wholeUsbDevice = usbDevice as IUsbDevice;
            
            if (wholeUsbDevice != null)
            {
                // This is a "whole" USB device. Before it can be used, 
                // the desired configuration and interface must be selected.

                // Select config #1
                wholeUsbDevice.SetConfiguration(1);

                // Claim interface #0.
                wholeUsbDevice.ClaimInterface(0);
            }
            epWriterCommand = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02);
            epReaderCommand = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
            epWriterFs = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep04);
            epReaderFs = usbDevice.OpenEndpointReader(ReadEndpointID.Ep03);
            // Set only after all four endpoints are open, so IsConnected stays false if any
            // earlier step throws.
            isOpen = true;
        }

        public bool IsConnected { get { return isOpen; } }

        public virtual void Close()
        {
            // Cleared first, so IsConnected reports false even if releasing the interface or
            // closing the device throws.
            isOpen = false;
            IUsbDevice wholeUsbDevice = usbDevice as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                // Release interfaces.
                wholeUsbDevice.ReleaseInterface(0);
            }

            if (usbDevice.IsOpen)
            {
                usbDevice.Close();
            }
        }

        /// <summary>
        /// Collects candidates in two passes: first every device registered under the interface
        /// GUID, then the devices matching vid and pid.
        /// </summary>
        public static List<UsbRegistry> GetDeviceList()
        {
            UsbDeviceFinder usbFinder = new UsbDeviceFinder(new Guid("932E062D-F726-4D7F-ABC4-ADE7807B1650")); 
            List<UsbRegistry> devList = new List<UsbRegistry>();
            // Keeps the GUID filter, because usbFinder is reassigned before the second pass needs
            // the GUID check.
            UsbDeviceFinder guidFinder = usbFinder;
            foreach (UsbRegistry reg in UsbDevice.AllDevices.FindAll(usbFinder))
            {
                devList.Add(reg);
            }
            // Devices matching both the interface GUID and the vid/pid are listed once.
            usbFinder = new UsbDeviceFinder(vid, pid);
            foreach (UsbRegistry reg in UsbDevice.AllDevices.FindAll(usbFinder))
            {
                if (!guidFinder.Check(reg))
                    devList.Add(reg);
            }
            return devList;
        }

        /// <summary>
        /// Drops all buffered reply bytes, so that leftovers from an earlier reply are not returned
        /// by the next Read.
        /// </summary>
        public void FlushReadBuf() 
        {
            rxQueue.Clear();
        }

        /// <summary>
        /// Makes at most one USB transfer per call, and only when the queue holds fewer than length
        /// bytes. Example: the queue holds 3 bytes, length is 10 and the transfer brings 64, so 10
        /// bytes are returned and 57 stay queued. A result shorter than length can come back when
        /// the transfer brings too few bytes.
        /// </summary>
        public void Read(out byte[] buf, int length, out int bytesRead, int timeout)
        {
            byte[] readbuf = new byte[packetSize];

            if (rxQueue.Count < length)
            {
                epReaderCommand.Read(readbuf, 0, packetSize, timeout, out bytesRead);
                for (int i = 0; i < bytesRead; i++)
                {
                    rxQueue.Enqueue(readbuf[i]);
                }
            }
            // Overwrites the transfer count with the number of bytes actually handed back, which
            // is the lesser of length and the queue size.
            bytesRead = Math.Min(length, rxQueue.Count);
            buf = new byte[bytesRead];
            for (int i = 0; i < bytesRead; i++)
            {
                buf[i] = rxQueue.Dequeue();
            }
        }

        /// <summary>
        /// Sends the whole buffer on the command endpoint; any error code other than None becomes a
        /// SudarIOException carrying the library's last error text.
        /// </summary>
        public void Write(byte[] buf, int timeout)
        {
            int txLen = 0;
            ErrorCode ec = epWriterCommand.Write(buf, timeout, out txLen);
            if (ec != ErrorCode.None)
            {
              throw new SudarIOException(ec.ToString() + "\n" + UsbDevice.LastErrorString);
            }
        }

        /// <summary>
        /// Resets the Fs reader, waits 100 ms, then flushes it to discard anything still buffered
        /// on that pipe.
        /// </summary>
        public void ResetFsPipe()
        {
            epReaderFs.Reset();
            Thread.Sleep(100);
            epReaderFs.Flush();
        }
        
        /// <summary>
        /// Allocates exactly bytesToRead bytes and fills them with a single transfer that must
        /// finish within fsTimeout, or a SudarIOException is thrown.
        /// </summary>
        public void ReadFromFs(out byte[] buf, uint bytesToRead)
        {
            buf = new byte[bytesToRead];
            int bytesRead;
            if (epReaderFs.Read(buf, fsTimeout, out bytesRead) != ErrorCode.None)
            {
                throw new SudarIOException("Failed to read from USB, check connection");
            }
        }

        public void WriteToFs(byte[] buf)
        {
            int bytesWritten;
            ErrorCode ec = epWriterFs.Write(buf, fsTimeout, out bytesWritten);
            if (ec != ErrorCode.None)
            {
                throw new SudarIOException("FS " + ec.ToString() + "\n" + UsbDevice.LastErrorString);
            }
        }
    }










    /// <summary>
    /// Serial numbers come from the BubbleApiLib singleton, firmware files are resolved in the
    /// running assembly's folder, and the label loops retry printing until the user declines.
    /// </summary>
    static class Util
    {
        public static string GenerateNewSerialNumber(Sudar sudar)
        {
            // Passes the model name and the hardware serial, and returns the serial string that
            // CreateNewDevice gives back.
            return BubbleApiLib.bubbleApi.Instance.CreateNewDevice(sudar.modelName, sudar.HwSerial);
        }

        public static string GenerateNewCabledHydrophoneSerial(string modelName)
        {
            // Uses the same call as GenerateNewSerialNumber but with an empty hardware serial.
            return BubbleApiLib.bubbleApi.Instance.CreateNewDevice(modelName, "");
        }

        public static string GetDefaultFirmwarePath()
        {
            // The folder of the executing assembly, so the firmware file must sit beside the
            // program.
            string myAssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return myAssemblyPath + Path.DirectorySeparatorChar + "SoundtrapMainApp.bin";
        }

        public static string GetDefaultMspFirmwarePath(Sudar sudar)
        {
            string myAssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Compares the SudarModel enum by its numeric order: models before HXA010 get
            // StMsp.v214.txt, and HXA010 and later get StMsp.out.txt.
            return myAssemblyPath + Path.DirectorySeparatorChar + (sudar.model < SudarModel.HXA010? "StMsp.v214.txt" : "StMsp.out.txt");
        }

        /// <summary>
        /// Asks for a serial in GetParamForm; nothing is printed unless the dialog returns OK.
        /// </summary>
        public static void ReprintHpLabel()
        {
            SudarHost.UI.GetParamForm gp = new SudarHost.UI.GetParamForm();
            if (gp.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ZebraPrint.PrintHydrophoneLabel(gp.returnValue); 
            }
        }

        /// <summary>
        /// A count of zero or less prints nothing. Each label's serial is created once before its
        /// print loop, so retries reprint the same number rather than drawing a new one. Answering
        /// No throws, and any remaining labels are skipped.
        /// </summary>
        public static void CreateNewHpLabels(int count)
        {
            
            while (count > 0)
            {
                
                bool success = false;
                string serial = BubbleApiLib.bubbleApi.Instance.CreateNewHydrophone("0");

                while (!success)
                {
                    try
                    {
                        ZebraPrint.PrintHydrophoneLabel(string.Format("{0}", serial));
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        // Shows the error text first, then asks whether to retry; only a No answer
                        // leaves the loop, by throwing.
                        System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK);
                        if (System.Windows.Forms.MessageBox.Show("Printing failed ,do you want to retry?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                        {
                            throw new Exception("Failed to print hydrophone label");
                        }
                    }
                }

                count--;
                Thread.Sleep(500);
            }
            
        }

        /// <summary>
        /// With reprint set, count is ignored and at most one label is printed for a serial typed
        /// into GetParamForm. Otherwise it works like CreateNewHpLabels, with serials from
        /// GenerateNewCabledHydrophoneSerial.
        /// </summary>
        public static void CreateNewCabledHpLabel(string model, int count, bool reprint)
        {
            if (reprint) 
            {
                SudarHost.UI.GetParamForm gp = new SudarHost.UI.GetParamForm();
                if (gp.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ZebraPrint.PrintCabledHpLabel(model,gp.returnValue);
                }
                return;
            }
            while (count > 0)
            {              
                
                bool success = false;
                string serial = GenerateNewCabledHydrophoneSerial(model);
              
                while (!success)
                {
                  
                    try
                    {
                        ZebraPrint.PrintCabledHpLabel(model,serial);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK);
                        if (System.Windows.Forms.MessageBox.Show("Printing failed ,do you want to retry?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                        {
                            throw new Exception("Failed to print cabled hydrophone label");
                        }
                    }
                    
                }
                count--;
                Thread.Sleep(500);
            }
        }
    }

    
    /// <summary>
    /// Thrown by WavFileReader when one of the four chunk tags is not where it is expected.
    /// </summary>
    public class WavFileBadFormatException : Exception 
    {
        public WavFileBadFormatException() { }
    }

    /// <summary>
    /// The fields mirror the WAV fmt chunk: chunk size, format tag, channel count, sample rate,
    /// byte rate, block align and bits per sample.
    /// </summary>
    public class WavFmtBlock
    {
        public uint fmtSize;
        public ushort tag;
        public ushort nchan;
        public uint samp_per_sec;
        public uint avg_bytes_per_sec;
        public ushort block_align;
        public ushort nbits;
        public WavFmtBlock()
        {

        }
    }

   
    /// <summary>
    /// If header parsing fails, the constructor closes the stream before rethrowing, so the file
    /// handle is released. After that, reads start at the first data byte.
    /// </summary>
    public class WavFileReader : FileStream 
    {
        public uint riffSize;
        public WavFmtBlock fmt;
        public uint samples;
        public uint bytesRead;
        /// <summary>
        /// File offset of the first sample byte; SeekSamples measures from it and never seeks
        /// before it.
        /// </summary>
        long headerEndPos;

        public WavFileReader(string fileName) : base(fileName, FileMode.Open) 
        {
            try
            {
                ReadHeader();
            }
            catch
            {
                Close();
                throw;
            }
        }
        
        /// <summary>
        /// Throws EndOfStreamException on a short read, so a truncated header fails before any tag
        /// comparison.
        /// </summary>
        string ReadString(int count)
        {
            byte[] b = new byte[count];
            if(Read(b,0,count) != count)
            {
                throw new EndOfStreamException();
            }
            return System.Text.Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Expects RIFF, WAVE, fmt and data in a fixed order, with the data chunk right after the
        /// fmt block; any chunk between them fails a tag check.
        /// </summary>
        void ReadHeader() 
        {
            Serializer ser = new Serializer(EndianMode.LITTLE);
            Seek(0, SeekOrigin.Begin);

            if (ReadString(4) != "RIFF")
            {
                throw new WavFileBadFormatException();
            }
            riffSize = (uint)ser.Deserialize(typeof(uint), this);
            if (ReadString(4) != "WAVE")
            {
                throw new WavFileBadFormatException();
            }
            if (ReadString(4) != "fmt ")
            {
                throw new WavFileBadFormatException();
            }
            fmt = (WavFmtBlock)ser.Deserialize(typeof(WavFmtBlock), this);
            if (ReadString(4) != "data")
            {
                throw new WavFileBadFormatException();
            }
            uint dataSize = (uint)ser.Deserialize(typeof(uint), this);
            // Counts sample frames. For example, a data size of 48000 bytes with 2 channels of 16
            // bits gives 48000 / (2 * 2) = 12000 frames.
            samples = dataSize / (uint)(fmt.nchan * (fmt.nbits / 8));
            bytesRead = 0;
            headerEndPos = Position;
        }

        /// <summary>
        /// Reads one byte at a time through ReadByte, so the end of the stream surfaces as the
        /// OverflowException that the sample readers catch.
        /// </summary>
        byte[] ReadArray(int count)
        {
            byte[] b = new byte[count];
            for(uint i = 0; i < count; i++)
            {
                b[i]  = checked((byte)ReadByte());
            }
            return b;
        }

        public long SeekSamples(long offset, SeekOrigin origin)
        {

            // Offsets are in sample frames of 16-bit values, so each frame is 2 * nchan bytes;
            // with two channels an offset of 100 moves 400 bytes. An offset from the beginning
            // counts from the first data byte, and positions that land inside the header are
            // clamped to it.
            long pos = Seek(offset * 2 * fmt.nchan + (origin == SeekOrigin.Begin ? headerEndPos : 0), origin);
            if (pos < headerEndPos)
            {
                pos = Seek(headerEndPos, SeekOrigin.Begin);
            }
            // The result is a byte position in the file, not a frame index; subtract headerEndPos
            // and divide by 2 * nchan to get frames.
            return pos;
        }

        /// <summary>
        /// Assumes 16-bit samples. Only the first channel of each frame is kept, and the other
        /// nchan - 1 values are read and dropped. With two channels, a count of 3 consumes 12 bytes
        /// and returns 3 values.
        /// </summary>
        public Int16[] ReadInt16(uint count)
        {
            Int16[] data = new Int16[count];
            for (int p = 0; p < count; p++)
            {
                try
                {
                    data[p] = BitConverter.ToInt16(ReadArray(2), 0);
                    for (int i = 0; i < fmt.nchan - 1; i++)
                    {
                        ReadArray(2);
                    }
                    
                }
                catch (System.OverflowException)
                {
                    if (p == 0) 
                    {
                        throw new EndOfStreamException();
                    }
                    // A short read makes ReadByte return -1, which the checked cast to byte in
                    // ReadArray turns into an OverflowException. At the first sample, end of
                    // stream is signalled; otherwise the samples decoded so far are returned.
                    return data.SubArray(0, p);
                }
               
            }
            return data;
        }

        /// <summary>
        /// Works the same as ReadInt16 but widens each value to double without scaling, so results
        /// lie from -32768 to 32767.
        /// </summary>
        public double[] Read(uint count)
        {
            double[] data = new double[count];
            for (int p = 0; p < count; p++)
            {
                try
                {
                    data[p] = BitConverter.ToInt16(ReadArray(2), 0);
                    for (int i = 0; i < fmt.nchan - 1; i++)
                    {
                        ReadArray(2);
                    }
                    
                }
                catch (System.OverflowException)
                {
                    if (p == 0) 
                    {
                        throw new EndOfStreamException();
                    }
                    return data.SubArray(0, p);
                }
               
            }
            return data;
        }

    }
    /// <summary>
    /// Init must be called before any sample data is written, and Close must be reached for the
    /// header sizes to match the data that was written.
    /// </summary>
    public class WavFileWriter : FileStream 
    {
        /// <summary>
        /// Has the same layout as the outer WavFmtBlock; inside this class the name refers to this
        /// nested copy.
        /// </summary>
        public class WavFmtBlock
        {
            public uint fmtSize;
            public ushort tag;
            public ushort nchan;
            public uint samp_per_sec;
            public uint avg_bytes_per_sec;
            public ushort block_align;
            public ushort nbits;
            public WavFmtBlock()
            {

            }
        }

        
        /// <summary>
        /// Counts only sample bytes, because WriteHeader resets it to zero after writing the header
        /// through the same Write override.
        /// </summary>
        long bytesWritten = 0;
        uint sampleRate;
        ushort channels;

        public WavFileWriter(string fileName, FileMode mode) : base(fileName, mode) 
        {     
        }

        public override void Write (byte[] array,int offset,int count)
        {
            base.Write(array, offset, count);
            bytesWritten += count;
        }

        public override void WriteByte (byte value)
        {
            base.WriteByte(value);
            bytesWritten++;
        }

        public void Init(uint sampleRate, ushort channels) 
        {
            this.sampleRate = sampleRate;
            this.channels = channels;
            WriteHeader(0);
        }

        /// <summary>
        /// Always writes a 16-bit PCM header. The StreamWriter is flushed before each binary Write
        /// so that the tags and values land in order. It is never disposed, because disposing it
        /// would close this stream.
        /// </summary>
        void WriteHeader(uint samples) 
        {
            byte[] buffer;
            Serializer s = new Serializer(EndianMode.LITTLE);
            Seek(0, SeekOrigin.Begin);
            StreamWriter sw = new StreamWriter(this);
            sw.Write("RIFF");
            sw.Flush();
            // Here samples counts 16-bit values across all channels. The 36 extra bytes cover
            // WAVE, the fmt header and block, and the data header, so 1000 values give 2036.
            uint riffSize = samples * 2 + 36;
            buffer = s.Serialize(riffSize);
            Write(buffer, 0, buffer.Length);
            sw.Write("WAVE");
            sw.Write("fmt ");
            sw.Flush();
            WavFmtBlock fmt = new WavFmtBlock();
            fmt.nchan = channels;
            fmt.samp_per_sec = sampleRate;
            fmt.fmtSize = 16;
            fmt.tag = 1;
            // For example, 44100 Hz in stereo gives 176400 bytes per second and a block align of
            // 4.
            fmt.avg_bytes_per_sec = (sampleRate * channels * 2);
            fmt.block_align = (ushort)(2 * channels);
            fmt.nbits = 16;
            buffer = s.Serialize(fmt);
            Write(buffer, 0, buffer.Length);         
            sw.Write("data");
            sw.Flush();
            buffer = s.Serialize(samples * 2);
            Write(buffer, 0, buffer.Length);
            bytesWritten = 0;
        }

        public override void Close()
        {
            // Seeks back to offset 0 and rewrites the header in place; 8000 sample bytes give 4000
            // values and a data size of 8000.
            WriteHeader((uint)bytesWritten / 2);
            base.Close(); 
        }
    }

    /// <summary>
    /// The share path combines the local machine with the printer name from application settings.
    /// </summary>
    static class ZebraPrint
    {
        private static string printSharePath = @"\\localhost\";
        private static string printShareName
        {
            get
            {
                return printSharePath + SudarHost.Properties.Settings.Default.ZebraPrinterName;
            }
        }

        public static void PrintProductLabel(string model, string serial)
        {
            // Serials longer than five characters are rejected before any file is written.
            if(serial.Length > 5)
            {
                throw new Exception("Bad serial number format");
            }
            // The same temp file name is reused and overwritten for every label.
            string temp = System.IO.Path.GetTempPath() + "printeroutput.txt";
            StreamWriter sw = new StreamWriter(temp, false);
            sw.WriteLine("^XA");
            sw.WriteLine("^FO25,18^ADN,20,10^FD{0}^FS", DateTime.Now.ToString("MMyy"));
            sw.WriteLine("^FO25,36^ADN,20,10^FDserial:^FS");
            sw.WriteLine("^FO25,54^ADN,22,12^FD#{0}^FS", serial);
            sw.WriteLine("^FO25,110^ADN,36,18^FD{0}^FS", model);
            sw.WriteLine("^FO130,18^BQN,2,3^FDQA,ST{0},^FS", serial);
            sw.WriteLine("^XZ");
            sw.WriteLine("");
            sw.Close();
            // Submits the label by copying the temp file to the printer share path.
            File.Copy(temp, printShareName);            
        }

        public static void PrintCabledHpLabel(string model, string serial)
        {
            if (serial.Length > 5)
            {
                throw new Exception("Bad serial number format");
            }
            string temp = System.IO.Path.GetTempPath() + "printeroutput.txt";
            StreamWriter sw = new StreamWriter(temp, false);
            sw.WriteLine("^XA");
            sw.WriteLine("^FO25,18^ADN,20,10^FD{0}^FS", DateTime.Now.ToString("MMyy"));
            sw.WriteLine("^FO25,36^ADN,20,10^FDserial:^FS");
            sw.WriteLine("^FO25,54^ADN,22,12^FD#{0}^FS", serial);
            sw.WriteLine("^FO25,110^ADN,36,18^FD{0}^FS", model);
            // Uses the same layout as PrintProductLabel; only the QR payload prefix differs.
            sw.WriteLine("^FO130,18^BQN,2,3^FDQA,CHP{0}^FS", serial);
            sw.WriteLine("^XZ");
            sw.WriteLine("");
            sw.Close();
            File.Copy(temp, printShareName);
        }

        /// <summary>
        /// Prints two identical label halves, each with its date, serial and QR code, placed 90
        /// dots apart vertically.
        /// </summary>
        public static void PrintHydrophoneLabel(string serial)
        {
            if(serial.Length > 5)
            {
                throw new Exception("Bad serial number format");
            }
            string temp = System.IO.Path.GetTempPath() + "printeroutput.txt";
            StreamWriter sw = new StreamWriter(temp, false);

            sw.WriteLine("^XA");

            // Left Label
            sw.WriteLine("^FO180,25^ADN,20,12^FD{0}^FS", DateTime.Now.ToString("MMyy"));
            sw.WriteLine("^FO180,45^ADN,20,12^FD#{0}^FS", serial);
            sw.WriteLine("^FO110,5^BQN,2,3^FDQA,HP{0}^FS", serial);
            
            // Right Label
            sw.WriteLine("^FO180,105^ADN,20,12^FD{0}^FS", DateTime.Now.ToString("MMyy"));
            sw.WriteLine("^FO180,125^ADN,20,12^FD#{0}^FS", serial);
            sw.WriteLine("^FO110,95^BQN,2,3^FDQA,HP{0}^FS", serial);
            
            sw.WriteLine("^XZ");
            sw.WriteLine("");

            sw.Close();
            File.Copy(temp, printShareName);
        }
    }
}
