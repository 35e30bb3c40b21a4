namespace SIPPBXv3
{
    /// <summary>
    /// Records the caller into audio_fn until a terminator key, the digit limit, the time limit
    /// (ms) or the end of the call. All of these end the step with success and keep the file, so
    /// a message left by hanging up is saved; the keys pressed are in getDTMFStr(). Only abort()
    /// ends it as aborted.
    /// </summary>
    public class GTOpAudioRecord : GTOpAsync
    {
        public string audio_fn;
        public int max_digits;
        public string term_str;
        public int time_out;

        public GTOpAudioRecord(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string audio_fn, int maxDigits, string termStr, int timeOut)
            : base(ac, env, pbx_chan, "")
        {
            this.audio_fn = audio_fn;
            max_digits = maxDigits;
            term_str = termStr;
            time_out = timeOut;
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpAudioRecord!");
            if (!getEnv().IsChanConnected(getPBXChan().index))
            {
                fireDone(ResultCode.OP_RESULT_ERROR, -1);
                return;
            }
            getEnv().Send_RecordAudio2(getPBXChan().index, audio_fn, max_digits, term_str, time_out, 0);
        }

        public override void abort()
        {
            base.abort();
            // The stop makes the channel report the end of the recording, which ends the step.
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting recording audio in GTOpAudioRecord");
                getEnv().Send_StopAudio(getPBXChan().index);
            }
            else if (!_bAborting && getPerformCount() == 0)
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        public override void On_RecvAudioRecordDone(int ch, int doneReason, string dtmfBuffer)
        {
            base.On_RecvAudioRecordDone(ch, doneReason, dtmfBuffer);
            if (ch != getPBXChan().index)
                return;

            // Reasons: 0 time limit, 1 digit limit, 2 terminator, 5 stopped or call ended.
            _dtmf = dtmfBuffer;
            fireDone(_bAborting ? ResultCode.OP_RESULT_ABORTED : ResultCode.OP_RESULT_SUCCESS, doneReason);
        }

        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);
            if (ch != getPBXChan().index)
                return;

            // The channel closes the file when the call ends.
            fireDone(_bAborting ? ResultCode.OP_RESULT_ABORTED : ResultCode.OP_RESULT_SUCCESS, 5);
        }

        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);
            if (ch != getPBXChan().index)
                return;

            fireDone(ResultCode.OP_RESULT_ERROR, errCode);
        }
    }
}
