/*
 * Guides one caller into and out of a conference room. start either joins the caller directly or
 * asks for the host password, depending on whether the room has a password, whether attendees need
 * it and whether a host is already present. done receives the completion of each child step: the
 * password prompt, the too-many-errors message (which ends in a disconnect) and the hold music
 * (which loops). SetChanIntoConferenceRoom and RemoveChanFromConferenceRoom keep the room's
 * channel list, prompts, hold music and recording in step. The caller ops in the same room reach
 * each other through every channel's async_op_compound, cast to GTOpConference, to read _be_host
 * and to overwrite _opt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace SIPPBXv3
{
    class GTOpConference : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPConferRoom _conf;
        public SIPPBXChan _chan;
        /// <summary>
        /// Mode passed to SetChanInConf and copied to the channel's conf_opt on joining. done sets
        /// it to 2, and a host joining in another op can set it to 1.
        /// </summary>
        public int _opt;
        public GTOpAudioPlayEx _op_audio_play;
        public GTOpAudioPlay _op_audio_play_error;
        /// <summary>
        /// Current hold-music step. It is replaced on each restart and may be assigned by another
        /// caller's op when that caller leaves.
        /// </summary>
        public GTOpConfAudioPlay _op_moh;
        /// <summary>
        /// Counts empty or wrong password entries. Reaching 3 plays the error message that leads to
        /// a disconnect.
        /// </summary>
        public int _err_cnt;
        /// <summary>
        /// Set only when this caller enters the host password in a room where attendees need no
        /// password.
        /// </summary>
        public bool _be_host;

        public GTOpConference(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPConferRoom conf,int opt)
            :base()
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _conf = conf;
            _opt = opt;
            _err_cnt = 0;
            _be_host = false;
        }

        //////////////////////////////////
        //
        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpConference::start()########################====>>");
            // When attendees need the password, everyone is prompted. Otherwise only callers
            // arriving while no host is in are prompted, and later callers join directly.
            if (hasPassword(_conf) == true)
            {
                if (_conf.attendance_need_password == true)
                {
                    playHostPasswordPrompt(0);
                }
                else
                {
                    if (IsHostIn() == true)
                    {
                        SetChanIntoConferenceRoom();
                    }
                    else
                    {
                        playHostPasswordPrompt(0);
                    }
                }
            }
            else
            {
                SetChanIntoConferenceRoom();
            }
        }

        public void playHostPasswordPrompt(int opt)
        {
            List<string> audio_file_list = new List<string>();
            // For a retry (opt 1), the list becomes join prompt, wrong-password message and
            // password prompt, for example three files on the second attempt.
            if (_conf.join_prompt.Length > 0)
            {
                audio_file_list.Add(_conf.join_prompt);
            }
            if (opt == 1)
            {
                audio_file_list.Add(System.Windows.Forms.Application.StartupPath + "\\audio\\wrong-password.wav");
            }
            audio_file_list.Add(_conf.host_pw_prompt);
            List<string> arrayKeys = new List<string>();
            // The host password is the only key given to the collecting step; what was typed is
            // read back in done.
            arrayKeys.Add(_conf.host_pw);
            _op_audio_play = new GTOpAudioPlayEx(this, _env, _chan, _chan.DTMFBuf, audio_file_list, arrayKeys, 4, "#", 15000, _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            _op_audio_play.perform();
        }

        public bool IsHostIn()
        {
            // A channel whose compound op is not a GTOpConference makes the cast throw. The
            // exception is logged and the scan goes on with the next channel, so such channels
            // never count as host.
            for (int i = 0; i < _conf.conf_chans.Count; i++)
            {
                try
                {
                    if (_conf.conf_chans[i].async_op_compound != null)
                    {
                        if (((GTOpConference)(_conf.conf_chans[i].async_op_compound))._be_host == true)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _env.LogoutText(ex.ToString());
                }
            }
            return false;
        }


        //////////////////////////////////
        //
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            _env.LOG_Trace(4, "GTOpConference::done()");

            // Each child step reports here, and the branch is picked by which stored step
            // finished.
            if (opAsync == _op_audio_play)
            {
                string entered_pw = _op_audio_play.getDTMFStr();
                // Trailing '#' characters are removed, so "#" alone counts as an empty entry.
                entered_pw = entered_pw.TrimEnd('#');
                if (entered_pw == "")
                {
                    _env.LOG_Trace(4, "GTOpConference::done() psw is null");
                    // An empty entry is an error only where attendees need the password. Elsewhere
                    // the caller joins without being host, with opt 2 if no host is in yet.
                    if (_conf.attendance_need_password == true)
                    {
                        _err_cnt++;
                        // Trace: first bad entry sets the count to 1 and replays the prompt with
                        // the wrong-password message, the second sets it to 2, and the third plays
                        // too-many-errors instead.
                        if (_err_cnt == 3)
                        {
                            List<string> audio_file_list = new List<string>();
                            audio_file_list.Add(System.Windows.Forms.Application.StartupPath + "\\audio\\too-many-errors.wav");
                            _op_audio_play_error = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_file_list, null, 0, "", 0);
                            _op_audio_play_error.perform();

                        }
                        else
                        {
                            playHostPasswordPrompt(1);
                        }
                    }
                    else
                    {
                        if (IsHostIn() == false)
                        {
                            _opt = 2;
                        }
                        SetChanIntoConferenceRoom();
                    }
                }
                else if (entered_pw == _conf.host_pw)
                {
                    // Where attendees need the password, the host password just admits the caller,
                    // and _be_host stays false.
                    if (_conf.attendance_need_password == true)
                    {
                        _env.LOG_Trace(4, "GTOpConference::done() psw is host password and attendance_need_password");
                        SetChanIntoConferenceRoom();
                    }
                    else
                    {
                        _env.LOG_Trace(4, "GTOpConference::done() psw is host password and !attendance_need_password " + _conf.conf_chans.Count.ToString());
                        // Hold music is stopped because a host is arriving.
                        if (_conf.moh_dir.Length > 0)
                        {
                            _env.Send_ConfStopAudioEx(_env.GetConfIndex(_conf.conf_handle), 1, "");
                        }
                        // Every caller already present is switched to mode 1, both in its own op's
                        // _opt and in the conference itself, before this host joins.
                        for (int i = 0; i < _conf.conf_chans.Count; i++)
                        {
                            try
                            {
                                if (_conf.conf_chans[i].async_op_compound != null)
                                {
                                    ((GTOpConference)(_conf.conf_chans[i].async_op_compound))._opt = 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                _env.LogoutText(ex.ToString());
                            }
                            _env.SetChanInConf(_conf.conf_handle, _conf.conf_chans[i].index, 1);
                        }
                        _be_host = true;
                        SetChanIntoConferenceRoom();
                    }
                }
                else
                {
                    // A non-empty wrong entry counts the same way as an empty one in a
                    // password-for-all room.
                    _err_cnt++;
                    if (_err_cnt == 3)
                    {
                        List<string> audio_file_list = new List<string>();
                        audio_file_list.Add(System.Windows.Forms.Application.StartupPath + "\\audio\\too-many-errors.wav");
                        _op_audio_play_error = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, audio_file_list, null, 0, "", 0);
                        _op_audio_play_error.perform();
                    }
                    else
                    {
                        playHostPasswordPrompt(1);
                    }
                }
            }
            else if (opAsync == _op_audio_play_error)
            {
                string log = "GTOpConference::done(too many errors) on channel " + _chan.index.ToString() +". Disconnecting call...";
                opAsync.LogoutText(4, log);
                // The too-many-errors message has finished, so the call is dropped.
                _env.DisconnectCall(_chan.index, 0, "", "PBX: " + log);
            }
            else if (opAsync == _op_moh)
            {
                // A hold-music step that succeeds is replaced by a new one holding only the
                // directory's wav files, without the prompts. This makes the music loop, and any
                // other result ends the loop.
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    if (_conf.moh_dir.Length > 0)
                    {
                        string[] moh = Directory.GetFiles(_conf.moh_dir, "*.wav");
                        List<string> audio_file_list = new List<string>();
                        for (int i = 0; i < moh.Length; i++)
                        {
                            audio_file_list.Add(moh[i]);
                        }
                        _op_moh = new GTOpConfAudioPlay(this, _env, _chan, audio_file_list, _conf);
                        _op_moh.perform();
                    }
                }
            }
        }

        ////////////////////////////////////
        //
        public bool SetChanIntoConferenceRoom()
        {
            bool joined = true;
            string log;
            SIPConferRoom room = _conf;
            _env.LOG_Trace(4, "SetChanIntoConferenceRoom()");

            // A maximum of 0 or less means the room has no size limit.
            if (room.conf_max_num > 0)
            {
                // Trace: with a maximum of 5 and 5 callers in, the caller is disconnected and
                // false is returned, with no prompts or recording.
                if (room.conf_chans.Count < room.conf_max_num)
                {
                    _env.LOG_Trace(4, "GTOpConference::SetChanIntoConferenceRoom ch:" + _chan.index.ToString() + " opt:" + _opt.ToString());
                    _env.SetChanInConf(room.conf_handle, _chan.index, _opt);
                    _chan.conf_opt = _opt;
                    room.conf_chans.Add(_chan);
                    _pbx.manager.SendConferenceStatus(room, IntPtr.Zero);
                }
                else
                {
                    log = "Cannot add channel into conference room(" + room.conf_name + ") for incoming calls, because it has reached the max number of calls for this conference room.";
                    _env.LogoutText(log);
                    _env.DisconnectCall(_chan.index, 0, "PBX: " + log);
                    joined = false;
                }
            }
            else
            {
                _env.LOG_Trace(4, "GTOpConference::SetChanIntoConferenceRoom ch:" + _chan.index.ToString() + " opt:" + _opt.ToString());
                _env.SetChanInConf(room.conf_handle, _chan.index, _opt);
                _chan.conf_opt = _opt;
                room.conf_chans.Add(_chan);
                _pbx.manager.SendConferenceStatus(room, IntPtr.Zero);

            }

            _env.LOG_Trace(4, "SetChanIntoConferenceRoom channels " + room.conf_chans.Count.ToString() +" MOH:" + room.moh_dir);

            if (joined == true)
            {
                // A count of 1 after adding means this caller is alone in the room.
                if (room.conf_chans.Count == 1)
                {
                    // it's the first call into the conference

                    _env.LOG_Trace(4, "SetChanIntoConferenceRoom() room.conf_chans.Count=1");
                    // With hold music configured, the join prompt, the only-one message and every
                    // wav in the directory play as one list through _op_moh, whose success loops
                    // in done.
                    if (_conf.moh_dir.Length > 0)
                    {

                        string[] moh = Directory.GetFiles(_conf.moh_dir, "*.wav");

                        List<string> audio_file_list = new List<string>();

                        if (room.join_prompt.Length > 0)
                        {
                            audio_file_list.Add(room.join_prompt);
                        }
                        audio_file_list.Add(System.Windows.Forms.Application.StartupPath + "\\audio\\conf-onlyone.wav");
                        for (int i = 0; i < moh.Length; i++)
                        {
                            audio_file_list.Add(moh[i]);
                        }
                        _op_moh = new GTOpConfAudioPlay(this, _env, _chan, audio_file_list, _conf);
                        _op_moh.perform();
                    }
                    else
                    {
                        if (room.join_prompt.Length > 0)
                        {
                            _env.Send_ConfPlayAudio(_env.GetConfIndex(room.conf_handle), room.join_prompt, 0, "", 0, 0);
                        }
                    }
                    // Recording starts only when the first caller joins.
                    StartConfRecord();
                }
                else
                {
                    // no the first call into the conference

                    _env.LOG_Trace(4, "SetChanIntoConferenceRoom() room.conf_chans.Count=" + room.conf_chans.Count.ToString());

                    // The second caller ends single-caller hold music, except in a password room
                    // without attendee passwords and without a host in, where the music keeps
                    // playing.
                    if ((room.conf_chans.Count == 2) && (room.moh_dir.Length > 0))
                    {
                        if (hasPassword(room) == true)
                        {
                            _env.LOG_Trace(4, "SetChanIntoConferenceRoom() hasPassword");
                            if (_conf.attendance_need_password == true)
                            {
                                if (_conf.moh_dir.Length > 0)
                                {
                                    _env.Send_ConfStopAudioEx(_env.GetConfIndex(_conf.conf_handle), 1, "");
                                }
                            }
                            else
                            {
                                if (IsHostIn() == true)
                                {
                                    _env.LOG_Trace(4, "SetChanIntoConferenceRoom() IsHostIn && !attendance_need_password");
                                    if (_conf.moh_dir.Length > 0)
                                    {
                                        _env.Send_ConfStopAudioEx(_env.GetConfIndex(_conf.conf_handle), 1, "");
                                    }
                                    // The same switch of every present caller to mode 1 as in
                                    // done, done here because a host is already in.
                                    for (int i = 0; i < _conf.conf_chans.Count; i++)
                                    {
                                        try
                                        {
                                            if (_conf.conf_chans[i].async_op_compound != null)
                                            {
                                                ((GTOpConference)(_conf.conf_chans[i].async_op_compound))._opt = 1;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _env.LogoutText(ex.ToString());
                                        }
                                        _env.SetChanInConf(_conf.conf_handle, _conf.conf_chans[i].index, 1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            _env.Send_ConfStopAudioEx(_env.GetConfIndex(room.conf_handle), 1, "");
                        }
                    }

                    if (_be_host == true)
                    {
                        if (room.join_prompt.Length > 0)
                        {
                            _env.Send_ConfClearAudio(_env.GetConfIndex(room.conf_handle));
                            // The join prompt is queued once per other caller; for example, a host
                            // joining as third caller queues it twice.
                            for (int i = 0; i < room.conf_chans.Count - 1; i++)
                            {
                                _env.Send_ConfAddAudio(_env.GetConfIndex(room.conf_handle), room.join_prompt, 0);
                            }
                            _env.Send_ConfPlayAudio(_env.GetConfIndex(room.conf_handle), "", 0, "", 0, 0);
                        }
                    }
                    else
                    {
                        if (room.join_prompt.Length > 0)
                        {
                            _env.Send_ConfPlayAudio(_env.GetConfIndex(room.conf_handle), room.join_prompt, 0, "", 0, 0);
                        }
                    }
                }

                // Later callers keep doConfRecordConvert false; RemoveChanFromConferenceRoom sets
                // it to true when recording stops.
                _chan.confName = room.conf_name;
                if (room.conf_record == true)
                {
                    // Every caller gets the file name StartConfRecord stored on the room.
                    _chan.RecordFileName = room.rec_file;
                    _chan.doConfRecordConvert = false;
                }
            }
            return joined;
        }

        public bool hasPassword(SIPConferRoom room)
        {
            // Both the password and its prompt must be set; either one alone leaves the room open.
            if (room.host_pw.Length > 0 && room.host_pw_prompt.Length > 0)
            {
                return true;
            }
            return false;
        }

        public void RemoveChanFromConferenceRoom()
        {
            SIPConferRoom room = _conf;
            // Nothing happens for a channel that is not in the room.
            if (room.conf_chans.Contains(_chan))
            {
                room.conf_chans.Remove(_chan);
                _chan.conf_opt = 0;
                _pbx.manager.SendConferenceStatus(room, IntPtr.Zero);

                if (hasPassword(room))
                {
                    // A host leaving a password room drops every remaining caller, empties the
                    // list, stops audio and recording, and returns before any leave prompts.
                    if (_be_host == true)
                    {
                        for (int i = 0; i < room.conf_chans.Count; i++)
                        {
                            _env.DisconnectCall(room.conf_chans[i].index, 0, "", "PBX: host leave in conference room");
                        }
                        room.conf_chans.Clear();
                        _env.Send_ConfStopAudioEx(_env.GetConfIndex(room.conf_handle), 0, "");
                        StopConfRecord();
                        _chan.doConfRecordConvert = true;
                        return;
                    }
                }

                // The cases below depend on how many callers remain after removal: several,
                // exactly one, or none.
                if (room.conf_chans.Count > 1)
                {
                    if (room.leave_prompt.Length > 0)
                    {
                        _env.Send_ConfPlayAudio(_env.GetConfIndex(room.conf_handle), room.leave_prompt, 0, "", 0, 0);
                    }
                }
                else if (room.conf_chans.Count > 0)
                {
                    // A last caller is dropped only in rooms without a password that have
                    // disc_call set. Otherwise it gets hold music or the leave prompt.
                    if (room.disc_call == true && hasPassword(room) == false)
                    {
                        room.conf_chans[0].doConfRecordConvert = true;
                        _env.DisconnectCall(room.conf_chans[0].index, 0, "", "PBX: disconnect last user in conference room");
                        StopConfRecord();
                    }
                    else
                    {
                        if (_conf.moh_dir.Length > 0)
                        {

                            string[] moh = Directory.GetFiles(_conf.moh_dir, "*.wav");

                            List<string> audio_file_list = new List<string>();
                            if (room.leave_prompt.Length > 0)
                            {
                                audio_file_list.Add(room.leave_prompt);
                            }
                            audio_file_list.Add(System.Windows.Forms.Application.StartupPath + "\\audio\\conf-onlyone.wav");
                            for (int i = 0; i < moh.Length; i++)
                            {
                                audio_file_list.Add(moh[i]);
                            }
                            // The new hold-music step is stored on the remaining caller's op, so
                            // that op's done sees it finish and keeps the loop going.
                            if (room.conf_chans[0].async_op_compound != null)
                            {
                                GTOpConference opconf = (GTOpConference)(room.conf_chans[0].async_op_compound);
                                opconf._op_moh = new GTOpConfAudioPlay(opconf, _env, _chan, audio_file_list, _conf);
                                opconf._op_moh.perform();
                            }
                        }
                        else
                        {
                            if (room.leave_prompt.Length > 0)
                            {
                                _env.Send_ConfPlayAudio(_env.GetConfIndex(room.conf_handle), room.leave_prompt, 0, "", 0, 0);
                            }
                        }
                    }
                }
                else
                {
                    // The room is empty, so audio and recording are stopped.
                    _env.Send_ConfStopAudioEx(_env.GetConfIndex(room.conf_handle), 0, "");
                    StopConfRecord();
                    _chan.doConfRecordConvert = true;
                }
            }
        }


        private void StartConfRecord()
        {
            SIPConferRoom room = _conf;
            if (room.conf_record == true)
            {
                DateTime time = System.DateTime.Now;
                String filepath;
                // Trace: the file is built as record_dir, then conference, then the room name,
                // then a date folder from GetDirDateTime, ending in name-yyyyMMdd-HHmmss-<6 random
                // characters>. Each folder level is created before the next is added.
                filepath = _pbx.record_dir + "conference\\";
                _pbx.CreateDir(filepath);
                filepath = filepath + room.conf_name + "\\";
                _pbx.CreateDir(filepath);
                filepath = filepath + SIPPBXWinUtil.GetDirDateTime(time) + "\\";
                _pbx.CreateDir(filepath);
                filepath = filepath + room.conf_name + "-" + time.ToString("yyyyMMdd-HHmmss") + "-" + SIPPBXWinUtil.RandomString(6, true);
                // The file extension follows the PBX audio format: MP3 gives .mp3, and any other
                // format gives .wav.
                if (_env.pbx.AudioFormat == (int)RECORD_AUDIO_FORMAT.MP3_FORMAT)
                {
                    filepath += ".mp3";
                }
                else
                {
                    filepath += ".wav";
                }
                _env.Send_ConfRecordAudio(_env.GetConfIndex(room.conf_handle), filepath, 0, "", 0, 0);
                // The path is kept on the room, so callers who join later get the same file name.
                room.rec_file = filepath;
            }
        }

        private void StopConfRecord()
        {
            SIPConferRoom room = _conf;
            // Recording is stopped only for rooms configured to record.
            if (room.conf_record == true)
            {
                _env.Send_ConfStopAudioEx(_env.GetConfIndex(room.conf_handle), 2, "");
            }
        }
    }
}
