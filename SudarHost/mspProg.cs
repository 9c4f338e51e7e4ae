/*
 * Programs an MSP device over the Sudar link from a text hex file. mspprog asks the user to reset
 * the target into program mode. It then sends an erase frame, an unlock frame, a header frame
 * carrying the file name, one write frame per data line, and finally a start frame with the
 * address read at 0xFFFE. Each step is an array of 16-bit words passed to sudar.mspSend, beginning
 * with eight fixed words. A refused erase, unlock, header or write aborts with an exception, but
 * the reader is still closed and progress is reported as 100.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SudarHost
{
    public class mspProg
    {
        Sudar sudar;

        /// <summary>
        /// Target address for the file-name header frame that sendhdr writes.
        /// </summary>
        const ushort MSP_FLASH_INFO_ADDR = 0x1000;

        public mspProg(Sudar sudar)
        {
            this.sudar = sudar;
        }

        ushort[] hexStringtoArray(string hexString)
        {
            // Trailing spaces are stripped so that Split yields no empty last item, which would
            // fail conversion; "12 AB " gives {0x12, 0xAB}.
            hexString = hexString.TrimEnd(new char[] { ' ' });
            string[] items = hexString.Split(new char[] { ' ' });
            ushort[] hexUints = new ushort[items.Length];
            for (int i = 0; i < items.Length; i++)
                hexUints[i] = Convert.ToUInt16(items[i], 16);
            return hexUints;
        }

        public void mspprog(string filename, SudarFile.ProgressCallback progressCallback)
        {
            if (!File.Exists(filename))
                throw new Exception("Failed to find file " + filename);

            StreamReader sr = File.OpenText(filename);


            try
            {
                // Current target address, set by '@' lines and advanced by each data line's item
                // count.
                uint addr = 0;
                // work our way through it
                ushort start_addr = 0;

                FileInfo fi = new FileInfo(filename);
                long fileLen = fi.Length;

                string str;

                // Program mode comes first, then erase, a 60 ms pause and unlock, all before any
                // header or data frame is written.
                EnterProgmode();


                if (!erase())
                    throw new Exception("MSP Erase Failed");
                Thread.Sleep(60);
                if (!unlock())
                    throw new Exception("MSP unlock failed");

                if (!sendhdr(filename))
                    throw new Exception("MSP send header failed");

                while ((str = sr.ReadLine()) != null)
                {
                    // Progress comes from reader position, which runs ahead by what the reader has
                    // buffered.
                    progressCallback("", (int)(sr.BaseStream.Position * 100 / fileLen));

                    // An empty line or one starting with 'q' ends the data; no later line is read.
                    if (str == "" || str[0] == 'q')
                        break;

                    // '@' lines set the address in hex, so @F000 sets addr to 0xF000.
                    if (str[0] == '@')
                        addr = Convert.ToUInt16(str.Substring(1), 16);
                    else
                    {
                        ushort[] data = hexStringtoArray(str);
                        // The line at 0xFFFE holds the start address, low byte first: items FE 1F
                        // give 0x1FFE.
                        if (addr == 0xFFFE)
                            start_addr = (ushort)(data[0] + (data[1] << 8)); // copy start address for later
                        if (!write((ushort)addr, data))
                            throw new Exception("MSP write failed");
                        // Each item is one byte, so a line of 16 items advances addr by 16.
                        addr += (ushort)data.Length;
                    }
                }
                // If no line was at 0xFFFE, the start frame carries address 0.
                start(start_addr);

            }
            finally
            {
                // Runs even when a send fails, so the file is released and the progress bar
                // reaches 100.
                sr.Close();
                progressCallback("", 100);
            }
        }

        private bool sendhdr(string fileName)
        {
            ushort[] header = new ushort[6];

            // Adds one for a terminator and rounds up to even: a 9-character name gives 10, and a
            // 10-character name gives 12.
            int fileNameLen = fileName.Length + 1; // need to allow for filename termination

            if ((fileNameLen % 2) > 0)
                fileNameLen++;

            // The first 12 slots hold the six header words split into bytes. The rest hold the
            // name characters, and the untouched tail stays zero as the terminator and padding.
            ushort[] buf = new ushort[fileNameLen + 12]; // one full packet + the filename len

            header[0] = 123;   // we need some header words to tell download software
            header[1] = 456;   // which device it is, what type of program   
            header[2] = 789;   // basically anything
            header[3] = 0x0ABC; // command 01
            header[4] = 0x0def; // command 02
            header[5] = (ushort)(fileNameLen);

            int j = 0;
            // now stuff this at the beginning of the buffer
            // in little endian format
            for (int i = 0; i < 6; i++)
            {
                // Each header word becomes two byte-sized entries, low then high, so 0x0ABC gives
                // 0xBC, 0x0A.
                buf[j++] = (ushort)(header[i] & 0xFF);
                buf[j++] = (ushort)(header[i] >> 8);
            }

            // Each name character is stored as its 16-bit char code, one per element.
            for (int i = 0; i < fileName.Length; i++)
                buf[j++] = fileName[i];

            return write(MSP_FLASH_INFO_ADDR, buf);
        }



        private bool erase()
        {

            ushort[] frame = { 0x80, // no parameters
                           0x0018, 
                           0x0004, 
                           0x0004, 
                           0x0000, 
                           0x0000, 
                           0x0000, 
                           0x0000 };  

            return sudar.mspSend(frame);
        }

        private bool unlock()
        {

            // Eight fixed words followed by 32 payload words, all set to 0xFF.
            ushort[] frame = new ushort[8 + 32];
            frame[0] = 0x80; // no parameters
            frame[1] = 0x0010;
            frame[2] = 0x0024;   //36 =16+16 (16=params
            frame[3] = 0x0024;
            frame[4] = 0x0000;   //8 bytes params
            frame[5] = 0x0000;
            frame[6] = 0x0000; // blk?
            frame[7] = 0x0000; //flags
            for (int i = 8; i < frame.Length; i++)
                frame[i] = 0x00FF;  //32 bytes of 0xff
            return sudar.mspSend(frame);

        }

        private bool write(ushort addr, ushort [] data)
        {

            // Eight fixed words followed by the data. Words 4 and 5 carry the address low byte
            // then high byte (0xF010 gives 0x10, 0xF0), and word 6 carries the item count.
            ushort[] frame = new ushort[8+data.Length];
            frame[0] = 0x80; // no paramettes
            frame[1] = 0x0012; 
            // Both length words are the data count plus 4, so 16 items give 20.
            frame[2] = frame[3] =(ushort)(data.Length +4 + 0); // 2nd length is still in actual data
            frame[4] = (ushort)(addr & 0x00FF); // first 2 bytes comprise the start address
            frame[5] = (ushort)( addr >> 8); 
            frame[6] = (ushort)data.Length; // and the number of bytes
            frame[7] = 0x00; // flags -all zer0
            for (int i = 0; i < data.Length; i++)
                frame[i + 8] = data[i];

            return sudar.mspSend(frame);

        }

        bool EnterProgmode()
        {

            // The test value is toggled 1-0-1 with 10 ms gaps while reset is held, then returned
            // to 0 with direction 0 after release. Each prompt blocks until the user clicks OK,
            // which sets the timing of each phase.
            sudar.mspSetTestVal(0);
            sudar.mspSetTestDir(1);

            MessageBox.Show("Press the reset button (for ST300 connect 9V), then click OK...", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            
            sudar.mspSetTestVal(1);


            Thread.Sleep(10);
            sudar.mspSetTestVal(0);
            Thread.Sleep(10);
            sudar.mspSetTestVal(1);
            Thread.Sleep(10);

            MessageBox.Show("Release the reset button (disconnect 9V), then click OK...", "", MessageBoxButtons.OK, MessageBoxIcon.Information);

            Thread.Sleep(10);


            sudar.mspSetTestVal(0);
            sudar.mspSetTestDir(0);

            return true;

        }

        bool start(ushort addr)
        {
            ushort[] frame = {      0x80, // no parameters
                                 0x001a,
                                 0x0004,   //
                                 0x0004, 
                                 0x0000,    //5th and 6th bytes are the address n!b
                                 0x0000, 
                                 0x0000, 
                                 0x0000,  //only bytes 5,6 of start address
                           }; 
        
            // The address is split low byte then high byte into words 4 and 5, as in write: 0x1FFE
            // gives 0xFE, 0x1F.
            frame[4]= (ushort)(addr & 0x00FF); // first 2 bytes comprise the start address
            frame[5]= (ushort)( addr >> 8); 

            return sudar.mspSend(frame);

        }
    }
}
