using System;

using TestSubResult = BubbleApiLib.bubbleApi.TestSubResult;

namespace SudarHost
{
    /// <summary>
    /// One step of a production test sequence, run on the connected recorder.
    /// </summary>
    public abstract class ProdTest
    {
        public class CalResult
        {
            public double refLevel;
            public double low;
            public double high;
            public double toneLev;
        }

        /// <summary>
        /// Set by the runner: where step messages and progress go.
        /// </summary>
        public Action<string> MessageHandler;
        public SudarFile.ProgressCallback ProgressHandler;

        public abstract TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1);

        protected void writeMessage(string message)
        {
            if (MessageHandler != null)
                MessageHandler(message);
        }

        /// <summary>
        /// Progress callback for long steps; true asks the step to stop.
        /// </summary>
        protected bool UpdateProgress(string status, int percentComplete)
        {
            return ProgressHandler != null && ProgressHandler(status, percentComplete);
        }

        protected void GrabSample(Sudar sudar, int sampleCount)
        {
            if (!sudar.AudioSample(sampleCount))
                throw new Exception("Failed to grab audio sample");
        }

        /// <summary>
        /// Grabs a fresh block and gives its RMS level in dB re full scale.
        /// </summary>
        protected double LevelCheck(Sudar sudar)
        {
            GrabSample(sudar, 4096);
            return CalcDbRms(sudar.AudioBuf);
        }

        protected double CalcDcOffset(float[] buf)
        {
            double sum = 0;
            for (int i = 0; i < buf.Length; i++)
                sum += buf[i];
            return sum / buf.Length;
        }

        protected double CalcDbRms(float[] buf)
        {
            return 20 * Math.Log10(sigProc.rms(buf));
        }
    }
}
