/*
 * Sets up the device's audio path with the calibration signal switched off, then grabs 4096
 * samples and returns the LevelCheck result as a sub-result bounded by low and high. Each setup
 * call must succeed, or the test throws.
 */
using System;
using TalnoZo.ApiProxy2;

namespace SudarHost
{
    public class HPNoiseFloorTest: ProdTest
    {
        public override BubbleApiLib.bubbleApi.TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            // Any failed setup step throws instead of returning, so no TestSubResult is produced
            // for a partly configured device.
            if (!sudar.AudioEnable(true))
            {
                throw new Exception("failed to enable audio");
            }
            System.Threading.Thread.Sleep(2000);
            if (!sudar.AudioSetDivider(1))
            {
                throw new Exception("Failed to set sample rate");
            }
            System.Threading.Thread.Sleep(100);
            if (!sudar.AudioSetMute(false))
            {
                throw new Exception("Failed to set mute");
            }
            System.Threading.Thread.Sleep(100);
            // Exactly "1" passes true; any other param1, including null, passes false.
            if (!sudar.AudioSetGain(param1 == "1"))
            {
                throw new Exception("Failed to set gain");
            }
            System.Threading.Thread.Sleep(100);
            if (!sudar.AudioEnableCalSig(false))
            {
                throw new Exception("Failed to disable cal sig");
            }
            System.Threading.Thread.Sleep(2200);
            // Sampling starts only after every setting is applied and the final 2.2-second wait
            // has passed.
            GrabSample(sudar, 4096);
            return new BubbleApiLib.bubbleApi.TestSubResult(testName, low, high, LevelCheck(sudar));
        }
    }
}
