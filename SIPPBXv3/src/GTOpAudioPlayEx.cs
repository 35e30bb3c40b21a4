using System;
using System.Collections.Generic;
using GTAPIASM;

namespace SIPPBXv3
{
    public class GTOpAudioPlayEx : GTOpAsync
    {
        public List<string> audio_file_list;  //audio files
        public List<string> dtmf_options_list;//dtmf options
        public int max_digits;
        public string term_str;               //terminating characters(control dtmf recieving)
        public int time_out;
        public bool dtmf_matched;             //mathced
        public bool audio_playing;             //stop playing audio when dtmf found
        public bool dtmf_done;                //dtmf done event fired

        public ResultCode dtmf_done_result;   //dtmf done result
        public int        dtmf_done_res_code; //0;1;2
        public int timeout1;
        public int extra_dtmf_timeout;
        public bool stop_playing_audio_for_first_dtmf_key;

        public GTOpAudioPlayEx(GTOpAsyncCompound ac,
             GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr,
             List<string> audioFiles, List<string> dtmfOptions,
             int maxDigits, string termStr, int timeOut, bool stop_playing)
          : base(ac, env, pbx_chan, dtmfStr)
        {
            audio_file_list  = audioFiles;
            dtmf_options_list = dtmfOptions;
            max_digits = maxDigits;
            term_str = termStr;
            time_out = timeOut;
            dtmf_matched = false;
            audio_playing = false;
            // This is the wait in ms for further keys when the collected keys exactly match one
            // option but also prefix another.
            timeout1 = 1600;
            dtmf_done = false;
            dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
            dtmf_done_res_code = 0;
            extra_dtmf_timeout = 8000;
            stop_playing_audio_for_first_dtmf_key = stop_playing;
        }

        public bool isDTMFMatched()
        {
            return dtmf_matched;
        }

        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpAudioPlayEx!");
            // A disconnected channel fires the aborted result and skips the audio setup below.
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
            // The queue is cleared first so that files from a previous step are not replayed, then
            // the files are queued and played in list order.
            getEnv().Send_ClearAudio(getPBXChan().index);
            for (int i = 0; i < audio_file_list.Count; i++)
            {
                getEnv().Send_AddAudio(getPBXChan().index, audio_file_list[i], 0);
            }
            getEnv().Send_PlayAudio(getPBXChan().index, "", 0, "", 0, 0);
            audio_playing = true;

            // DTMF collection is enabled only if at least one limit is set. The same test in abort
            // decides whether to disable it, so the two must stay the same.
            if ((max_digits != 0) || (term_str.Length > 0) || (time_out != 0))
            {
                getEnv().Send_EnableDTMF(getPBXChan().index, max_digits, term_str, time_out);
            }
        }


        public override void abort()
        {
            base.abort();
            // Stop requests are sent only once, and only for a step that has been started and is
            // not yet done. The resulting device events then complete the step.
            if ((!_bAborting) && (!isDone()) && (getPerformCount() > 0))
            {
                _bAborting = true;
                getEnv().LOG_Trace(4, "Aborting playing audio in GTOpAudioPlay");

                if (audio_playing)
                {
                    getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                    audio_playing = false;
                }
                /* To ensure continuous call, dtmf should be stopped manually
                 * when opearation is done.
                 */
                if ((max_digits != 0) || (term_str.Length > 0) || (time_out != 0))
                {
                    getEnv().Send_DisableDTMF(getPBXChan().index);
                }
                else
                {
                    dtmf_done = true;
                    dtmf_done_result = ResultCode.OP_RESULT_ABORTED;
                    dtmf_done_res_code = 0;
                }
            }
            else if ((!_bAborting) && (getPerformCount() == 0))
            {
                fireDone(ResultCode.OP_RESULT_ABORTED, 0);
            }
        }



