/*
 * Waits a set number of milliseconds on one channel as a step of an asynchronous compound
 * operation. If the channel is not connected when the step begins, it ends at once with an error.
 * Otherwise a per-channel timer is started, and the step succeeds when that timer fires for this
 * channel. It fails if the channel goes idle first. Timer and idle events for other channels pass
 * through the base handlers and are then ignored.
 */
using System.Linq;
using System.Windows.Forms;

namespace SIPPBXv3
{
    public class GTOpCallWait : GTOpAsync
    {
        /// <summary>
        /// Duration handed to StartTimer when the step begins.
        /// </summary>
        public uint _msWaitTime;
        public int _Tag;
        public GTOpCallWait(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan ,string dtmfStr, uint msWaitTime, int tag) : base(ac, env, pbx_chan, dtmfStr)
        {
            _msWaitTime = msWaitTime;
            _Tag = tag;
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpCallWait!");

            // No timer is started for a channel that is not connected, so the step cannot hang
            // waiting for it.
            if (getEnv().IsChanConnected(getPBXChan().index))
            {
                getEnv().StartTimer(getPBXChan().index, _msWaitTime);
            }
            else
            {
                // Complete this operation
                fireDone(GTOpAsync.ResultCode.OP_RESULT_ERROR,0);
            }
        }

        ////////////////////////////////////////////////////////
        // Collect events from SIPPBXEnv

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);
            // Timer events arrive for every channel, so only this step's own channel ends it.
            if (ch == getPBXChan().index)
            {
                // Complete this operation
                fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS,0);
            }
        }


        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);
            if (ch == getPBXChan().index)
            {
                // Complete this operation
                getEnv().StopTimer(ch);
                fireDone(GTOpAsync.ResultCode.OP_RESULT_ERROR,0);
            }
        }
    }
}
