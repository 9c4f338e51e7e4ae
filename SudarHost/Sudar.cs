/*
 * Drives a recorder over USB by request and reply. Every command is serialised into a header plus
 * an optional payload. The recorder answers with a header whose ack marks it accepted or refused,
 * and that reply's payload is decoded into one of the packet classes. Open runs a fixed series of
 * queries so identity, versions, card parameters and status are filled before anything reads them;
 * later calls refresh single fields. Most methods return false on a refused command and keep the
 * previous value, while silent links and mismatched replies throw SudarIOException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LibUsbDotNet.Main;

namespace SudarHost
{
    /// <summary>
    /// Models in the order of their MSP images: those before HXA010 take the older one.
    /// </summary>
    public enum SudarModel { ST300, ST300HF, ST400, ST400HF, ST500, ST500HF, ST600, ST600HF, HXA010 }

    /// <summary>
    /// The recorder link. A command goes out on the command pipe as a CommandPacket followed by its
    /// payload; the recorder answers with a ReplyPacket followed by the reply payload. Flash pages come
    /// in and firmware goes out on the file pipe. Packets are serialised in the instrument's byte order.
    /// </summary>
    public class Sudar : SudarUsbIO, ISudarFileIO
    {
        /// <summary>
        /// Values are the command codes sent on the wire. Numbering restarts at 16, 32, 40 and 48,
        /// so GET_ID is 1, SD_SET_CARD 13, AUDIO_SAMPLE 24 and FW_END 42. Adding a member inside a
        /// group shifts every code after it.
        /// </summary>
        public enum SudarCommands : ushort
        {
            GET_ID = 1, GET_VERSION, GET_FS_PARAMS, GET_STATUS, GET_SENSORS, GET_ADC, SET_RTC, SET_CONFIG, SET_SERIAL,
            FS_SET_READ_ADDR, FS_SET_READ_INC, FLASH_FORMAT, SD_SET_CARD,
            AUDIO_ENABLE = 16, AUDIO_SET_DIVIDER, AUDIO_SET_MUTE, AUDIO_SET_GAIN, AUDIO_SET_HIGHPASS, AUDIO_CAL_SIG,
            AUDIO_CAL_FREQ, AUDIO_SET_CHANNEL, AUDIO_SAMPLE,
            UART_SELECT_TRANS = 32, UART_ENABLE_TX, UART_TX_TEST, UART_RX,
            ACCEL_TEST = 40, FW_START, FW_END,
            MSP_VERSION = 48, MSP_GET_REG, MSP_SET_TEST_DIR, MSP_SET_TEST_VAL, MSP_SEND
        }

        /// <summary>
        /// Fields are serialised in declaration order; length carries the byte count of the payload
        /// that follows.
        /// </summary>
        public class CommandPacket
        {
            public ushort command;
            public ushort pack1;
            public uint param1;
            public uint param2;
            public uint length;
        }

        /// <summary>
        /// Three fields of 2, 2 and 4 bytes, which is why Transact reads exactly 8 bytes for the
        /// reply header; changing this class means changing that count.
        /// </summary>
        public class ReplyPacket
        {
            public ushort command;
            public ushort ack;
            public uint length;
        }

        public class IdPacket
        {
            public uint hwSerial;
            public uint serialNumber;
            public ushort model;
            public ushort pack1;
        }

        public class VersionPacket
        {
            public ushort major;
            public ushort minor;
            public ushort build;
            public ushort pack1;
        }

        /// <summary>
        /// The Time property reads time as Unix time; temperature is signed, so readings below zero
        /// come through.
        /// </summary>
        public class StatusPacket
        {
            public uint time;
            public short temperature;
            public ushort battVoltage;
            public ushort extBattVoltage;
            public ushort powerDraw;
        }

        public class AudioStatusPacket
        {
            public uint sampleRate;
        }

        public class MspVersionPacket
        {
            public ushort version;
            public ushort pack1;
        }

        public class MspRegPacket
        {
            public ushort testDir;
            public ushort testVal;
            public ushort bslActive;
            public ushort startAddr;
        }

        const int cmdTimeout = 1000;
        /// <summary>
        /// Firmware goes out in pieces of this size: a 1300-byte image is sent as 512, 512 and 276
        /// bytes.
        /// </summary>
        const int fwPacketSize = 512;

        public SudarModel model;
        public string HwSerial;
        public string FirmwareVersion;
        public ushort MspSwVer;
        public MspRegPacket mspReg;
        public StatusPacket LastStatusPacket = new StatusPacket();
        /// <summary>
        /// Both arrays start empty; AdcValue throws for any channel until PollAdcValues has
        /// succeeded.
        /// </summary>
        public ushort[] adcValues = new ushort[0];
        public float[] AudioBuf = new float[0];
        public double AudioSampleRate;
        public int[] ST400batChannelsTestOrder = { 0, 1 };
        public int[] ST600batChannelsTestOrder = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };

        /// <summary>
        /// Every Serializer in this class uses this byte order, for packets going out and replies
        /// coming in.
        /// </summary>
        public EndianMode InstrumentsEndian { get { return EndianMode.BIG_16BIT; } }
        public string modelName { get { return model.ToString(); } }
        public string SerialNumber { get; private set; }
        public SudarFsParams FsParams { get; private set; }
        public int PercentFileSystemUsed { get; set; }
        public DateTime Time { get { return UnixDateTime.ConvertToDateTime(LastStatusPacket.time); } }

        public override void Open(UsbRegistry usbreg)
        {
            // After the link opens and FlushReadBuf runs, identity, firmware version, MSP version,
            // card parameters and status are read, one transaction each. Every field ShowInfo
            // displays is therefore set when Open returns.
            base.Open(usbreg);
            FlushReadBuf();
            RefreshId();
            VersionPacket v = Query<VersionPacket>(SudarCommands.GET_VERSION);
            // For example major 2, minor 1 and build 7 give '2.1.7'.
            FirmwareVersion = string.Format("{0}.{1}.{2}", v.major, v.minor, v.build);
            RefreshMspFirmware();
            FsParams = Query<SudarFsParams>(SudarCommands.GET_FS_PARAMS);
            GetStatus();
        }

        /// <summary>
        /// Sends a command and reads the whole reply: its payload, or null when the recorder refuses it.
        /// </summary>
        byte[] Transact(SudarCommands cmd, int timeout, uint param1, uint param2, byte[] payload)
        {
            Serializer se = new Serializer(InstrumentsEndian);
            CommandPacket cp = new CommandPacket { command = (ushort)cmd, param1 = param1, param2 = param2, length = (uint)payload.Length };
            // Header and payload leave in one write; an empty payload sends the header alone with
            // length 0.
            Write(se.Serialize(cp).Concat(payload).ToArray(), timeout);
            ReplyPacket rp = (ReplyPacket)se.Deserialize(typeof(ReplyPacket), new MemoryStream(ReadReply(8, timeout)));
            // The payload is read even when the command or ack is wrong, so no bytes of this reply
            // are left for the next transaction.
            byte[] data = ReadReply((int)rp.length, timeout);
            if (rp.command != (ushort)cmd)
                throw new SudarIOException("Unexpected reply to " + cmd);
            // An ack of 0 means refused and returns null; an accepted command with no payload
            // returns an empty array, which callers treat as success.
            return rp.ack != 0 ? data : null;
        }

        byte[] ReadReply(int length, int timeout)
        {
            MemoryStream ms = new MemoryStream();
            // One Read may return fewer bytes than asked, so the loop asks only for what remains:
            // for 8 bytes arriving as 5 then 3, the second call asks for 3. A read of zero bytes
            // throws rather than looping forever.
            while (ms.Length < length)
            {
                byte[] buf;
                int bytesRead;
                Read(out buf, length - (int)ms.Length, out bytesRead, timeout);
                if (bytesRead == 0)
                    throw new SudarIOException("No reply from the recorder");
                ms.Write(buf, 0, bytesRead);
            }
            return ms.ToArray();
        }

        T Query<T>(SudarCommands cmd, uint param1 = 0) where T : class
        {
            byte[] data = Transact(cmd, cmdTimeout, param1, 0, new byte[0]);
            // A refused query returns null without decoding, and the callers keep their previous
            // value in that case.
            return data == null ? null : (T)new Serializer(InstrumentsEndian).Deserialize(typeof(T), new MemoryStream(data));
        }

        ushort[] QueryWords(SudarCommands cmd, uint param1)
        {
            byte[] data = Transact(cmd, cmdTimeout, param1, 0, new byte[0]);
            // Words are decoded as signed and reinterpreted bit for bit, so -1 becomes 65535.
            return data == null ? null : ((short[])new Serializer(InstrumentsEndian).Deserialize(typeof(short[]), new MemoryStream(data))).Select(v => (ushort)v).ToArray();
        }

        public bool SendCommand(SudarCommands cmd, int timeout)
        {
            return SendCommand(cmd, timeout, 0, 0);
        }

        public bool SendCommand(SudarCommands cmd, int timeout, ushort param)
        {
            return SendCommand(cmd, timeout, param, 0);
        }

        /// <summary>
        /// A negative int wraps to a large uint in the default unchecked context, e.g. -1 becomes
        /// 4294967295.
        /// </summary>
        public bool SendCommand(SudarCommands cmd, int timeout, int param)
        {
            return SendCommand(cmd, timeout, (uint)param, 0);
        }

        /// <summary>
        /// All the overloads end here, with param2 0 unless given; success means the recorder
        /// acked, whatever the reply payload holds.
        /// </summary>
        public bool SendCommand(SudarCommands cmd, int timeout, uint param1, uint param2)
        {
            return Transact(cmd, timeout, param1, param2, new byte[0]) != null;
        }

        #region Identity and status
        public bool RefreshId()
        {
            IdPacket id = Query<IdPacket>(SudarCommands.GET_ID);
            if (id == null)
                return false;
            HwSerial = id.hwSerial.ToString();
            SerialNumber = id.serialNumber.ToString();
            // An unknown model number still casts; modelName then shows the number instead of a
            // name.
            model = (SudarModel)id.model;
            return true;
        }

        public bool setSerialNumber(uint serial)
        {
            return SendCommand(SudarCommands.SET_SERIAL, cmdTimeout, serial, 0);
        }

        public bool GetStatus()
        {
            StatusPacket sp = Query<StatusPacket>(SudarCommands.GET_STATUS);
            if (sp != null)
                LastStatusPacket = sp;
            return sp != null;
        }

        public bool GetSensors()
        {
            StatusPacket sp = Query<StatusPacket>(SudarCommands.GET_SENSORS);
            // Uses the same StatusPacket layout as GET_STATUS and replaces the same
            // LastStatusPacket.
            if (sp != null)
                LastStatusPacket = sp;
            return sp != null;
        }

        public bool PollAdcValues()
        {
            ushort[] values = QueryWords(SudarCommands.GET_ADC, 0);
            if (values != null)
                adcValues = values;
            return values != null;
        }

        public int AdcValue(int channel)
        {
            return adcValues[channel];
        }

        /// <summary>
        /// Sets the recorder clock to the current UTC time.
        /// </summary>
        public bool SetRtcTime()
        {
            return SendCommand(SudarCommands.SET_RTC, cmdTimeout, UnixDateTime.ConvertToUnixTime(DateTime.UtcNow), 0);
        }

        public bool SetConfig(SudarConfig cfg)
        {
            return Transact(SudarCommands.SET_CONFIG, cmdTimeout, 0, 0, cfg.Serialise(InstrumentsEndian)) != null;
        }
        #endregion

        #region Audio
        bool AudioSet(SudarCommands cmd, uint value)
        {
            // Every audio command replies with the sample rate, so any successful setter also
            // refreshes AudioSampleRate.
            AudioStatusPacket ap = Query<AudioStatusPacket>(cmd, value);
            if (ap != null)
                AudioSampleRate = ap.sampleRate;
            return ap != null;
        }

        public bool AudioEnable(bool enable) { return AudioSet(SudarCommands.AUDIO_ENABLE, enable ? 1u : 0u); }
        public bool AudioSetDivider(ushort divider) { return AudioSet(SudarCommands.AUDIO_SET_DIVIDER, divider); }
        public bool AudioSetMute(bool mute) { return AudioSet(SudarCommands.AUDIO_SET_MUTE, mute ? 1u : 0u); }
        public bool AudioSetGain(bool high) { return AudioSet(SudarCommands.AUDIO_SET_GAIN, high ? 1u : 0u); }
        public bool AudioSetHighPass(bool on) { return AudioSet(SudarCommands.AUDIO_SET_HIGHPASS, on ? 1u : 0u); }
        public bool AudioEnableCalSig(bool on) { return AudioSet(SudarCommands.AUDIO_CAL_SIG, on ? 1u : 0u); }
        public bool AudioSetCalFrequency(uint frequency) { return AudioSet(SudarCommands.AUDIO_CAL_FREQ, frequency); }
        public bool AudioSetActiveChannel(ushort channel) { return AudioSet(SudarCommands.AUDIO_SET_CHANNEL, channel); }

        /// <summary>
        /// Grabs n 16-bit samples into AudioBuf, scaled to +-1 full scale.
        /// </summary>
        public bool AudioSample(int n)
        {
            ushort[] samples = QueryWords(SudarCommands.AUDIO_SAMPLE, (uint)n);
            if (samples != null)
                AudioBuf = samples.Select(v => (short)v / 32768f).ToArray();
            return samples != null;
        }
        #endregion

        #region UART and test commands
        public string UartRx()
        {
            byte[] data = Transact(SudarCommands.UART_RX, cmdTimeout, 0, 0, new byte[0]);
            // A refused read gives an empty string, the same as when no data was received.
            return data == null ? "" : Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Selects an SD card and reads the file system figures of that card.
        /// </summary>
        public bool sdSetCardNo(ushort card)
        {
            if (!SendCommand(SudarCommands.SD_SET_CARD, cmdTimeout, card))
                return false;
            // If the parameter query is refused, the previous card's FsParams stay. The method
            // still returns true because the card switch itself was accepted.
            FsParams = Query<SudarFsParams>(SudarCommands.GET_FS_PARAMS) ?? FsParams;
            return true;
        }
        #endregion

        #region File system
        public bool SetFileReadPageAddress(uint page)
        {
            return SendCommand(SudarCommands.FS_SET_READ_ADDR, cmdTimeout, page, 0);
        }

        public bool SetFileReadPageIncrement(uint increment)
        {
            return SendCommand(SudarCommands.FS_SET_READ_INC, cmdTimeout, increment, 0);
        }

        public void FlashRead(out byte[] buf, uint length)
        {
            ReadFromFs(out buf, length);
        }
        #endregion

        #region Firmware
        /// <summary>
        /// Sends the main firmware image over the file pipe; the recorder checks its length and CRC.
        /// </summary>
        public void UpdateSerialFlashFirmware(string fileName, SudarFile.ProgressCallback progressCallback)
        {
            byte[] image = File.ReadAllBytes(fileName);
            // The start command carries the image length and its CRC as its two parameters; a
            // refusal stops before any data is sent.
            if (!SendCommand(SudarCommands.FW_START, cmdTimeout, (uint)image.Length, Crc.crc.calc(image, image.Length)))
                throw new SudarIOException("Recorder refused the firmware update");
            for (int i = 0; i < image.Length; i += fwPacketSize)
            {
                WriteToFs(image.SubArray(i, Math.Min(fwPacketSize, image.Length - i)));
                // Percent uses long arithmetic so i*100 cannot overflow int for large images. It
                // reports the offset before each piece, e.g. 1024 of 2048 bytes is 50.
                progressCallback("Updating firmware", (int)((long)i * 100 / image.Length));
            }
            if (!SendCommand(SudarCommands.FW_END, cmdTimeout))
                throw new SudarIOException("Firmware update failed");
            // With MainForm's Progress as the callback, the empty status keeps the current text.
            progressCallback("", 100);
        }

        public void UpdateMspFirmware(string fileName, SudarFile.ProgressCallback progressCallback)
        {
            new mspProg(this).mspprog(fileName, progressCallback);
        }

        public bool RefreshMspFirmware()
        {
            MspVersionPacket mv = Query<MspVersionPacket>(SudarCommands.MSP_VERSION);
            if (mv != null)
                MspSwVer = mv.version;
            return mv != null;
        }

        public bool GetmspReg()
        {
            // A refused read keeps the earlier registers, so this returns false only when none
            // have ever been read.
            mspReg = Query<MspRegPacket>(SudarCommands.MSP_GET_REG) ?? mspReg;
            return mspReg != null;
        }

        public bool mspSetTestVal(ushort val)
        {
            return SendCommand(SudarCommands.MSP_SET_TEST_VAL, cmdTimeout, val);
        }

        public bool mspSetTestDir(ushort dir)
        {
            return SendCommand(SudarCommands.MSP_SET_TEST_DIR, cmdTimeout, dir);
        }

        /// <summary>
        /// Passes one frame of byte values to the MSP bootstrap loader through the recorder.
        /// </summary>
        public bool mspSend(ushort[] frame)
        {
            return Transact(SudarCommands.MSP_SEND, cmdTimeout, 0, 0, new Serializer(InstrumentsEndian).Serialize(frame)) != null;
        }
        #endregion
    }
}
