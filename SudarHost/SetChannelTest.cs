/*
 * Production test step that sets the active audio channel from param1 and reports a pass, or
 * throws if the device rejects the channel.
 */
using System;
using BubbleApiLib;

namespace SudarHost
{
    public class SetChannelTest : ProdTest
    {
        public override bubbleApi.TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
        {
            if (!sudar.AudioSetActiveChannel(Convert.ToUInt16(param1)))
                throw new Exception("Failed to set channel");
            return new bubbleApi.TestSubResult(testName, low, high, 1); //passed             
        }
    }
}
