using System;
using GTAPIASM;

namespace SIPPBX.Tests
{
    /// <summary>
    /// The call-flow harness with a phone's answer the tests wait on: a bridge shows on the phones
    /// before the called party answers, so the tests wait for the engine to see the answer.
    /// </summary>
    public abstract class AnswerFlowHarness : CallFlowHarness
    {
        /// <summary>
        /// The phone answers; returns once the engine has taken every connected channel, one more
        /// than before, as connected.
        /// </summary>
        protected void Answer(Phone p)
        {
            int n = Connected();
            p.Send("ANSWER");
            Pump(() => Connected() > n);
        }

        /// <summary>
        /// The connected channels, or -1 while the engine has yet to see one of them.
        /// </summary>
        private int Connected()
        {
            int n = 0;
            for (int i = 0; i < env.GetChannelCount(); i++)
            {
                if (env.GetChannel(i).ch_status != GTAPI_CHANNEL_STATE.CH_S_CONNECTED)
                    continue;
                if (!pbx.chan_list[i].call_connected)
                    return -1;
                n++;
            }
            return n;
        }
    }
}
