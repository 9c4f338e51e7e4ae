/*
 * Polls twelve ADC channels for param1 milliseconds, latching each one whose scaled reading
 * exceeds 1.0 and reporting a Y/N string every half second.
 */
using TalnoZo.ApiProxy2;
using SudarDataProc;
using System.Threading;

namespace SudarHost
{
    public class ST600BattTestOld : ProdTest
    {
		public override BubbleApiLib.bubbleApi.TestSubResult DoTest(Sudar sudar, string testName, double low, double high, string param1)
		{
			int maxChan = 12;

			bool[] chanOk = new bool[maxChan];

			int clockStart = System.Environment.TickCount;
			// A null param1 yields 0, so the loop never runs.
			int runtimemSec = System.Convert.ToInt32(param1);

			// run for param1 ms
			while (System.Environment.TickCount - clockStart < runtimemSec)
			{
				sudar.PollAdcValues();

				for (int chan=0; chan< maxChan; chan++)
				{
					// Once set, a channel stays set: raw 400 scales to 1.248 and passes, while 320
					// gives 0.9984 and does not.
					if (sudar.AdcValue(sudar.ST600batChannelsTestOrder[chan]) * 0.00312 > 1.0)
					{
						chanOk[chan] = true;
					}
				}

				System.Text.StringBuilder strBld = new System.Text.StringBuilder();

				for (int i = 0; i < maxChan; i++)
				{
					if (chanOk[i])
					{
						strBld.Append("Y");
					}
					else
					{
						strBld.Append("N");
					}
				}

				this.writeMessage(strBld.ToString());

				Thread.Sleep(500);

			}

			// Channel results only go to writeMessage; the returned value is 0.0 regardless.
			return new BubbleApiLib.bubbleApi.TestSubResult(testName, low, high, 0.0);
		}



	}
}
