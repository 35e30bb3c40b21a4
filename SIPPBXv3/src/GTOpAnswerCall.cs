using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Answers a call that is still offering and finishes with success once the channel reports
    /// connected. A channel that is already connected succeeds at once; one that is neither
    /// offering nor connected, or that goes idle first, fails.
    /// </summary>
    public class GTOpAnswerCall : GTOpAsync
    {
        public GTOpAnswerCall(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan)
            : base(ac, env, pbx_chan, "")
        {
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpAnswerCall!");

            if (getEnv().IsChanConnected(getPBXChan().index))
            {
                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
            }
            else if (getEnv().GetChannel(getPBXChan().index).ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING)
            {
                getEnv().Send_Answer(getPBXChan().index);
            }
            else
            {
                fireDone(ResultCode.OP_RESULT_ERROR, 0);
            }
        }

        public override void abort()
        {
            base.abort();
            fireDone(ResultCode.OP_RESULT_ABORTED, 0);
        }

        public override void On_RecvConnected(int ch)
        {
            base.On_RecvConnected(ch);
            if (ch == getPBXChan().index)
            {
                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
            }
        }

        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);
            if (ch == getPBXChan().index)
            {
                fireDone(ResultCode.OP_RESULT_ERROR, code);
            }
        }

        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);
            if (ch == getPBXChan().index)
            {
                fireDone(ResultCode.OP_RESULT_ERROR, errCode);
            }
        }
    }
}
