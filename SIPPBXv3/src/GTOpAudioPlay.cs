using System;
using System.Collections.Generic;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Plays a list of prompts on one channel. With a digit limit or a terminator it also collects
    /// keys while it plays. Keys that pick exactly one of dtmf_options_list end the step early, as
    /// in GTOpAudioPlayEx, but the first key does not cut the prompt. The end of the prompt ends
    /// the step, unless a key timeout is set and still running.
    /// </summary>
    public class GTOpAudioPlay : GTOpAsync
    {
        public List<string> audio_file_list;  //audio files
        public List<string> dtmf_options_list;//dtmf options, null when keys are not matched
        public int max_digits;
        public string term_str;               //terminating characters
        public int time_out;
        public int timeout1;                  //wait for more keys after an ambiguous match
        public SIPPBXChan monitor_chan;       //a channel the compound keeps with this prompt
        public bool dtmf_matched;
        public bool audio_playing;
        public bool dtmf_done;                //the result is known; it is reported once audio stopped
        public ResultCode dtmf_done_result;
        public int dtmf_done_res_code;

        public GTOpAudioPlay(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr,
             List<string> audioFiles, List<string> dtmfOptions, int maxDigits, string termStr, int timeOut)
          : base(ac, env, pbx_chan, dtmfStr)
        {
            audio_file_list = audioFiles;
            dtmf_options_list = dtmfOptions;
            max_digits = maxDigits;
            term_str = termStr;
            time_out = timeOut;
            timeout1 = 1600;
            monitor_chan = null;
            dtmf_matched = false;
            audio_playing = false;
            dtmf_done = false;
            dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
            dtmf_done_res_code = 0;
        }

        public bool isDTMFMatched()
        {
            return dtmf_matched;
        }

        // Keys are collected by the channel only with a digit limit or a terminator; a timeout on
        // its own does not start collection.
        private bool isCollecting()
        {
            return max_digits != 0 || term_str.Length > 0;
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpAudioPlay!");
            if (!getEnv().IsChanConnected(getPBXChan().index))
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
                return;
            }
            if (audio_file_list == null)
            {
                fireDone(ResultCode.OP_RESULT_ERROR, -1);
                return;
            }
            getEnv().Send_ClearAudio(getPBXChan().index);
            for (int i = 0; i < audio_file_list.Count; i++)
            {
                getEnv().Send_AddAudio(getPBXChan().index, audio_file_list[i], 0);
            }
            getEnv().Send_PlayAudio(getPBXChan().index, "", 0, "", 0, 0);
            audio_playing = true;
            if (isCollecting())
            {
                getEnv().Send_EnableDTMF(getPBXChan().index, max_digits, term_str, time_out);
            }
        }

        /// <summary>
        /// Stops the timer, key collection and the prompt. The result is reported when the prompt
        /// has stopped, so its stop report cannot reach the next step of the compound.
        /// </summary>
        private void finish(ResultCode result, int code)
        {
            dtmf_done = true;
            dtmf_done_result = result;
            dtmf_done_res_code = code;
            getEnv().StopTimer(getPBXChan().index);
            if (isCollecting())
            {
                getEnv().Send_DisableDTMF(getPBXChan().index);
            }
            if (audio_playing)
            {
                audio_playing = false;
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
            }
            else
            {
                fireDone(result, code);
            }
        }

        public override void abort()
        {
            base.abort();
            if (!_bAborting && !isDone() && getPerformCount() > 0)
            {
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting playing audio in GTOpAudioPlay");
                finish(ResultCode.OP_RESULT_ABORTED, 0);
            }
            else if (!_bAborting && getPerformCount() == 0)
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }

        public override void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer)
        {
            base.On_RecvAudioPlayDone(ch, doneReason, dtmfBuffer);
            if (ch != getPBXChan().index)
                return;

            if (dtmf_done)
            {
                if (!audio_playing)
                    fireDone(dtmf_done_result, dtmf_done_res_code);
                return;
            }
            // A stop this step did not ask for belongs to an earlier step on the channel.
            if (doneReason == 5)
                return;
            audio_playing = false;
            // With a key timeout the keys are still awaited; the DTMF done event ends the step.
            if (isCollecting() && time_out > 0)
                return;
            finish(ResultCode.OP_RESULT_SUCCESS, 1);
        }

        public override void On_RecvDTMFDone(int ch, int doneReason, string dtmfBuf)
        {
            base.On_RecvDTMFDone(ch, doneReason, dtmfBuf);
            if (ch != getPBXChan().index || dtmf_done || !isCollecting())
                return;

            // Reasons: 0 timeout, 1 digit limit, 2 terminator (the buffer ends with it).
            _dtmf = dtmfBuf;
            if (dtmf_options_list != null && dtmf_options_list.Contains(dtmfBuf.TrimEnd(term_str.ToCharArray())))
                dtmf_matched = true;
            if (doneReason == 0)
                finish(ResultCode.OP_RESULT_TIMEOUT, 0);
            else if (dtmf_matched || dtmf_options_list == null || dtmf_options_list.Count == 0)
                finish(ResultCode.OP_RESULT_SUCCESS, doneReason);
            else
                finish(ResultCode.OP_RESULT_ERROR, doneReason);
        }

        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);
            if (ch != getPBXChan().index || dtmf_done || dtmf_options_list == null)
                return;

            getEnv().StopTimer(getPBXChan().index);
            char c = Convert.ToChar(keyValue);
            // A terminator is reported by the DTMF done event with the whole buffer.
            if (term_str.IndexOf(c) >= 0)
                return;
            _dtmf += c.ToString();

            int cnt_match = 0;
            int cnt_exact_match = 0;
            for (int i = 0; i < dtmf_options_list.Count; i++)
            {
                if (dtmf_options_list[i].IndexOf(_dtmf) == 0)
                    cnt_match++;
                if (dtmf_options_list[i] == _dtmf)
                    cnt_exact_match++;
            }
            if (cnt_exact_match == 0)
                return;
            // A unique match ends the step, except at the digit limit, where the DTMF done event
            // with reason 1 reports it. An option that is the prefix of another waits timeout1 ms.
            if (cnt_match == 1 && (max_digits == 0 || _dtmf.Length < max_digits))
            {
                dtmf_matched = true;
                finish(ResultCode.OP_RESULT_SUCCESS, 0);
            }
            else if (cnt_match > 1 && timeout1 > 0)
            {
                getEnv().StartTimer(getPBXChan().index, (uint)timeout1);
            }
        }

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);
            // Only a step that matches keys starts a timer.
            if (ch != getPBXChan().index || dtmf_done || dtmf_options_list == null)
                return;

            // The ambiguity timer ran out, so the keys so far are taken as the match.
            dtmf_matched = true;
            finish(ResultCode.OP_RESULT_SUCCESS, 0);
        }

        public override void On_RecvError(int ch, int errCode)
        {
            base.On_RecvError(ch, errCode);
            if (ch != getPBXChan().index)
                return;

            fireDone(ResultCode.OP_RESULT_ERROR, errCode);
        }

        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);
            if (ch != getPBXChan().index)
                return;

            getEnv().StopTimer(getPBXChan().index);
            fireDone(ResultCode.OP_RESULT_ABORTED, 0);
        }
    }
}
