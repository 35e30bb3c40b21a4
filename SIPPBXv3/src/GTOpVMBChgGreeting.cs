/*
 * Runs a voicemail greeting-change dialog on one call channel as a chain of asynchronous
 * operations. Most steps create a child play, record or wait operation with this object as parent
 * and call perform on it; when that child finishes, done identifies it by comparing the reference
 * against the stored fields and starts the next step. The flow goes from a top menu (hear the
 * current greeting or record a new one) to a record prompt, a recording into a temp file, and then
 * a review menu that can replay, save or re-record. Saving moves the file, updates the extension's
 * voicemail prompt and writes it to the database. Invalid or missing input from either menu counts
 * toward one shared limit of three, after which an error prompt plays and the call is
 * disconnected.
 */
using GTAPIASM;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace SIPPBXv3
{
    public class GTOpVMBChgGreeting : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXExten _extn;
        /// <summary>
        /// Only incremented after construction, never reset, so errors from the top menu and the
        /// review menu add up together.
        /// </summary>
        public int _error_cnt;

        public GTOpAudioPlay _audio_record_prompt;
        public GTOpAudioRecord _audio_record;
        /// <summary>
        /// Temp path the new greeting is recorded into; it is played back from here until the
        /// caller saves it.
        /// </summary>
        public String _audio_fn;
        /// <summary>
        /// Final path under record_dir that the temp file is moved to when the caller presses 2 in
        /// the review menu.
        /// </summary>
        public String _audio_fn1;
        /// <summary>
        /// A single timestamp feeds both file names, so the temp and final files share the same
        /// date-time and channel suffix.
        /// </summary>
        public DateTime _record_start_time;
        public GTOpAudioPlayEx _audio_topmenu;
        public GTOpAudioPlayEx _audio_menu;
        /// <summary>
        /// Short pause used after bad review-menu input; its _Tag decides in done whether the menu
        /// is shown again or the error audio plays.
        /// </summary>
        public GTOpCallWait _call_wait;
        public GTOpAudioPlay _audio_play_greeting;
        public GTOpAudioPlay _audio_play_cur_greeting;
        public GTOpAudioPlay _audio_saved_done;
        public GTOpAudioPlay _audio_db_error;
        public GTOpAudioPlay _audio_error;
        /// <summary>
        /// Only stores references and clears the child operations; nothing plays until start is
        /// called.
        /// </summary>
        public GTOpVMBChgGreeting(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXExten extn)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _extn = extn;
            _error_cnt = 0;
            _audio_record_prompt = null;
            _audio_topmenu = null;
            _audio_record = null;
            _audio_fn = "";
            _audio_fn1 = "";
            _record_start_time = DateTime.Now;
            _audio_menu = null;
            _call_wait = null;
            _audio_play_greeting = null;
            _audio_play_cur_greeting = null;
            _audio_saved_done = null;
            _audio_db_error= null ;
            _audio_error = null ;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpVMBChgGreeting::start()########################====>>");
            StartTopMenu();
        }

        public void StartTopMenu()
        {
            String fn0 = _pbx.pbx_dir + "\\audio\\blank1.wav";
            String fn1 = _pbx.pbx_dir + "\\audio\\press-1-to-play-your-current-mailbox-greeting.wav";
            String fn2 = _pbx.pbx_dir + "\\audio\\press-9-to-change-your-mailbox-greeting.wav";

            List<String> fns = new List<string>();

            fns.Add(fn0);
            fns.Add(fn1);
            fns.Add(fn2);
            List<String> dtmfs = new List<string>();
            dtmfs.Add("1");
            dtmfs.Add("9");


            // The menu gets an emptied DTMF buffer; done compares getDTMFStr against "1" and "9"
            // to pick the branch, and any other result counts as an error.
            _chan.DTMFBuf = "";

            _audio_topmenu = new GTOpAudioPlayEx(this, _env, _chan, _chan.DTMFBuf, fns, dtmfs, 1, "", 15000, _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            _audio_topmenu.perform();
        }

        public void StartErrorAudio()
        {
            List<String> fns = new List<string>();
            fns.Add( _pbx.pbx_dir + "\\audio\\too-many-errors.wav");

            List<String> dtmfs = new List<string>();

            _chan.DTMFBuf = "";

            // The error prompt accepts no digits; when it finishes successfully, done disconnects
            // the call.
            _audio_error = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, dtmfs, 0, "", 0);
            _audio_error.perform();
        }
        public void StartRecordPrompt()
        {
            List<String> fns = new List<string>();

            fns.Add(_pbx.pbx_dir + "\\audio\\Please-record-your-greeting-after-beep.wav");
            fns.Add(_pbx.pbx_dir + "\\audio\\press-any-key-when-you-are-done.wav");
            fns.Add(_pbx.pbx_dir + "\\audio\\ShortBeep.wav");
            


            // Unlike the menus, the DTMF buffer is not cleared here; the prompt is given an empty
            // digit list, and on success done starts the recording.
            _audio_record_prompt = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, new List<String>(), 0, "", 0);
            _audio_record_prompt.perform();
        }

        public void StartRecordGreeting()
        {
            // For channel index 3, both paths end in GetFNDateTime(stamp) + "-3.wav"; only the
            // directory differs.
            _record_start_time = DateTime.Now;

            _audio_fn = _pbx.pbx_dir + "\\temp\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-"+ _chan.index.ToString() + ".wav";
            // With an extension the final file goes under record_dir\UserName\<date>\, otherwise
            // under record_dir\<date>\; the directories are created now so the later File.Move has
            // a target.
            if( _extn!= null )
            {
                _pbx.CreateDir(_pbx.record_dir + _extn.UserName + "\\");
                _pbx.CreateDir(_pbx.record_dir + _extn.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(_record_start_time)+ "\\");
                _audio_fn1 = _pbx.record_dir + _extn.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-"+_chan.index.ToString() + ".wav";
            } else
            {
                _pbx.CreateDir(_pbx.record_dir + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\");
                _audio_fn1 = _pbx.record_dir + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-" + _chan.index.ToString() + ".wav";
            }
            // Records into the temp path only; nothing touches _audio_fn1 until the save branch in
            // done.
            _audio_record = new GTOpAudioRecord(this, _env, _chan, _audio_fn, 1, "", 180000);
            
            _audio_record.perform();
        }

        public void StartPlayMenu()
        {
            String fn0 = _pbx.pbx_dir + "\\audio\\blank1.wav";
            String fn1 = _pbx.pbx_dir + "\\audio\\press-1-to-play-the-greeting.wav";
            String fn2 = _pbx.pbx_dir + "\\audio\\press-2-to-save-and-use-the-greeting.wav";
            String fn3 = _pbx.pbx_dir + "\\audio\\press-7-to-record-your-greeting-again.wav";

            List<String> fns = new List<string>();
            fns.Add( fn0);
            fns.Add(fn1);
            fns.Add(fn2);
            fns.Add(fn3);

            List<String> dtmfs = new List<string>();
            dtmfs.Add("1");
            dtmfs.Add("2");
            dtmfs.Add("7");

            _chan.DTMFBuf = "";

            _audio_menu = new GTOpAudioPlayEx(this, _env, _chan, _chan.DTMFBuf, fns, dtmfs, 1, "",15000, _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            _audio_menu.perform();

        }

        /// <summary>
        /// Without an extension or voicemail box there is nothing to play, so the top menu is shown
        /// again without counting an error.
        /// </summary>
        private void PlayCurrentGreeting()
        {
            if (_extn == null)
            {
                StartTopMenu();
                return;
            }
            if (_extn.vmb == null)
            {
                StartTopMenu();
                return;
            }

            List<String> fns = new List<string>();

            // An empty vmbPrompt means the box uses the shared default prompt file, which is
            // played instead.
            if (_extn.vmb.vmbPrompt.Length > 0)
            {
                fns.Add(_extn.vmb.vmbPrompt);
            }
            else
            {
                fns.Add(_pbx.please_leave_your_message_after_beep_dir);
            }

            _audio_play_cur_greeting = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, new List<String>(), 0, "", 0);
            _audio_play_cur_greeting.perform();
        }

        /// <summary>
        /// base.done runs first, then opAsync is matched by reference against each child field.
        /// Branches that act only on success start no further step when their operation does not
        /// succeed.
        /// </summary>
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == _audio_play_cur_greeting)
            {
                // Reached whatever the result, so the caller returns to the top menu after hearing
                // the greeting.
                StartTopMenu();
            }
            else if (opAsync == _audio_topmenu)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    if (_audio_topmenu.getDTMFStr() == "1")
                    {
                        PlayCurrentGreeting();
                    } else if (_audio_topmenu.getDTMFStr() == "9")
                    {
                        StartRecordPrompt();
                    }
                    else
                    {

                        // Pre-increment means the third bad choice (count 1, 2, then 3) plays the
                        // error audio; the return keeps the menu from restarting.
                        if ((++_error_cnt) >= 3)
                        {
                            StartErrorAudio();
                            return; 
                        }
                        StartTopMenu();
                    }
                } else
                {
                    // A failed menu counts as an error only while the channel is still connected;
                    // after a hang-up nothing further is started.
                    if (_env.IsChanConnected(_chan.index) == true)
                    {
                        if ((++_error_cnt) >= 3)
                        {
                            StartErrorAudio();
                            return;
                        }
                        StartTopMenu();
                    }
                }
            }
            else if (opAsync == _audio_record_prompt)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    StartRecordGreeting();
                }
            }
            else if (opAsync == _audio_record)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    StartPlayMenu();
                } else
                {
                    // A failed recording on a still-connected channel ends the call instead of
                    // returning to a menu.
                    if (_env.IsChanConnected(_chan.index) == true)
                    {
                        _env.DisconnectCall( _chan.index,0, "", "PBX: recording failed in GTOpVMBChgGreeting");
                    }

                }
            }
            else if( opAsync == _audio_menu )
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    if (_audio_menu.getDTMFStr() == "1")                 //play greeting
                    {
                        List<String> fns = new List<string>();
                        fns.Add(_audio_fn);

                        _audio_play_greeting = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, new List<String>(), 0, "", 0);
                        _audio_play_greeting.perform();
                    }
                    else if (_audio_menu.getDTMFStr() == "2")             //save greeting
                    {
                        // The old prompt path is kept so it can be deleted after a successful save
                        // or restored if the database write fails.
                        String fn_old = _extn.vmb.vmbPrompt;

                        // The order is move file, set prompt, then write the database; on failure
                        // the prompt is reverted and the moved file deleted, so the new recording
                        // is discarded.
                        File.Move(_audio_fn, _audio_fn1);
                        _extn.vmb.vmbPrompt = _audio_fn1;
                        if (SIPPBXCFGDB.UpdateExtensionVMBInDB(_extn, _env.pbxMain, _pbx, _env, _env.pbxMain.dbPBXSet, _env.pbxMain.GetPBXLog() ) == true)
                        {
                            List<String> fns = new List<string>();
                            fns.Add( _pbx.pbx_dir + "\\audio\\greeting-saved-successfully.wav");

                            // The old file is deleted only when it is a custom recording, never
                            // the shared default prompt or an empty path.
                            if (fn_old != _pbx.please_leave_your_message_after_beep_dir && fn_old.Length > 0)
                            {
                                File.Delete(fn_old);
                            }
                            _audio_saved_done = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, new List<String>(), 0, "", 0);
                            _audio_saved_done.perform();
                        } else
                        {
                            _extn.vmb.vmbPrompt = fn_old;
                            File.Delete(_audio_fn1);

                            List<String> fns = new List<string>();
                            fns.Add(_pbx.pbx_dir + "\\audio\\database-error-system-error-please-try-again-later.wav");

                            _audio_db_error = new GTOpAudioPlay(this, _env, _chan, _chan.DTMFBuf, fns, new List<String>(), 0, "", 0);
                            _audio_db_error.perform();
                        }
                    } else if (_audio_menu.getDTMFStr() == "7")
                    {
                        // Re-recording discards the temp file; StartRecordGreeting later takes a
                        // new timestamp and builds new names.
                        File.Delete(_audio_fn);
                        StartRecordPrompt();
                    }
                    else
                    {
                        // The two waits differ only in their last argument; the _call_wait branch
                        // reads _Tag 1 as the third error (error audio) and 0 as a retry of the
                        // review menu.
                        if( ++_error_cnt >= 3)
                        {
                            _call_wait = new GTOpCallWait(this, _env, _chan, "", 200, 1);
                            _call_wait.perform();
                        } else
                        {
                            _call_wait = new GTOpCallWait(this, _env, _chan, "", 200, 0);
                            _call_wait.perform();
                        }
                    }
                } else if (_env.IsChanConnected(_chan.index) == true)
                {
                    if( ++_error_cnt >= 3)
                    {
                        _call_wait = new GTOpCallWait(this, _env, _chan, "", 200, 1);
                        _call_wait.perform();
                    } else
                    {
                        _call_wait = new GTOpCallWait(this, _env, _chan, "", 200, 0);
                        _call_wait.perform();
                    }
                }
            } else if (opAsync == _audio_play_greeting)
            {
                // After the replay the caller returns to the review menu; a failure while
                // connected disconnects the call.
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    StartPlayMenu();
                }
                else
                {
                    if (_env.IsChanConnected(_chan.index) == true)
                    {
                        _env.DisconnectCall(_chan.index,0, "", "PBX: recording failed in GTOpVMBChgGreeting 1");
                    }

                }
            }
            else if( opAsync == _audio_saved_done )
            {
                // The confirmation prompt and the database-error prompt both end the call once
                // they have played.
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    _env.DisconnectCall(_chan.index, 0, "Greeting saved successfully");
                }
            }
            else if( opAsync == _audio_db_error )
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    _env.DisconnectCall(_chan.index, 0, "Save greeting failed because of db error");
                }
            }
            else if (opAsync == _call_wait)
            {
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    // Only tags 0 and 1 are handled; any other tag starts no further step.
                    if (_call_wait._Tag == 0)   //wait
                    {
                        StartPlayMenu();
                    }
                    else if (_call_wait._Tag == 1)  //start error audio
                    {
                        StartErrorAudio();
                    }
                }
            } else if( opAsync == _audio_error )
            {
                // Final step for the too-many-errors path: the call is disconnected after the
                // prompt plays.
                if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
                {
                    _env.DisconnectCall(_chan.index, 0, "Too many errors in greeting change");
                }
            }
        }

    }

}
