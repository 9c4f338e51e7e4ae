/*
 * Production test steps for an instrument, each a ProdTest subclass whose DoTest takes the device,
 * a test name, low/high limits and a free-text parameter, and returns a TestSubResult built from
 * those limits and one measured number. Audio steps push a chain of Sudar setters, where any false
 * return aborts with an exception, then capture samples and reduce them to a level, a frequency,
 * an offset or a calibration figure. Other steps poll status sensors, loop UART traffic through a
 * host serial port, read flash, set serial numbers or firmware, write a deployment configuration,
 * or record hydrophone assignments and calibrations through bubbleApi. Several steps block on the
 * operator through barcode scans, the Shift key or message boxes, pumping Application.DoEvents so
 * the window stays responsive. The param1 text carries per-step settings such as a gain flag, a
 * port name, a card number, a battery count or a reference level.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

using TalnoZo.ApiProxy2;
using TestSubResult = BubbleApiLib.bubbleApi.TestSubResult;

namespace SudarHost
{
    #region Audio tests
    /// <summary>
    /// Measures the idle noise level with the input muted and the calibration signal off; the
    /// result is whatever LevelCheck reports after the captured samples.
    /// </summary>
    public class NoiseFloorTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            // Each setter is followed by a 100 ms pause, and the last one by a full second, so the
            // audio path settles before capture; a false return from any setter stops the test
            // with an exception instead of a result.
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            Thread.Sleep(100);
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            Thread.Sleep(100);
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            Thread.Sleep(100);
            if (!sudar.AudioSetHighPass(true)) throw new Exception("Failed to set high pass");
            Thread.Sleep(100);
            // Gain is enabled only when param1 is exactly "1"; any other text, including "1 " with
            // a trailing space, selects the other setting.
            if (!sudar.AudioSetGain(param1 == "1")) throw new Exception("Failed to set gain");
            Thread.Sleep(100);
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            Thread.Sleep(1000);

            // 4096 samples are captured before LevelCheck reads the device state, so the level
            // refers to this fresh capture.
            GrabSample(sudar, 4096);
            return new TestSubResult(testName, low, high, LevelCheck(sudar));
        }
    }

    /// <summary>
    /// Measures the level of the internal 1 kHz calibration tone with the input muted, using the
    /// same setter chain as the noise test but without per-step pauses and with no high-pass call.
    /// </summary>
    public class CalLevelTest : ProdTest
    {

        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetGain(param1 == "1")) throw new Exception("Failed to set gain");
            if (!sudar.AudioSetCalFrequency(1000)) throw new Exception("Falied to set cal frequency");
            if (!sudar.AudioEnableCalSig(true)) throw new Exception("Failed to disable cal sig");
            // A single 200 ms pause after enabling the tone gives it time to appear before the
            // level is read.
            Thread.Sleep(200);
            return new TestSubResult(testName, low, high, LevelCheck(sudar));
        }
    }

    /// <summary>
    /// Finds an upper band edge by stepping the calibration tone upward from 1 kHz in 4 kHz steps
    /// until its level falls 3 dB or more below the 1 kHz reference.
    /// </summary>
    public class BandPassTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            uint freq = 1000;         // the initial tone
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetGain(param1 == "1")) throw new Exception("Failed to set gain");
            if (!sudar.AudioSetCalFrequency(freq)) throw new Exception("Falied to set cal frequency");
            if (!sudar.AudioEnableCalSig(true)) throw new Exception("Failed to disable cal sig");
            Thread.Sleep(200);
            // Reference level taken with the tone at its 1000 Hz starting point; every later
            // reading is compared against this value.
            double lev = LevelCheck(sudar);
            double tlev = 0;
            // Example: if the 1 kHz level is 0 and readings stay above -3 until 21000 Hz reads
            // -3.5, the loop stops with freq 21000; if no drop occurs it stops once freq reaches
            // half the sample rate, so the result is at most one step past that point.
            do
            {
                freq += 4000;
                if (!sudar.AudioSetCalFrequency(freq)) throw new Exception("Falied to set cal frequency");
                tlev = LevelCheck(sudar);
            } while (lev - tlev < 3 && freq < sudar.AudioSampleRate / 2);
            // The value checked against the limits is the frequency where the loop stopped, not a
            // level.
            return new TestSubResult(testName, low, high, freq);
        }
    }

    /// <summary>
    /// Estimates the band edge from one long spectrum instead of stepping the tone, with the
    /// calibration frequency set to 0 before every capture.
    /// </summary>
    public class BandPassTestNew : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            List<float> sampleBuf = new List<float>();

            // params
            int fftLen = 2048;
            double startFreq = 10000;         // the initial tone
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetGain(param1 == "1")) throw new Exception("Failed to set gain");
            if (!sudar.AudioSetCalFrequency(0)) throw new Exception("Falied to set cal frequency");
            if (!sudar.AudioEnableCalSig(true)) throw new Exception("Failed to disable cal sig");
            Thread.Sleep(200);

            // Captures are appended until at least 100 FFT lengths (204800 samples) are collected;
            // each capture asks for 256 extra samples beyond the FFT length.
            while (sampleBuf.Count < fftLen * 100)
            {
                sudar.AudioSetCalFrequency(0);
                GrabSample(sudar, fftLen + 256);
                sampleBuf.AddRange(sudar.AudioBuf);
            }

            float[] fftbuf;
            // The FFT call receives the whole accumulated buffer with length 2048, and the result
            // is indexed as a magnitude per frequency bin.
            fftbuf = sigProc.fft(fftLen, sampleBuf.ToArray(), false);
            // Bin width in Hz; for example a rate of 204800 gives 100 Hz per bin, so the 10 kHz
            // start frequency maps to bin 100.
            double stepfreq = sudar.AudioSampleRate / fftLen;
            double freqLev0 = fftbuf[(int)(startFreq / stepfreq)];

            double freqLevLast = 0;
            double freqBandTop = startFreq;
            // Walks upward in 2 kHz steps (20 bins at 100 Hz per bin) until a bin sits 3 or more
            // below the start bin, or the next step would reach half the sample rate; the
            // frequency of the last bin read becomes the result.
            do
            {
                freqBandTop += 2000;
                int idx = (int)(freqBandTop / stepfreq);
                freqLevLast = fftbuf[idx];
            } while ((freqLev0 - freqLevLast) < 3 && freqBandTop + 2000 < sudar.AudioSampleRate / 2);
            return new TestSubResult(testName, low, high, freqBandTop);
        }
    }
    /// <summary>
    /// Measures the noise floor as the mean FFT magnitude over a band from 10 kHz up to a
    /// model-dependent upper edge, with high-pass off and the calibration signal off.
    /// </summary>
    public class NoiseFloorTestFft : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            List<float> sampleBuf = new List<float>();

            // params
            double freqLowCut = 10000;         // measure from 10kHz
            // Models whose name contains "HF" use a 100 kHz upper edge, all others 50 kHz.
            double freqHighCut = sudar.modelName.Contains("HF") ? 100000 : 50000;
            int fftLen = 4096;
            
            // Only the first space-separated token of param1 sets the gain, so the parameter may
            // carry further tokens after it.
            bool gain = param1.Split(' ')[0] == "1";
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetHighPass(false)) throw new Exception("Failed to set high pass");
            if (!sudar.AudioSetGain(gain)) throw new Exception("Failed to set gain");
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            // A 2.2 s pause lets the input settle after the configuration changes before capture.
            Thread.Sleep(2200);

            // Ten FFT lengths of samples are captured and passed to a 4096-point FFT.
            GrabSample(sudar, fftLen * 10);
            float[] fftbuf;
            fftbuf = sigProc.fft(fftLen, sudar.AudioBuf, false);
            // Bin width is taken as half of rate divided by FFT length; for example a rate of
            // 409600 gives 100 then 50 Hz, so the band runs from bin 200 up to bin 1000 (50 kHz)
            // or 2000 (100 kHz).
            double stepfreq = (sudar.AudioSampleRate / fftLen) / 2;
            double avg = 0;
            int lowIdx = (int)(freqLowCut / stepfreq);
            int upperIdx = (int)(freqHighCut / stepfreq);
            // The upper index is excluded from the sum, and the divisor below equals the number of
            // bins summed, so avg is a plain arithmetic mean.
            for (int ii = lowIdx; ii < upperIdx; ii++)
            {
                avg += fftbuf[ii];
            }
            avg /= (upperIdx - lowIdx);
            return new TestSubResult(testName, low, high, avg);
        }

    }
    #endregion

    /// <summary>
    /// Reports the DC offset of a muted capture with the calibration signal off, rounded to two
    /// decimals.
    /// </summary>
    public class DcOffsetTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(1)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetGain(param1 == "1")) throw new Exception("Failed to set gain");
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            Thread.Sleep(200);
            GrabSample(sudar, 4096);
            return new TestSubResult(testName, low, high, Math.Round(CalcDcOffset(sudar.AudioBuf),2));
        }
    }

    #region Status tests

    /// <summary>
    /// Polls the sensors for up to five seconds and reports the temperature, scaled from hundredths
    /// (a raw 2534 becomes 25.34).
    /// </summary>
    public class TemperatureSensorTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            int startTick = Environment.TickCount;
            // Elapsed time is a TickCount difference, which stays correct across the counter's
            // wraparound because int subtraction wraps as well.
            while (Environment.TickCount - startTick < 5000)
            {
                sudar.GetSensors();
                // The loop ends early once the scaled reading exceeds the low limit; otherwise it
                // polls again every second, so at most about five reads occur and the last one is
                // reported either way.
                if (sudar.LastStatusPacket.temperature / 100.0 > low) break;
                Thread.Sleep(1000);
            }
            return new TestSubResult(testName, low, high, Math.Round(sudar.LastStatusPacket.temperature / 100.0, 2));
        }
    }

    /// <summary>
    /// Same polling scheme as the temperature test, reporting battery voltage scaled by 1/1000 (a
    /// raw 3712 becomes 3.71).
    /// </summary>
    public class BatteryVoltageTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            int startTick = Environment.TickCount;
            while (Environment.TickCount - startTick < 5000)
            {
                sudar.GetSensors();
                if (sudar.LastStatusPacket.battVoltage / 1000.0 > low) break;
                Thread.Sleep(1000);
            }
            return new TestSubResult(testName, low, high, Math.Round(sudar.LastStatusPacket.battVoltage / 1000.0, 2));
        }
    }

    /// <summary>
    /// Reads the external battery value from the last status packet already held by the device
    /// object without polling first, so it reflects whatever an earlier step fetched.
    /// </summary>
    public class ExtBatteryVoltageTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            return new TestSubResult(testName, low, high, Math.Round(sudar.LastStatusPacket.extBattVoltage / 1000.0, 2));
        }
    }

    /// <summary>
    /// Passes (1) when the device acknowledges the accelerometer self-test command, otherwise
    /// reports 0.
    /// </summary>
    public class AccelTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            bool testResult = sudar.SendCommand(Sudar.SudarCommands.ACCEL_TEST, 100);
            return new TestSubResult(testName, low, high, testResult ? 1 : 0);
        }
    }

    #endregion

    #region tests needing HW test fixture

    /// <summary>
    /// Checks the device's UART receive path by writing a known string from a host serial port at
    /// 9600 baud and reading it back through the device.
    /// </summary>
    public class UartRxTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            // The host port name is the first space-separated token of param1.
            string[] split = param1.Split(' ');
            string testString = "testing123";
            SerialPort sp = new SerialPort(split[0], 9600);
            try
            {
                sp.Open();
                sudar.SendCommand(Sudar.SudarCommands.UART_SELECT_TRANS, 100, (UInt16)0);
                // This first read takes whatever the device already holds and ignores it, so the
                // comparison below sees only bytes sent after it.
                sudar.UartRx();
                sp.Write(testString);
                // 100 ms lets the ten characters arrive at 9600 baud (roughly 1 ms per character)
                // before the device is read.
                Thread.Sleep(100);
                bool testResult = sudar.UartRx() == testString;
                return new TestSubResult(testName, low, high, testResult ? 1 : 0);
            }
            finally
            {
                // The port is closed whether the test returns or throws.
                sp.Close();
            }
        }
    }

    /// <summary>
    /// Checks the device's UART transmit path by triggering a test message and reading it on a host
    /// serial port at 9600 baud, 8 data bits, no parity, one stop bit.
    /// </summary>
    public class UartTxTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            SerialPort sp = new SerialPort(param1.Split(' ')[0], 9600, Parity.None, 8, StopBits.One);
            try
            {
                // Bounds the wait in ReadTo; without it the read would block indefinitely when
                // nothing arrives.
                sp.ReadTimeout = 1000;// 1 sec
                sp.Open();
                sudar.SendCommand(Sudar.SudarCommands.UART_SELECT_TRANS, 100, (UInt16)0);
                sudar.SendCommand(Sudar.SudarCommands.UART_ENABLE_TX, 100, (UInt16)1);
                Thread.Sleep(100);
                // Drops anything received while transmit was being enabled so the read below
                // starts at the test message.
                sp.DiscardInBuffer();
                sudar.SendCommand(Sudar.SudarCommands.UART_TX_TEST, 100, 1);
                bool testResult=false;
                try
                {
                    // ReadTo returns the text before the carriage return, so the device must send
                    // exactly "test" followed by "\r".
                    testResult = sp.ReadTo("\r") == "test";
                }
                catch (TimeoutException) { testResult = false; }

                // Transmit is switched off again after the read so later steps start with it
                // disabled.
                sudar.SendCommand(Sudar.SudarCommands.UART_ENABLE_TX, 100, (UInt16)0);
                return new TestSubResult(testName, low, high, testResult ? 1 : 0);
            }
            finally
            {
                sp.Close();
            }
        }
    }

    /// <summary>
    /// Selects the memory card given by param1 and reports its capacity in GB from the file-system
    /// parameters; a non-numeric or out-of-range param1 makes UInt16.Parse throw.
    /// </summary>
    public class FlashMemortCapacityTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            sudar.sdSetCardNo(UInt16.Parse(param1));
            Thread.Sleep(100);
            sudar.sdSetCardNo(UInt16.Parse(param1)); // DMA has to do two runs before registers update
            Thread.Sleep(100);
            return new TestSubResult(testName, low, high, sudar.FsParams.CapacityGB);
        }
    }

    /// <summary>
    /// Measures the extra power drawn while reading the memory card, as a difference from a
    /// baseline.
    /// </summary>
    public class MemCardPowerDrawTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            byte[] buf;
            // The baseline comes from the status packet already held, before any reads are issued.
            double IdleDraw = sudar.LastStatusPacket.powerDraw;
            sudar.SetFileReadPageIncrement(1);
            sudar.SetFileReadPageAddress(1);
            // 32 reads of 1024 bytes with 100 ms pauses keep the card busy for about 3.2 seconds
            // before the status is refreshed.
            for (int ii = 0; ii < 32; ii++)
            {
                sudar.ReadFromFs(out buf, 1024);
                Thread.Sleep(100);
            }
            // Status is refetched here so the packet holds a reading taken after the read
            // activity; the result is that reading minus the baseline.
            sudar.GetStatus();
            double diff = sudar.LastStatusPacket.powerDraw - IdleDraw;
            return new TestSubResult(testName, low, high, diff);
        }
    }

    /// <summary>
    /// Reports the device serial number as a number so the limits can range-check it.
    /// </summary>
    public class SerialNoTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            return new TestSubResult(testName, low, high, Convert.ToDouble(sudar.SerialNumber));
        }
    }
    #endregion

    /// <summary>
    /// Operator-driven battery check: waits for each battery position in turn to read above a
    /// threshold, with a beep and a message as each position is reached.
    /// </summary>
    public class ST600BattTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            // param1 is the number of batteries; 2 selects the ST400 channel order, any other
            // count the ST600 order.
            int nBatt = Convert.ToInt32(param1);
            int numBattTested = 0;
            writeMessage($"Waiting for batt no {numBattTested}");
            Console.Beep();
            // The loop runs until all positions pass or the operator holds Shift.
            while (Control.ModifierKeys!=Keys.Shift)
            {
                // ADC values are only examined once at least as many are available as there are
                // batteries to test.
                if (sudar.adcValues.Length >= nBatt)
                {
                    // The raw ADC value of the current position's channel is scaled by 0.00312;
                    // for example a raw 700 gives 2.184, which exceeds 2.0 and advances to the
                    // next position.
                    double v = sudar.AdcValue(nBatt==2?sudar.ST400batChannelsTestOrder[numBattTested]:sudar.ST600batChannelsTestOrder[numBattTested]) * 0.00312;
                    if (v > 2.0)
                    {
                        numBattTested++;
                        Console.Beep();
                        writeMessage($"Waiting for batt no {numBattTested}");
                        Application.DoEvents(); //give the app chance to process input
                    }
                    // When the count reaches the battery count the step passes at once without
                    // further prompts.
                    if (numBattTested == nBatt)
                    {
                        return new TestSubResult(testName, low, high, 1.0);
                    }
                }
                // Fresh ADC values are requested every 20 ms so the next pass sees current
                // readings.
                sudar.PollAdcValues();
                Thread.Sleep(20);
                Application.DoEvents(); //give the app chance to process input
            }
            //did a user press Shift key?
            if (MessageBox.Show("Pass the battery test?", "Test passed?", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
            {
                return new TestSubResult(testName, low, high, 1.0);
            }
            return new TestSubResult(testName, low, high, 0.0);
        }
    }

    /// <summary>
    /// Assigns a newly generated serial number, but only while the device's serial still equals its
    /// hardware serial; in every other case the device is left unchanged.
    /// </summary>
    public class ST600SetSerialTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            try
            {
                if (sudar.SerialNumber == sudar.HwSerial)
                {
                    sudar.setSerialNumber(UInt32.Parse(Util.GenerateNewSerialNumber(sudar)));
                    // The identity is reread so later steps see the new serial.
                    sudar.RefreshId();
                }
                return new TestSubResult(testName, low, high, 1.0);
            }
            catch
            {
                return new TestSubResult(testName, low, high, -1.0);
            }
        }
    }

    /// <summary>
    /// Flashes the default firmware image unless the current version string contains param1 as a
    /// substring, reporting progress through UpdateProgress; any failure yields -1.0.
    /// </summary>
    public class ST600UpdateFirmwareTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            try
            {
                if (sudar.FirmwareVersion.Contains(param1) == false)
                {
                    sudar.UpdateSerialFlashFirmware(Util.GetDefaultFirmwarePath(), UpdateProgress);
                }
                return new TestSubResult(testName, low, high, 1.0);
            }
            catch
            {
                return new TestSubResult(testName, low, high, -1.0);
            }
        }
    }
    /// <summary>
    /// Updates the MSP firmware when its version text differs from param1 exactly; any failure
    /// yields -1.0.
    /// </summary>
    public class ST600UpdateMspFirmwareTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            try
            {
                if (sudar.MspSwVer.ToString() != param1)
                {
                    sudar.UpdateMspFirmware(Util.GetDefaultMspFirmwarePath(sudar), UpdateProgress);

                    // After the update the version, registers and sensor values are reread so
                    // later steps see the state of the new firmware.
                    System.Threading.Thread.Sleep(150);
                    sudar.RefreshMspFirmware();//update version number
                    sudar.GetmspReg();
                    sudar.GetSensors();
                }
                return new TestSubResult(testName, low, high, 1.0);
            }
            catch
            {
                return new TestSubResult(testName, low, high, -1.0);
            }
        }
    }

    //The function is used to deploy ST600-HP with Break Out Board for calibration test, after it passes the deployment test, you need to assign an hydrophone to ST600.
    public class DeplyTest : ProdTest
    {
        /// <summary>
        /// Writes a deployment configuration and sets the real-time clock, reporting 1.0 only if
        /// both calls succeed.
        /// </summary>
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            try
            {
                SudarConfig cfg = new SudarConfig();
                //1 = big hydrophone ,  0 = signal ground
                cfg.auxSensorEnable = 0;
                //1 = left , 2 = right, 3=both, 4=HF Low
                cfg.channelEnable = 4;
                // Keep any new configuration assignment above the UpdateCrc call so the checksum
                // is computed over the final field values.
                cfg.decimator = 4;
                cfg.gain = 1;// dynamic range enable
                //hpass = 0 // for ST300, it is the high-pass filter to exclude the dc offset. 1= enable , 0 = disable
                cfg.hPass = 0;
                //serial log mode 0=on
                cfg.serialLogMode = 0;
                //nothig for duty cycle 0
                cfg.DetectParam1 = 0;
                //normal mode = 0
                cfg.runMode = 0;
                //1 = RTC time start
                cfg.startTriggerMode = 1;
                //0 = raw data; 1 = compression
                cfg.compressionMode = 1;
                //serial log mode 0=on
                cfg.serialLogMode = 0;
                //gen checksum and store in the config object
                cfg.UpdateCrc(sudar.InstrumentsEndian);
                // Because && short-circuits, the configuration is not sent if setting the clock
                // fails.
                bool retVal = sudar.SetRtcTime() && sudar.SetConfig(cfg);
                // The result uses fixed limits 0 and 1 instead of the supplied ones; an exception
                // yields -1.0 against the supplied limits.
                return new TestSubResult(testName, 0, 1, retVal ? 1.0 : 0.0);
            }
            catch
            {
                return new TestSubResult(testName, low, high, -1.0);
            }
        }
    }

    /// <summary>
    /// Links a scanned hydrophone serial to this device's serial through bubbleApi and reports the
    /// scanned number.
    /// </summary>
    public class AssignHpSerialTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            ScanInput scanInput = new ScanInput();
            string SN = scanInput.CaptureInput("HP", "Please Scan Barcode...");
            // An empty scan lets the operator skip, which reports 9999.0, or fail, which reports
            // 0.0.
            if (SN == "")
            {
                if (MessageBox.Show("Okay to skip HP assignment?", "Skip?", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                {
                    return new TestSubResult(testName, low, high, 9999.0);
                }
                return new TestSubResult(testName, low, high, 0.0);
            }
            BubbleApiLib.bubbleApi.Instance.AssignHpToDevice(SN, sudar.SerialNumber);
            // The result is the scanned serial as an integer, so a non-numeric scan throws here.
            int testResult = Convert.ToInt32(SN);

            return new TestSubResult(testName, low, high, testResult);
        }
    }

    /// <summary>
    /// Passes when bubbleApi returns a positive high-gain calibration value for this device's
    /// serial; a failed lookup yields -1.0.
    /// </summary>
    public class HasCalibrationTest : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            double sensitivity_db = 0;
            try
            {
                sensitivity_db = BubbleApiLib.bubbleApi.Instance.GetHpCalHigh(sudar.SerialNumber);
            }
            catch
            {
                return new TestSubResult(testName, low, high, -1.0);
            }
            bool testResult = sensitivity_db > 0;
            // Fixed limits 0 and 1 turn the boolean into a pass/fail result regardless of the
            // supplied limits.
            return new TestSubResult(testName, 0, 1, testResult ? 1 : 0);

        }
    }
    /// <summary>
    /// Calibrates a hydrophone against a known reference level: measures the 250 Hz peak at low and
    /// high gain, then the 1 kHz calibration tone, and posts the results for the scanned
    /// hydrophone.
    /// </summary>
    public class CalST600HP : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            double tmp;
            TestSubResult r;
            ProdTest.CalResult res = new ProdTest.CalResult();

            // param1 holds the reference level in dB; a non-numeric value throws before any scan
            // or measurement.
            res.refLevel = double.Parse(param1);
            ScanInput scanInput = new ScanInput();
            string SN = scanInput.CaptureInput("HP", "Please Scan Barcode...");
            // A non-numeric scan throws here, before any audio setting is changed.
            int testResult = Convert.ToInt32(SN);

            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(4)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(false)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetCalFrequency(1000)) throw new Exception("Failed to set cal tone");
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            if (!sudar.AudioSetHighPass(false)) throw new Exception("Failed to set high pass");
            if (!sudar.AudioSetGain(false)) throw new Exception("Failed to set gain");
            Thread.Sleep(500);
            // Each measurement issues a 4096-sample capture followed by a ten-times longer one
            // before the FFT reads AudioBuf.
            sudar.AudioSample(4096);
            sudar.AudioSample(4096 * 10);
            Thread.Sleep(200);

            float[] fftBuf = sigProc.fft(4096, sudar.AudioBuf, false);
            // The first half of the FFT is interpolated tenfold and searched for the peak near 250
            // Hz, given as a fraction of half the sample rate (for example 250/24000, about
            // 0.0104, at 48 kHz); the peak level goes to res.low.
            sigProc.findPeak(sigProc.interpolate(fftBuf, fftBuf.Length / 2, 10),
                (float)(250.0 / (sudar.AudioSampleRate / 2)), out tmp, out res.low);

            // The same capture and peak search at high gain fills res.high.
            if (!sudar.AudioSetGain(true)) throw new Exception("Failed to set gain");
            sudar.AudioSample(4096);
            sudar.AudioSample(4096 * 10);
            Thread.Sleep(200);

            fftBuf = sigProc.fft(4096, sudar.AudioBuf, false);
            sigProc.findPeak(sigProc.interpolate(fftBuf, fftBuf.Length / 2, 10),
                (float)(250.0 / (sudar.AudioSampleRate / 2)), out tmp, out res.high);

            // With the input muted and the calibration signal on, the peak near the 1 kHz tone
            // fills res.toneLev.
            if (!sudar.AudioEnableCalSig(true)) throw new Exception("Failed to disable cal sig");
            if (!sudar.AudioSetMute(true)) throw new Exception("Failed to set mute");
            sudar.AudioSample(4096);
            sudar.AudioSample(4096 * 10);
            Thread.Sleep(200);
            float[] fftBuf2 = sigProc.fft(4096, sudar.AudioBuf, false);
            sigProc.findPeak(sigProc.interpolate(fftBuf2, fftBuf2.Length / 2, 10),
                1000.0f / (float)(sudar.AudioSampleRate / 2), out tmp, out res.toneLev);
            // Peaks are converted to reference minus peak; for example with reference 114, a
            // low-gain peak of -40 gives 154 and a high-gain peak of -28 gives 142.
            res.low = Math.Round(-1.0 * res.low + res.refLevel, 1);
            res.high = Math.Round(-1.0 * res.high + res.refLevel, 1);
            // The tone level is expressed relative to the high-gain figure: a tone peak of -20
            // with high at 142 gives 122.
            res.toneLev = Math.Round(res.high + res.toneLev, 1);

            // The high-gain figure is the value checked against the limits.
            r = new TestSubResult(testName, low, high, res.high);

            if (r.testResult)
            {
                // The gain check runs only after the limit check passes: low minus high must be 12
                // within 1 dB (154 - 142 = 12 passes), otherwise the step throws and nothing is
                // posted.
                if (Math.Abs(res.low - res.high - 12) > 1)
                    throw new Exception(String.Format("High-Low gain should be 12 +/- 1dB, got hg= {0}, lg={1}", res.high, res.low));



                // Results are posted only when both checks pass.
                BubbleApiLib.bubbleApi.Instance.PostHpCalibration(SN, res.high, res.low, res.toneLev, res.refLevel, "GRAS 42AA", "306133", 0);

                this.writeMessage(String.Format("ref {0}, tone {1}, low {2}, high {3}",res.refLevel,res.toneLev,res.low,res.high));
            }
            return r;
        }

    }
    public class HPConnectedTest : ProdTest
    {
        /// <summary>
        /// Peak power in dB: the largest squared sample, then 10·log10, so a peak sample of 0.1
        /// gives exactly -20; an all-zero or empty buffer gives negative infinity.
        /// </summary>
        protected double CalcDbMax(float[] inBuf)
        {
            double max = 0;

            for (int ii = 0; ii < inBuf.Length; ii++)
            {
                max = Math.Max(Math.Pow(inBuf[ii], 2), max);
            }
            return 10 * Math.Log10(max);
        }
        /// <summary>
        /// Confirms a hydrophone is connected by having the operator tap it twice, waiting for
        /// quiet before each tap.
        /// </summary>
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            bool done = false;
            // Quiet means an RMS level at or below -50 dB; a tap means a peak at or above -20 dB.
            double quiet = -50;
            double thumpDb = -20;

            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(4)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(false)) throw new Exception("Failed to set mute");
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            if (!sudar.AudioSetHighPass(false)) throw new Exception("Failed to set high pass");
            if (!sudar.AudioSetGain(false)) throw new Exception("Failed to set gain");
            writeMessage("waiting for quiet, SHIFT key to quit");
            GrabSample(sudar, 4096);
            // Each wait loop re-captures 4096 samples and pumps UI events; holding Shift sets
            // done, which also skips every later wait.
            while (!done && CalcDbRms(sudar.AudioBuf) > quiet)
            {
                GrabSample(sudar, 4096);
                Application.DoEvents(); //give the app chance to process input
                if (Control.ModifierKeys == Keys.Shift)
                {
                    done = true;
                }
            }
            writeMessage("waiting for tap 1, SHIFT key to quit");
            // The first tap check uses the buffer left by the previous loop before capturing anew.
            while (!done && CalcDbMax(sudar.AudioBuf) < thumpDb)
            {
                GrabSample(sudar, 4096);
                Application.DoEvents(); //give the app chance to process input
                if (Control.ModifierKeys == Keys.Shift)
                {
                    done = true;
                }
            }
            writeMessage("waiting for quiet, SHIFT key to quit");
            while (!done && CalcDbRms(sudar.AudioBuf) > quiet)
            {
                GrabSample(sudar, 4096);
                Application.DoEvents(); //give the app chance to process input
                if (Control.ModifierKeys == Keys.Shift)
                {
                    done = true;
                }
            }
            writeMessage("waiting for tap 2, SHIFT key to quit");
            while (!done && CalcDbMax(sudar.AudioBuf) < thumpDb)
            {
                GrabSample(sudar, 4096);
                Application.DoEvents(); //give the app chance to process input
                if (Control.ModifierKeys == Keys.Shift)
                {
                    done = true;
                }
            }

            writeMessage("");
            // A run ended by Shift reports 0 (fail); completing both taps reports 1, against fixed
            // limits 0 and 1.
            return new TestSubResult(testName, 0.0, 1.0, done ? 0:1);
        }

    }
    /// <summary>
    /// Links a scanned hydrophone serial to a scanned body serial through bubbleApi; an empty scan
    /// offers the same skip (9999.0) or fail (0.0) choice as the single-scan assignment.
    /// </summary>
    public class AssignHpToCHP : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            ScanInput scanInput = new ScanInput();
            string HPSN = scanInput.CaptureInput("HP", "Please scan Hydrophone");
            string CSN = scanInput.CaptureInput("CHP", "Please scan HP2 Body");
            if (HPSN == "" || CSN=="")
            {
                if (MessageBox.Show("Okay to skip HP assignment?", "Skip?", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
                {
                    return new TestSubResult(testName, low, high, 9999.0);
                }
                return new TestSubResult(testName, low, high, 0.0);
            }
            BubbleApiLib.bubbleApi.Instance.AssignHpToDevice(HPSN, CSN);
            // The reported value is the hydrophone serial as an integer, so a non-numeric scan
            // throws here.
            int testResult = Convert.ToInt32(HPSN);

            return new TestSubResult(testName, low, high, testResult);
        }
    }
    /// <summary>
    /// Calibrates a cabled hydrophone from the broadband RMS level of a low-gain capture instead of
    /// an FFT peak.
    /// </summary>
    public class CalCabledHP : ProdTest
    {
        public override TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            TestSubResult r;
            ProdTest.CalResult res = new ProdTest.CalResult();

            res.refLevel = double.Parse(param1);
            ScanInput scanInput = new ScanInput();
            string SN = scanInput.CaptureInput("HP", "Please Scan Hydrophone");
            int testResult = Convert.ToInt32(SN);

            if (!sudar.AudioEnable(true)) throw new Exception("failed to enable audio");
            if (!sudar.AudioSetDivider(4)) throw new Exception("Failed to set sample rate");
            if (!sudar.AudioSetMute(false)) throw new Exception("Failed to set mute");
            if (!sudar.AudioSetCalFrequency(1000)) throw new Exception("Failed to set cal tone");
            if (!sudar.AudioEnableCalSig(false)) throw new Exception("Failed to disable cal sig");
            if (!sudar.AudioSetHighPass(false)) throw new Exception("Failed to set high pass");
            if (!sudar.AudioSetGain(false)) throw new Exception("Failed to set gain");
            Thread.Sleep(500);
            sudar.AudioSample(4096);
            sudar.AudioSample(4096 * 10);
            Thread.Sleep(200);

            // "- -3.3" adds 3.3 dB, and only the RMS term is rounded; for example an RMS of -45.0
            // with reference 150 gives -45.0 + 3.3 - 150 = -191.7.
            res.high = Math.Round(CalcDbRms(sudar.AudioBuf), 1) - -3.3 - res.refLevel;
            // Low-gain and tone figures are posted as 0.
            res.low = 0;
            res.toneLev = 0;

            r = new TestSubResult(testName, low, high, res.high);
            if (r.testResult)
            {
                // Posting happens only when the limit check passes.
                BubbleApiLib.bubbleApi.Instance.PostHpCalibration(SN, res.high, res.low, res.toneLev, res.refLevel, "GRAS 42AA", "306133", 2);
                this.writeMessage($"cal result fft {res.high} dB re uPa/V");
            }
            return r;
        }

    }
}
