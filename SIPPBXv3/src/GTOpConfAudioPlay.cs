/*
 * Plays a list of audio files into a conference room as one asynchronous step. beginOp ends with
 * an error and code -1 for a null or empty list. Otherwise it stops what the room is playing,
 * clears its queue, queues each file in order and starts playback. The step then waits for
 * On_RecvConfAudioPlayDone for the same conference index and turns the done reason into a result.
 * abort either stops a running playback and waits for that event, or finishes at once when the
 * step was never performed.
 */
using System;
using System.Collections.Generic;

namespace SIPPBXv3
{
    public class GTOpConfAudioPlay : GTOpAsync
    {
        public List<String> audio_file_list;
        public SIPConferRoom _conf;
        public GTOpConfAudioPlay(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, List<String> audioFiles,SIPConferRoom conf)
            : base(ac, env, pbx_chan, "")
        {
            audio_file_list = audioFiles;
            _conf = conf;
        }

        ////////////////////////////////////
        //
        public override void beginOp()
        {
            base.beginOp();
            LogoutText(4, "Start perform asyncronized step - GTOpConfAudioPlay!");

            if (audio_file_list == null)
            {
                fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_ERROR, -1);
                return;
            }
            if (audio_file_list.Count == 0)
            {
                fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_ERROR, -1);
                return;
            }
            // The index is derived from the room handle, and later play-done events are matched
            // against this same index.
            int confIndex = _env.GetConfIndex(_conf.conf_handle);
            // Stopping and clearing first makes the new list replace whatever the room was playing
            // instead of being added after it.
            _env.Send_ConfStopAudioEx(confIndex, 1, "");
            _env.Send_ConfClearAudio(confIndex);
            for (int i = 0; i < audio_file_list.Count; i++)
            {
                _env.Send_ConfAddAudio(confIndex, audio_file_list[i], 0);
            }
            _env.Send_ConfPlayAudio(confIndex, "", 0, "", 0, 0);
        }

        public override void abort()
        {
            base.abort();

            // For a running step the stop is sent only once, guarded by _bAborting. No fireDone is
            // called here, so completion is left to the play-done event.
            if (_bAborting == false && isDone() == false && getPerformCount() > 0)
            {
                _bAborting = true;

                getEnv().LOG_Trace(4, "Aborting playing audio in GTOpConfAudioPlay");
                getEnv().Send_ConfStopAudioEx(_env.GetConfIndex(_conf.conf_handle), 1, "");
            }
            else if (_bAborting == false && getPerformCount() == 0)
            {
                // A step that was never performed has no playback to stop, so it finishes
                // immediately as aborted.
                fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_ABORTED, 0);
                return;
            }
        }

        public override void On_RecvConfAudioPlayDone(int ch, int doneReason, string dtmfBuffer)
        {
            base.On_RecvConfAudioPlayDone(ch, doneReason, dtmfBuffer);
            int confIndex = _env.GetConfIndex(_conf.conf_handle);
            _env.LOG_Trace(4, "GTOpConfAudioPlay::On_RecvConfAudioPlayDone " + ch.ToString() + " " + confIndex.ToString());
            // Play-done events for other conference rooms are ignored.
            if (ch != confIndex)
            {
                return;
            }

            switch (doneReason)
            {
                case 0: //conf-abort-reason-timeout
                    fireDone(GTOpConfAudioPlay.ResultCode.OP_RESULT_TIMEOUT, 0);
                    break;
                case 1: //conf-abort-reason-normal
                     // The second fireDone argument carries the done reason (1, 2 or 3), so the
                     // parent can tell these successes apart.
                     fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_SUCCESS, 1);
                    break;
                case 2: //conf-abort-reason-dtmf-abort
                    fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_SUCCESS, 2);
                    break;
                case 3: //conf-abort-reason-dtmf-report
                    fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_SUCCESS, 3);
                    break;
                case 4: //conf-abort-reason-done
                    // Reason 4 does not finish the step here.
                    break;
                case 5: //conf-abort-reason-manual
                    fireDone(GTOpAudioPlay.ResultCode.OP_RESULT_ABORTED, 0);
                    break;
                default:
                    break;
            }
        }
    }
}