        public override void On_RecvDTMFDone(int ch, int doneReason, string dtmfBuf)
        {
            base.On_RecvDTMFDone(ch, doneReason, dtmfBuf);
            if (ch != getPBXChan().index)
                return;

            dtmf_done = true;
            getEnv().LOG_Trace(4, "GTOpAudioPlayEx::On_RecvDTMFDone, _dtmf(" + _dtmf + ") and DTMF buffer(" + dtmfBuf + ")");

            /* Get the DTMF result if done event is fired due to receiving a
             * termination char or meeting the max digits.
             */

            switch (doneReason)
            {
                case 0: //timeout
                    dtmf_done_result = ResultCode.OP_RESULT_TIMEOUT;
                    dtmf_done_res_code = 0;
                    break;
                case 1: //maxdigits
                    // Reason 1 means max_digits keys arrived, and the whole buffer is matched as
                    // it is.
                    matchDTMFOption(dtmfBuf);
                    // dtmf_matched may already be true from an earlier key-up match, because
                    // matchDTMFOption only ever sets it and never clears it.
                    if (dtmf_matched)
                    {
                        dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
                    }
                    else
                    {
                        dtmf_done_result = ResultCode.OP_RESULT_ERROR;
                    }
                    dtmf_done_res_code = 1;
                    break;
                case 2: //TermChars
                        //strip the termination char
                    char[] term_chars = new char[term_str.Length];
                    for (int i = 0; i < term_str.Length; i++)
                    {
                        term_chars[i] = term_str[i];
                    }
                    matchDTMFOption(dtmfBuf.TrimEnd(term_chars));
                    if (dtmf_matched)
                    {
                        dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
                    }
                    else
                    {
                        dtmf_done_result = ResultCode.OP_RESULT_ERROR;
                    }
                    dtmf_done_res_code = 2;
                    _dtmf = dtmfBuf;
                    break;
            }

            // Completion is deferred while audio plays. Stopping the audio raises the audio-done
            // event, and because dtmf_done is now set, that handler calls fireDone with the stored
            // result.
            if (audio_playing)
            {
                getEnv().Send_StopAudioEx(ch, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                audio_playing = false;
            }
            else
            {
                fireDone(dtmf_done_result, dtmf_done_res_code);
            }

        }

        public override void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer)
        {
            base.On_RecvAudioPlayDone(ch, doneReason, dtmfBuffer);
            if (ch != getPBXChan().index)
                return;

            switch (doneReason)
            {
                case 3:
                    audio_playing = false;
                    break;
                case 5:
                    audio_playing = false;
                    break;
            }

            // Done is reported only after DTMF has finished. Audio ending on its own before any
            // input leaves the step waiting for keys or the DTMF timeout.
            if (dtmf_done == true)
            {
                fireDone(dtmf_done_result, dtmf_done_res_code);
            }
        }

