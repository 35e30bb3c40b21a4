/*
 * Lets a caller pick an extension to monitor. An optional password prompt comes first, then an
 * extension prompt, and then a GTOpCallMonitor starts on the digits entered. Steps are separated
 * by one-second GTOpCallWait pauses, and the wait's tag (0 or 1) tells done() whether to replay
 * the password prompt or the extension prompt. _error_cnt counts consecutive prompt failures: a
 * third failure disconnects, and any success resets it. When monitoring ends normally or fails,
 * the caller goes back to the extension prompt.
 */
using System;
using System.Collections.Generic;

using GTAPIASM;

namespace SIPPBXv3
{
    public class GTOpMonitorGroup : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env = null;
        public SIPPBX _pbx = null;
        public SIPPBXMonitorGroup _mg = null;
        public SIPPBXChan _chan = null;

        public GTOpAudioPlayEx _audio_password = null;
        public GTOpAudioPlayEx _audio_extensions = null;
        public GTOpCallMonitor _call_monitor = null;
        public GTOpCallWait _call_wait = null;
        /// <summary>
        /// Extension left out of the selectable list. GTOpIVRMenu passes the channel's linked
        /// extension here.
        /// </summary>
        public SIPPBXExten _no_extn = null;
        /// <summary>
        /// Consecutive failed prompts for the current step.
        /// </summary>
        public int _error_cnt = 0;

        public GTOpMonitorGroup(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXMonitorGroup mg, SIPPBXExten noextn)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _mg = mg;
            _no_extn = noextn;
            _error_cnt = 0;
        }
        public override void start()
        {
            base.start();

            _env.LOG_Trace(4, "GTOpMonitorGroup::start()########################====>>");
            // A monitor group with an empty password goes straight to the extension prompt.
            if (_mg.mgPassword.Length > 0)
            {
                StartPasswordAudio();
            }
            else
            {
                StartExtenAudio();
            }
        }

        /// <summary>
        /// The only accepted entry is the password itself, so the maximum length is its length,
        /// with a "#" terminator and a 20-second wait. Whether the first key stops playback comes
        /// from the PBX system settings.
        /// </summary>
        public void StartPasswordAudio()
        {
            List<string> audio_pwd_prompt_file = new List<string>();
            audio_pwd_prompt_file.Add(_mg.mgPasswordPrompt);
            List<string> audio_pwd_dtmf_matched = new List<string>();
            audio_pwd_dtmf_matched.Add(_mg.mgPassword);

            // The buffer is cleared before the operation is built, because it is passed as the
            // starting digits.
            _chan.DTMFBuf = "";
            _audio_password = new GTOpAudioPlayEx(
                                                 this,
                                                 _env,
                                                 _chan,
                                                 _chan.DTMFBuf,
                                                 audio_pwd_prompt_file,
                                                 audio_pwd_dtmf_matched,
                                                 _mg.mgPassword.Length,
                                                 "#",
                                                 20 * 1000,
                                                 _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey
                                                 );
            _audio_password.perform();
        }
        public void StartExtenAudio()
        {
            string noextn = "";
            if (_no_extn != null)
                noextn = _no_extn.UserName;
            List<string> audio_exten_prompt_file = new List<string>();
            audio_exten_prompt_file.Add(_mg.mgExtenPrompt);
            List<string> audio_exten_dtmf_matached = new List<string>();
            int max_len = 0;
            // Offers either every PBX extension or the group's configured list, minus _no_extn,
            // and tracks the longest entry as the digit limit. Extensions "101" and "1002" with
            // "101" excluded leave only "1002" and a limit of 4.
            if (_mg.mgAllExtens)
            {
                for (int i = 0; i < _pbx.sip_exten.Count; i++)
                {
                    if (noextn != _pbx.sip_exten[i].UserName)
                    {
                        audio_exten_dtmf_matached.Add(_pbx.sip_exten[i].UserName);
                        if (_pbx.sip_exten[i].UserName.Length > max_len)
                            max_len = _pbx.sip_exten[i].UserName.Length;
                    }
                }
            }
            else
            {
                for (int i = 0; i < _mg.mgExtenList.Count; i++)
                {
                    if (noextn != _mg.mgExtenList[i])
                    {
                        audio_exten_dtmf_matached.Add(_mg.mgExtenList[i]);
                        if (_mg.mgExtenList[i].Length > max_len)
                            max_len = _mg.mgExtenList[i].Length;
                    }
                }
            }

            _chan.DTMFBuf = "";
            _audio_extensions = new GTOpAudioPlayEx(
                                                     this,
                                                     _env,
                                                     _chan,
                                                     _chan.DTMFBuf,
                                                     audio_exten_prompt_file,
                                                     audio_exten_dtmf_matached,
                                                     max_len,
                                                     "#",
                                                     20 * 1000,
                                                     _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey
                                                     );
            _audio_extensions.perform();
        }
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);

            if (opAsync == _call_wait)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    // Tag 0 replays the password prompt and tag 1 replays the extension prompt.
                    // The wait's result must be success; otherwise nothing further happens.
                    if (_call_wait._Tag == 0) //for password
                    {
                        StartPasswordAudio();
                    }
                    else if (_call_wait._Tag == 1)// for extensions
                    {
                        StartExtenAudio();
                    }
                }
            }
            else if (opAsync == _audio_password)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    _error_cnt = 0;
                    // A correct password leads, after a one-second pause tagged 1, to the
                    // extension prompt.
                    _call_wait = new GTOpCallWait(this, _env, _chan, "", 1000, 1);
                    _call_wait.perform();
                }
                else
                {
                    // The count is incremented before the test, so failures one and two retry the
                    // same prompt after a pause and the third disconnects.
                    if ((++_error_cnt) < 3)
                    {
                        _call_wait = new GTOpCallWait(this, _env, _chan, "", 1000, 0);
                        _call_wait.perform();
                    }
                    else
                    {
                        _env.DisconnectCall(_chan.index, 0, "",
                            "PBX: password error in MonitorGroup");
                    }
                }
            }
            else if (opAsync == _audio_extensions)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    _error_cnt = 0;
                    // A trailing "#" is trimmed from the entered digits before they are handed to
                    // the call monitor.
                    _call_monitor = new GTOpCallMonitor(this, _env, _chan, _audio_extensions.getDTMFStr().TrimEnd('#'), _mg);
                    _call_monitor.perform();
                }
                else
                {
                    if ((++_error_cnt) < 3)
                    {
                        _call_wait = new GTOpCallWait(this, _env, _chan, "", 1000, 1);
                        _call_wait.perform();
                    }
                    else
                    {
                        _env.DisconnectCall(_chan.index, 0, "",
                            "PBX: audio_extensions error in MonitorGroup");
                    }

                }
            }
            else if (opAsync == _call_monitor)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    // hwStatus 0 returns the caller to the extension prompt after a pause;
                    // hwStatus 1 leaves the channel as it is.
                    if (hwStatus == 0)
                    {
                        _error_cnt = 0;
                        _call_wait = new GTOpCallWait(this, _env, _chan, "", 1000, 1);
                        _call_wait.perform();
                    }
                    else if (hwStatus == 1)
                    {
                        //should do nothing
                    }
                }
                else
                {
                    // A failed monitor attempt resets the count and returns the caller to the
                    // extension prompt.
                    _error_cnt = 0;
                    _call_wait = new GTOpCallWait(this, _env, _chan, "", 1000, 1);
                    _call_wait.perform();
                }
            }
        }
    }
}