        public void matchDTMFOption(string dtmfValue)
        {
            //Matching DTMF input with the preset options
            for (int i = 0; i < dtmf_options_list.Count; i++)
            {
                if (dtmf_options_list[i] == dtmfValue)
                {
                    dtmf_matched = true;
                    break;
                }
            }
        }

        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);
            if (ch != getPBXChan().index)
                return;

            // With no option list, keys are ignored here. Only the DTMF done event can end the
            // step.
            if (dtmf_options_list == null)
                return;


            bool dtmf_matched_before = false;
            bool audio_stopped = false;

            // Any new key cancels a pending ambiguity timer before matching starts again.
            getEnv().StopTimer(getPBXChan().index);
            if (audio_playing && stop_playing_audio_for_first_dtmf_key)
            {
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                audio_playing = false;
                getEnv().LOG_Trace(4, "Stop playing audio in GTOpAudioPlayEx::On_RecvDTMFKeyUp because stop_playing_audio_for_first_dtmf_key is true");
                dtmf_matched_before = true;
                audio_stopped = true;
            }


            // Each key is appended to _dtmf unless it is one of term_str's characters, so
            // termination keys never take part in prefix matching. With no term_str every key is
            // kept.
            char c = Convert.ToChar(keyValue);
            if (term_str.Length > 0)
            {
                if (term_str.IndexOf(c) < 0)
                {
                    _dtmf += c.ToString();
                }
            }
            else
            {
                _dtmf += c.ToString();
            }
            //Matching partially
            int cnt_match = 0;
            int cnt_exact_match = 0;
            for (int i = 0; i < dtmf_options_list.Count; i++)
            {
                if (dtmf_options_list[i].IndexOf(_dtmf) == 0)
                {
                    cnt_match++;
                }
                if (dtmf_options_list[i] == _dtmf)
                {
                    cnt_exact_match++;
                }
            }
            if (cnt_exact_match > 0)
            {
                // A unique exact match can finish early. If a longer option shares the prefix, the
                // timer branch below waits timeout1 ms for more keys before accepting the shorter
                // one.
                if (cnt_match == 1)
                {
                    dtmf_matched = true;
                    bool isFireDone = false;
                    if (max_digits == 0)
                    {
                        if (term_str.Length == 0)
                        {
                            isFireDone = true;
                        }
                        else
                        {
                            if (term_str.IndexOf(c) < 0)
                            {
                                isFireDone = true;
                            }
                        }
                    }
                    else
                    {
                        // When max_digits is set, early finish applies only while fewer keys than
                        // max_digits are held. At max_digits the DTMF done event with reason 1
                        // reports the result instead.
                        if (_dtmf.Length < max_digits)
                        {
                            if (term_str.Length == 0)
                            {
                                isFireDone = true;
                            }
                            else
                            {
                                if (term_str.IndexOf(c) < 0)
                                {
                                    isFireDone = true;
                                }
                            }
                        }
                    }
                    if (isFireDone)
                    {
                        dtmf_done = true;
                        dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
                        dtmf_done_res_code = 0;
                        // If the first key already stopped the audio, completion waits for the
                        // audio-done event. On_RecvAudioPlayDone fires done once dtmf_done is set.
                        if (!dtmf_matched_before && !audio_stopped)
                        {
                            // While audio plays, stopping it is enough; On_RecvAudioPlayDone then
                            // reports the stored result. Only when nothing is playing is done
                            // fired here.
                            if (audio_playing)
                            {
                                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                                audio_playing = false;
                                getEnv().LOG_Trace(4, "Stop playing audio in GTOpAudioPlayEx::On_RecvDTMFKeyUp");
                            }
                            else
                            {
                                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
                            }
                        }
                    }
                }
                else if (cnt_match > 1)
                {
                    getEnv().LOG_Trace(4, "Starting timer in GTOpAudioPlayEx::On_RecvDTMFKeyUp");
                    // timeout1 starts at 1600, so with an ambiguous prefix the caller has 1.6 s
                    // per key to extend the entry. Every key stops this timer first, at the top of
                    // this handler.
                    getEnv().StartTimer(getPBXChan().index, (uint)(timeout1));
                }
            }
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

            // When the channel goes idle, the ambiguity timer is stopped so that a late On_Timer
            // cannot fire on this channel.
            getEnv().StopTimer(getPBXChan().index);
            fireDone(ResultCode.OP_RESULT_ABORTED, 0);
        }

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);
            if (ch != getPBXChan().index)
                return;

            // On timeout of the ambiguity timer, the input so far is accepted as a match. This is
            // only reached after a key that was both an exact match and the prefix of another
            // option.
            dtmf_matched = true;
            dtmf_done = true;
            dtmf_done_result = ResultCode.OP_RESULT_SUCCESS;
            dtmf_done_res_code = 0;
            // The same stop-then-wait pattern applies: if audio is playing, the audio-done handler
            // completes the step.
            if (audio_playing)
            {
                getEnv().LOG_Trace(4, "Stop playing audio in On_Timer");
                getEnv().Send_StopAudioEx(getPBXChan().index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                audio_playing = false;
            }
            else
            {
                fireDone(ResultCode.OP_RESULT_SUCCESS, 0);
            }
        }


    }
}
