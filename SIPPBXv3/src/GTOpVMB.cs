/*
 * Runs the voice-mail side of a PBX call on one channel: recording a message into a mailbox,
 * checking a caller into a mailbox by extension and password, and playing, saving or discarding
 * stored messages. Each class is an asynchronous compound operation. It starts child operations
 * (audio play, record, call wait) with itself as parent, and the parent's done() compares the
 * finished child against its own fields to choose the next step. A GTOpCallWait is built with a
 * tag as its last argument, and done() reads that tag back as _Tag to decide which prompt comes
 * next. Control moves from one class to the next by replacing the channel's async_op_compound and
 * calling start() on the new object. A finished recording is copied into the mailbox directory,
 * saved to the database and then mailed out by asynchronous SMTP, whose completion callback
 * deletes the temporary file.
 */
using System;
using System.IO;
using GTAPIASM;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.IO.Ports;
using Microsoft.Win32;

namespace SIPPBXv3
{
    // Records a voice mail into a mailbox and notifies the owner by e-mail.
    public class GTOpVMB : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        /// <summary>
        /// The mailbox in use. Its prompt, maximum length, e-mail address and owning extension
        /// (vmbExten, which may be null) decide the greeting, the directory layout and the
        /// notification address.
        /// </summary>
        public VoiceMailBox _vmb;
        public SIPPBXChan _chan;

        // greeting prompt followed by a beep.
        public GTOpAudioPlay _audio_play;

        // voice mail recording into a temp file, copied afterwards into the
        // mailbox directory named by extension and timestamp.
        public GTOpAudioRecord _audio_record;
        /// <summary>
        /// Temporary recording path under pbx_dir\temp. The e-mail attachment is read from this
        /// file, and SendCompletedCallback deletes it once the send completes.
        /// </summary>
        public string _audio_fn;
        /// <summary>
        /// Archive copy of the recording inside vmb_dir. This is the path stored in the database as
        /// VMFile, and it is not deleted here.
        /// </summary>
        public string _audio_fn1;
        /// <summary>
        /// Set to true by SendCompletedCallback after it logs the outcome, whether the send was
        /// cancelled, failed or succeeded.
        /// </summary>
        public bool mailSent;
        /// <summary>
        /// The constructor value is replaced when the greeting finishes. It is then used for the
        /// file and directory names, for tBegin and for the duration.
        /// </summary>
        public DateTime _record_start_time;

        /// <summary>
        /// Only stores references and clears the work fields. Nothing is played or recorded until
        /// start() runs.
        /// </summary>
        public GTOpVMB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, VoiceMailBox vmb)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _vmb = vmb;
            this._audio_play = null;
            this._audio_record = null;
            this._audio_fn = "";
            this._audio_fn1 = "";
            mailSent = false;
            this._record_start_time = System.DateTime.Now;
        }

        /// <summary>
        /// Either hands the channel to an IVR plugin or plays the greeting list. done() then starts
        /// the recording.
        /// </summary>
        public override void start()
        {
            base.start();
            this._env.LOG_Trace(4, "GTOpVMB::start()" + "########################====>>");

            //start audio1.
            if (_vmb.vmbPrompt.Length > 0)
            {
                // vmbPrompt is first tried as a plugin name. Only when no IVRMenu plugin matches
                // is it used below as an audio file path.
                ISIPPBXPluginClient plugin_client = this._pbx.GetPluginClientInterfaceByName(_vmb.vmbPrompt);
                if (plugin_client != null && plugin_client.Type == "IVRMenu")
                {
                    // The host is attached to the channel before Register, so the plugin sees the
                    // channel, environment and mailbox from the start.
                    SIPPBXPluginHost _host = new SIPPBXPluginHost();
                    _chan.plugin_host = _host;
                    _host.pbx_chan = this._chan;
                    _host.env = _env;
                    _host.vmb = _vmb;
                    if (_host.Register(plugin_client))
                    {
                        // On successful registration the channel's compound op becomes a
                        // GTOpPluginCompound, and the host's wait handle is signalled to let the
                        // plugin run.
                        this._chan.async_op_compound = new GTOpPluginCompound(this._pbx, this._env, this._chan);
                        _host.event_wait_handle.Set();
                    }
                    // The method returns whether or not Register succeeded, so this object never
                    // plays the greeting or records on the plugin path.
                    return;
                }
            }

            // The play list runs in this order: silence, then the mailbox prompt (or the default
            // "leave a message" prompt), then the beep. Recording only starts after the whole list
            // finishes with OP_RESULT_SUCCESS.
            List<string> audio_list1 = new List<string>();
            audio_list1.Add(_pbx.pbx_dir + "\\audio\\blank1.wav");
            if (_vmb.vmbPrompt.Length > 0)
            {
                audio_list1.Add(_vmb.vmbPrompt);
            }
            else
            {
                // An empty vmbPrompt falls back to the PBX-wide default prompt path.
                audio_list1.Add(_pbx.please_leave_your_message_after_beep_dir);
            }
            audio_list1.Add(_pbx.pbx_dir + "\\audio\\ShortBeep.wav");

            // The parent is this object, so the finished playback comes back into done(). No
            // valid-digit list is given, and done() looks only at the result code.
            this._audio_play = new GTOpAudioPlay(this, this._env, this._chan, this._chan.DTMFBuf, audio_list1, null, 0, "", 0);
            this._audio_play.perform();
        }

        /// <summary>
        /// Static handler attached to SmtpClient.SendCompleted. e.UserState is the GTOpVMB passed
        /// to SendAsync, which is how the handler reaches the mailbox and file name.
        /// </summary>
        private static void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            GTOpVMB vm = (GTOpVMB)e.UserState;
            String email_addr = "";
            try
            {
                // The address is worked out the same way as in done(): the mailbox's own address
                // first, else the owning extension's e-mail, else it stays empty in the log text.
                if (vm._vmb.vmbEmailAddr.Length > 0)
                {
                    email_addr = vm._vmb.vmbEmailAddr;
                }
                else if (vm._vmb.vmbExten != null)
                {
                    email_addr = vm._vmb.vmbExten.Email;
                }

                // Cancellation is checked before Error, so a cancelled send is logged as cancelled
                // even if an error object is present.
                if (e.Cancelled)
                {
                    vm._env.LogoutText("Voice mail sent to " + email_addr + " is cancelled!");
                    vm._env.LOG_Trace(1, "Voice mail sent to " + email_addr + " is cancelled!");
                }
                else if (e.Error != null)
                {
                    vm._env.LogoutText("Voice mail sent to " + email_addr + " got error:" + e.Error.ToString());
                    vm._env.LOG_Trace(1, "Voice mail sent to " + email_addr + " got error:" + e.Error.ToString());
                }
                else
                {
                    vm._env.LogoutText("Voice mail sent to " + email_addr + " succeeded!");
                    vm._env.LOG_Trace(4, "Voice mail sent to " + email_addr + " succeeded!");
                }
                vm.mailSent = true; // set this flag.
                // Only the temporary file is removed. The archived copy in the mailbox directory,
                // which the database refers to, stays.
                File.Delete(vm._audio_fn);
            }
            catch
            {
                // Anything thrown while logging or deleting is discarded. A delete that fails
                // therefore leaves the temp file in place without any log entry.
                ;
            }
        }

        /// <summary>
        /// The finished child is identified by reference against _audio_play and _audio_record. Any
        /// other child only goes through base.done.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == this._audio_play)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    // The start time is taken when the greeting ends. The archive name, the tBegin
                    // value and the duration all count from this moment.
                    _record_start_time = System.DateTime.Now;
                    // Temp name example: if GetFNDateTime returns X and the channel index is 5,
                    // the file is pbx_dir\temp\X-5.wav. Including the channel index keeps calls
                    // recorded in the same second on different channels apart.
                    this._audio_fn = this._pbx.pbx_dir + "\\temp\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-" + this._chan.index.ToString() + ".wav";
                    // With an owning extension the archive goes to vmb_dir\UserName\<date dir>\.
                    // Without one it goes to vmb_dir\<date dir>\. Both directories are created
                    // first so the later File.Copy has a target folder.
                    if (this._vmb.vmbExten != null)
                    {
                        // vmb_dir is joined without adding a separator, so it has to end in a
                        // backslash for these paths to form.
                        this._pbx.CreateDir(this._pbx.vmb_dir + this._vmb.vmbExten.UserName + "\\");
                        this._pbx.CreateDir(this._pbx.vmb_dir + this._vmb.vmbExten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\");
                        this._audio_fn1 = this._pbx.vmb_dir + this._vmb.vmbExten.UserName + "\\" + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-" + this._chan.index.ToString() + ".wav";
                    }
                    else
                    {
                        this._pbx.CreateDir(this._pbx.vmb_dir + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\");
                        this._audio_fn1 = this._pbx.vmb_dir + SIPPBXWinUtil.GetDirDateTime(_record_start_time) + "\\" + SIPPBXWinUtil.GetFNDateTime(_record_start_time) + "-" + this._chan.index.ToString() + ".wav";
                    }
                    // The recording writes to the temp file. The mailbox limit in seconds is
                    // multiplied by 1000, so 120 becomes 120000.
                    this._audio_record = new GTOpAudioRecord(this, _env, this._chan, _audio_fn, 0, "", this._vmb.maxLengthInSecond * 1000);
                    this._audio_record.perform();
                }
                else
                {
                    // A failed greeting ends the call without recording anything.
                    this._env.DisconnectCall(this._chan.index, 0, "", "PBX: audio play failed in OpVMB");
                }
            }
            else if (opAsync == this._audio_record)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    // The caller and callee numbers for the archive and the e-mail are read from
                    // the API channel object.
                    GTAPIASM.GTAPIChan api_chan = this._env.GetChannel(this._chan.index);

                    // A recording can end because the caller hung up, so the call is only torn
                    // down if it is still connected.
                    if (this._env.IsChanConnected(this._chan.index))
                    {
                        this._env.DisconnectCall(this._chan.index, 0, "", "PBX: recording done in OpVMB");
                    }

                    string email_addr = "";
                    if (this._vmb.vmbEmailAddr.Length > 0)
                    {
                        email_addr = this._vmb.vmbEmailAddr;
                    }
                    else if (this._vmb.vmbExten != null)
                    {
                        email_addr = this._vmb.vmbExten.Email;
                    }

                    // File.Copy without the overwrite flag throws if the archive name already
                    // exists. Any exception here stops the database and e-mail steps that follow.
                    File.Copy(this._audio_fn, this._audio_fn1);

                    // archive voice mail in database.
                    DBServerSetting dbset1 = _pbx.GetDBServerSet();
                    // The database step is skipped when there is no DB setting or the connection
                    // fails. The e-mail step still runs either way.
                    if (dbset1 != null)
                    {
                        if( dbset1.ConnectDB() )
                        {
                            SIPPBXExtenVoiceMail voice_mail = new SIPPBXExtenVoiceMail();
                            voice_mail.UserName = this._vmb.vmbExten != null ? this._vmb.vmbExten.UserName : "";
                            voice_mail.ToEmail = email_addr;
                            // Caller and callee both use GetSIPAddressInfo with selector 1. The
                            // e-mail subject below combines selectors 0 and 1 for the caller.
                            voice_mail.Caller = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, api_chan.caller_num);
                            voice_mail.Callee = GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, api_chan.callee_num);
                            voice_mail.tBegin = this._record_start_time;
                            // Duration example: a start of 10:00:00 and a finish at 10:00:42.6
                            // gives TotalSeconds 42.6, which Convert.ToInt32 rounds to 43.
                            TimeSpan ts = System.DateTime.Now - this._record_start_time;
                            voice_mail.nDurSec = Convert.ToInt32(ts.TotalSeconds);
                            voice_mail.VMFile = this._audio_fn1;
                            voice_mail.VMStatus = 1; // new, not played.
                            voice_mail.CallID = this._chan.unique_call_id;
                            // The extension's voice-mail data is refreshed from the database only
                            // when the save succeeded and an owning extension exists.
                            if (SIPPBXDBUtil.SaveVoiceMailIntoDB(_pbx, _env, dbset1, voice_mail, _env.pbxMain.GetPBXLog()))
                            {
                                if (this._vmb.vmbExten != null)
                                {
                                    SIPPBXDBUtil.UpdateExtenVoiceMailFromDB(this._pbx, this._env, this._vmb.vmbExten, dbset1, _env.pbxMain.GetPBXLog());
                                }
                            }
                            // DisconnectDB is only reached on the branch where ConnectDB
                            // succeeded.
                            dbset1.DisconnectDB();
                        }
                    }

                    if (email_addr.Length > 0)
                    {
                        // send voice mail out.
                        if (this._pbx.email_set.emailAddr.Length > 0 && this._pbx.email_set.emailServer.Length > 0)
                        {
                            // send email via our email server.
                            try
                            {
                                System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage(this._pbx.email_set.emailAddr, email_addr);
                                mailMessage.Subject = "Voice Mail Received from " + GTAPIASM.GTAPIEnv.GetSIPAddressInfo(0, api_chan.caller_num) + " " + GTAPIASM.GTAPIEnv.GetSIPAddressInfo(1, api_chan.caller_num);
                                mailMessage.Body = "You got a voice mail. Caller " + api_chan.caller_num + " Callee " + api_chan.callee_num + " Time " + System.DateTime.Now.ToString(); ;

                                // The attachment is read from the temp file, not the archive copy.
                                // That is why the temp file is deleted only after the send
                                // completes.
                                System.Net.Mail.Attachment a = new System.Net.Mail.Attachment(this._audio_fn, System.Net.Mime.MediaTypeNames.Application.Octet);
                                mailMessage.Attachments.Add(a);

                                // emailPort is cast to int for the SmtpClient constructor.
                                System.Net.Mail.SmtpClient SmtpServer = new SmtpClient(this._pbx.email_set.emailServer, (int)this._pbx.email_set.emailPort);
                                SmtpServer.UseDefaultCredentials = false;
                                SmtpServer.Credentials = new System.Net.NetworkCredential(this._pbx.email_set.emailAddr, this._pbx.email_set.emailPassword);
                                SmtpServer.EnableSsl = this._pbx.email_set.emailSSL;
                                // Disposing the message closes the attachment's file before the
                                // callback below deletes it.
                                SmtpServer.SendCompleted += delegate { mailMessage.Dispose(); SmtpServer.Dispose(); };
                                // This handler is added after the disposing delegate, so it runs
                                // second for the same SendCompleted event.
                                SmtpServer.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
                                // SendAsync returns at once. Passing this as user state lets the
                                // static callback find this operation later.
                                SmtpServer.SendAsync(mailMessage, this);
                            }
                            catch(System.Exception ex)
                            {
                                // Only exceptions thrown while building or starting the send land
                                // here. Failures during delivery arrive in SendCompletedCallback
                                // as e.Error.
                                this._env.LogoutText(ex.Message);
                                this._env.LOG_Trace(1, ex.Message);
                                this._env.LOG_Trace(1, ex.ToString());
                            }
                        }
                        else
                        {
                            // This branch writes only to LogoutText, not LOG_Trace. It returns
                            // without sending or deleting the temp file.
                            this._env.LogoutText("No email server settings to send out voice email notification!");
                            return;
                        }
                    }
                    else
                    {
                        this._env.LogoutText("Cannot send voice mail to null email address!");
                        this._env.LOG_Trace(1, "Cannot send voice mail to null email address!");
                    }
                }
                else
                {
                    // A failed recording skips the copy, the database and the e-mail. It only
                    // hangs up if the call is still up.
                    if (this._env.IsChanConnected(this._chan.index))
                    {
                        this._env.DisconnectCall(this._chan.index, 0, "", "PBX: recording failed in OpVMB");
                    }
                }
            }
        }
    }

    // Voice mailbox access
    // This class handles the operation of accessing a voice mail box.
    // The user can choose to access any voice mail box and begin the entering
    // of pass code.
    class GTOpVMBAccess : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;

        /// <summary>
        /// Pause between prompts. Its tag is read back in done(): 0 asks for the password again, 1
        /// asks for the extension again, and 2 plays the error prompt and then hangs up.
        /// </summary>
        public GTOpCallWait _call_wait;

        public GTOpAudioPlayEx _audio_password;
        public GTOpAudioPlayEx _audio_extensions;
        public GTOpAudioPlay _audio_error;

        // work variables.
        public SIPPBXExten _extn;
        /// <summary>
        /// Failed entries across both the extension and the password stages share this counter.
        /// Only a correct password resets it. For example, one bad extension followed by two bad
        /// passwords reaches 3 and triggers the error prompt.
        /// </summary>
        public int _error_cnt;

        public GTOpVMBAccess(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXExten extn)
        {
            this._pbx = pbx;
            this._env = env;
            this._chan = pbxChan;
            this._extn = extn;
            this._error_cnt = 0;
            this._audio_password = null;
            this._audio_extensions = null;
            this._call_wait = null;
            this._audio_error = null;
        }

        /// <summary>
        /// When the extension is already known, the caller goes straight to the password prompt.
        /// Otherwise the extension is asked for first. The welcome message is played either way.
        /// </summary>
        public override void start()
        {
            base.start();
            this._env.LOG_Trace(4, "GTOpVMBAccess::start()" + "########################====>>");
            if (this._extn == null)
            {
                this.StartExtenAudio(true);
            }
            else
            {
                this.StartPasswordAudio(true);
            }
        }

        /// <summary>
        /// An extension without a mailbox drops back to the extension prompt instead, with the
        /// welcome message played again.
        /// </summary>
        public void StartPasswordAudio(bool playVMBWelcome)
        {
            if (this._extn.vmb == null)
            {
                this.StartExtenAudio(true);
                return;
            }
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\blank1.wav");
            if (playVMBWelcome)
            {
                _dir_list.Add(_pbx.pbx_dir + "\\audio\\Welcome-to-access-your-Voice-Mail-Box.wav");
            }
            _dir_list.Add(_pbx.please_enter_password_dir);
            List<string> _valid_dtmf = new List<string>();
            // The only accepted input is the mailbox password. The digit limit is its length,
            // and '#' ends input early. The timeout is 15000 ms.
            _valid_dtmf.Add(_extn.vmb.vmbPassword);
            // The channel's digit buffer is cleared before it is handed to the prompt, so digits
            // from an earlier prompt are not counted.
            this._chan.DTMFBuf = "";
            this._audio_password = new GTOpAudioPlayEx(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, this._extn.vmb.vmbPassword.Length, "#", 15000, this._pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);

            this._audio_password.perform();
        }

        /// <summary>
        /// Builds the extension prompt. Every configured extension's UserName is a valid entry, and
        /// the digit limit is the longest name.
        /// </summary>
        public void StartExtenAudio(bool playVMBWelcome)
        {
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\blank1.wav");
            if (playVMBWelcome)
            {
                _dir_list.Add(_pbx.pbx_dir + "\\audio\\Welcome-to-access-your-Voice-Mail-Box.wav");
            }
            _dir_list.Add(_pbx.please_enter_extension_number_dir);

            List<string> _valid_dtmf = new List<string>();
            int max_len = 0;
            // Example: extensions 101, 102 and 2005 give max_len 4. With no extensions at all, the
            // list is empty and max_len stays 0.
            for (int i = 0; i < this._pbx.sip_exten.Count; i++)
            {
                _valid_dtmf.Add(_pbx.sip_exten[i].UserName);
                if (_pbx.sip_exten[i].UserName.Length > max_len)
                {
                    max_len = _pbx.sip_exten[i].UserName.Length;
                }
            }
            this._chan.DTMFBuf = "";

            this._audio_extensions = new GTOpAudioPlayEx(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, max_len, "#", 15000, this._pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);

            this._audio_extensions.perform();
        }

        /// <summary>
        /// Plays the error prompt with no accepted digits. When it finishes, done() hangs up the
        /// call.
        /// </summary>
        public void StartErrorAudio()
        {
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\too-many-errors.wav");

            List<string> _valid_dtmf = new List<string>();
            this._chan.DTMFBuf = "";
            this._audio_error = new GTOpAudioPlay(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, 0, "", 0);

            this._audio_error.perform();
        }

        /// <summary>
        /// Each finished child is matched by reference to its field. The result code and, for the
        /// wait, the tag choose the next prompt.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == this._audio_extensions)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    // Input is trimmed of whitespace and then of trailing '#', so "101#" becomes
                    // "101". An empty result leaves _extn as it was.
                    string extn_name = this._audio_extensions.getDTMFStr();
                    extn_name = extn_name.Trim();
                    extn_name = extn_name.TrimEnd('#');
                    if (extn_name.Length > 0)
                    {
                        _extn = this._pbx.getExtensionByName(extn_name);
                    }
                    if (this._extn != null)
                    {
                        // An extension with a mailbox moves on to the password prompt (tag 0). An
                        // extension without one goes back to the extension prompt (tag 1) without
                        // counting an error.
                        if (this._extn.vmb != null)
                        {
                            _call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                            _call_wait.perform();
                            return;
                        }
                        else
                        {
                            _call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                            _call_wait.perform();
                            return;
                        }
                    }
                    else
                    {
                        // An unknown extension counts as an error. It re-asks for the extension
                        // until the third error, which goes to the error prompt.
                        this._error_cnt++;
                        if (this._error_cnt >= 3)
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 2);
                            this._call_wait.perform();
                        }
                        else
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                            this._call_wait.perform();
                        }
                    }
                }
                else
                {
                    // A prompt that did not succeed also counts as an error, handled the same way
                    // as an unknown extension.
                    this._error_cnt++;
                    if (this._error_cnt >= 3)
                    {
                        this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 2);
                        this._call_wait.perform();
                    }
                    else
                    {
                        this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                        this._call_wait.perform();
                    }
                }
            }
            else if (opAsync == this._audio_password)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    // A successful password result is taken as the right password. The channel is
                    // handed to GTOpPlayVMB for this extension, and that op is started at once.
                    this._error_cnt = 0;
                    this._chan.async_op_compound = new GTOpPlayVMB(this._pbx, this._env, this._chan, this._extn);
                    this._chan.async_op_compound.start();
                }
                else
                {
                    this._error_cnt++;
                    if (this._error_cnt >= 3)
                    {
                        this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 2);
                        this._call_wait.perform();
                    }
                    else
                    {
                        // A wrong password re-asks for the password through tag 0, this time
                        // without the welcome message.
                        this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                        this._call_wait.perform();
                    }
                }
            }
            else if (opAsync == this._call_wait)
            {
                // Only a wait that succeeds goes on. If it fails, no further prompt is started
                // from here.
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    if (this._call_wait._Tag == 0)
                    {
                        this.StartPasswordAudio(false);
                    }
                    else if (this._call_wait._Tag == 1)
                    {
                        this.StartExtenAudio(false);
                    }
                    else if (this._call_wait._Tag == 2)
                    {
                        this.StartErrorAudio();
                    }
                }
            }
            else if (opAsync == this._audio_error)
            {
                // Whatever the error prompt's result, the call is ended if it is still connected.
                if (this._env.IsChanConnected(this._chan.index))
                {
                    this._env.DisconnectCall(this._chan.index, 0, "", "PBX: error in OpVMBAccess");
                }
            }

        }
    }

    // play voice mail box
    public class GTOpPlayVMB : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXExten _extn;

        // work
        public int _error_cnt;

        public GTOpAudioPlayEx _audio_main_menu;
        /// <summary>
        /// Messages with VMStatus 1 go in the new list and all others in the old list. Both lists
        /// are filled by start() and then changed as the caller saves or discards messages.
        /// </summary>
        public List<SIPPBXExtenVoiceMail> _vms_new;
        public List<SIPPBXExtenVoiceMail> _vms_old;
        public GTOpAudioPlayEx _audio_vm;
        public GTOpAudioPlay _audio_error;
        public GTOpAudioPlay _audio_op2;
        public GTOpAudioPlay _audio_op7;
        public GTOpCallWait _call_wait;

        /// <summary>
        /// Chooses which list _idx points into: true for _vms_new, false for _vms_old.
        /// </summary>
        public bool _b_new;
        /// <summary>
        /// Position of the current message in the selected list. Each path that asks for tag 2
        /// first checks it against the list count, or replays the index that just played.
        /// </summary>
        public int _idx;

        public GTOpPlayVMB(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXExten extn)
        {
            this._pbx = pbx;
            this._env = env;
            this._chan = pbxChan;
            this._extn = extn;
            this._error_cnt = 0;
            this._call_wait = null;
            this._audio_main_menu = null;
            this._audio_error = null;
            this._audio_op2 = null;
            this._audio_op7 = null;
            this._vms_new = new List<SIPPBXExtenVoiceMail>();
            this._vms_old = new List<SIPPBXExtenVoiceMail>();
            this._audio_vm = null;
            this._b_new = true;
            this._idx = 0;
        }

        public override void start()
        {
            base.start();
            this._env.LOG_Trace(4, "GTOpPlayVMB::start()" + "########################====>>");
            // get all the voice mails for inbox.
            List<SIPPBXExtenVoiceMail> all_vms = SIPPBXDBUtil.GetExtensionVoiceMailFromDB(_pbx, this._env, this._extn, this._env.pbxMain.dbPBXSet, _env.pbxMain.GetPBXLog());
            
            // The list is walked backwards, so the last record returned comes first in each list.
            // For example, A, B, C with B old gives new [C, A] and old [B].
            for (int i = all_vms.Count - 1; i >= 0; i--)
            {
                if (all_vms[i].VMStatus == 1)
                {
                    _vms_new.Add(all_vms[i]);
                }
                else
                {
                    _vms_old.Add(all_vms[i]);
                }
            }

            this.StartMainMenuAudio();
        }

        /// <summary>
        /// Plays one message: its spoken date and time, the message file, a short blank, then the
        /// options. Key 2 is announced as "save" for new messages and as "next" for old ones.
        /// </summary>
        public void StartPlayVoiceMail(SIPPBXExtenVoiceMail vm, bool bNew)
        {
            string _continue = _pbx.pbx_dir + "\\audio\\blank1.wav";
            string _repeat = _pbx.pbx_dir + "\\audio\\press-1-to-play-this-message-again.wav";
            string _save;
            if (bNew)
            {
                _save = _pbx.pbx_dir + "\\audio\\press-2-to-save-this-message.wav";
            }
            else
            {
                _save = _pbx.pbx_dir + "\\audio\\press-2-to-play-next-message.wav";
            }
            string _delete = _pbx.pbx_dir + "\\audio\\press-7-to-discard-this-message.wav";

            List<string> _list2 = new List<string>();
            // add time into the file.
            SIPPBXWinUtil.AddShortDateTimeToVoiceList(this._pbx, _list2, vm.tBegin);
            _list2.Add(vm.VMFile);
            _list2.Add(_continue);
            _list2.Add(_repeat);
            _list2.Add(_save);
            _list2.Add(_delete);

            List<string> _dtmf = new List<string>();
            _dtmf.Add("1");
            _dtmf.Add("2");
            _dtmf.Add("7");

            this._chan.DTMFBuf = "";
            // One digit out of 1, 2 or 7 is accepted. The timeout grows with the message length: a
            // 30-second message gives (30 + 24) * 1000 = 54000.
            this._audio_vm = new GTOpAudioPlayEx(this,
                this._env, this._chan, this._chan.DTMFBuf, _list2, _dtmf, 1, "", (vm.nDurSec + 24) * 1000, this._pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            this._audio_vm.perform();

            // The message is marked as played (status 0) right after playback starts, before any
            // key is pressed. The in-memory item only moves to the old list when key 2 is pressed.
            if (this._b_new)
            {
                // set vm status to 0 = played new voice mail.
                vm.VMStatus = 0;
                if (!SIPPBXDBUtil.UpdateVoiceMailIntoDB(this._pbx, this._env, this._env.pbxMain.dbPBXSet, vm, this._env.pbxMain.GetPBXLog()))
                {
                    // If the status update fails, the shared DB connection is reset.
                    _env.pbxMain.dbPBXSet.ResetConnection();
                }
                // reset extension's new voice mail count, if possible.
                if (this._extn != null && this._extn.vmb != null)
                {
                    SIPPBXDBUtil.UpdateExtenVoiceMailFromDB(this._pbx, this._env, this._extn, this._env.pbxMain.dbPBXSet, this._env.pbxMain.GetPBXLog());
                }
            }
        }

        /// <summary>
        /// Announces the counts, for example "You have" 3 "new messages" 1 "old messages", then
        /// offers keys 1, 2 and 9 with one digit accepted and an 18000 timeout.
        /// </summary>
        public void StartMainMenuAudio()
        {
            string _you_have = _pbx.pbx_dir + "\\audio\\You-have.wav";
            string _new_messages = _pbx.pbx_dir + "\\audio\\New-messages.wav";
            string _old_messages = _pbx.pbx_dir + "\\audio\\Old-messages.wav";
            string _press1 = _pbx.pbx_dir + "\\audio\\press-1-for-new-messages.wav";
            string _press2 = _pbx.pbx_dir + "\\audio\\press-2-for-old-messages.wav";
            string _press9 = _pbx.pbx_dir + "\\audio\\press-9-to-manage-your-mailbox-greeting.wav";

            int _new_cnt = this._vms_new.Count;
            int _old_cnt = this._vms_old.Count;
            List<string> _list1 = new List<string>();
            _list1.Add(_you_have);
            // AddNumberToVoiceList appends the prompts for the count, so the list length varies
            // with the numbers spoken.
            SIPPBXWinUtil.AddNumberToVoiceList(this._pbx, _list1, _new_cnt);
            _list1.Add(_new_messages);
            SIPPBXWinUtil.AddNumberToVoiceList(this._pbx, _list1, _old_cnt);
            _list1.Add(_old_messages);
            _list1.Add(_press1);
            _list1.Add(_press2);
            _list1.Add(_press9);

            List<string> _dtmf = new List<string>();
            _dtmf.Add("1");
            _dtmf.Add("2");
            _dtmf.Add("9");

            this._chan.DTMFBuf = "";
            this._audio_main_menu = new GTOpAudioPlayEx(this,
                this._env, this._chan, this._chan.DTMFBuf, _list1, _dtmf, 1, "", 18000, this._pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            this._audio_main_menu.perform();
        }

        public void StartErrorAudio()
        {
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\too-many-errors.wav");

            List<string> _valid_dtmf = new List<string>();
            this._chan.DTMFBuf = "";
            this._audio_error = new GTOpAudioPlay(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, 0, "", 0);

            this._audio_error.perform();
        }

        /// <summary>
        /// Confirms a discard. When it finishes, done() either plays the message now at _idx or
        /// returns to the main menu.
        /// </summary>
        public void StartVMOpt7Audio()
        {
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\message-has-been-discarded.wav");

            List<string> _valid_dtmf = new List<string>();
            this._chan.DTMFBuf = "";
            this._audio_op7 = new GTOpAudioPlay(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, 0, "", 0);

            this._audio_op7.perform();
        }

        /// <summary>
        /// Confirms a save of a new message. When it finishes, done() restarts at the first
        /// remaining new message.
        /// </summary>
        public void StartVMOpt2Audio()
        {
            List<string> _dir_list = new List<string>();
            _dir_list.Add(_pbx.pbx_dir + "\\audio\\message-has-been-saved.wav");

            List<string> _valid_dtmf = new List<string>();
            this._chan.DTMFBuf = "";
            this._audio_op2 = new GTOpAudioPlay(this,
                this._env, this._chan, this._chan.DTMFBuf, _dir_list, _valid_dtmf, 0, "", 0);

            this._audio_op2.perform();
        }

        /// <summary>
        /// Tags used by the waits here: 0 main menu, 1 error prompt then hang up, 2 play the
        /// message at _idx, 3 discard confirmation, 4 save confirmation.
        /// </summary>
        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == this._audio_main_menu)
            {
                // dtmf1 = new vms, 2 = old vms, 9 = vmbox record
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    if (this._audio_main_menu.getDTMFStr() == "1")
                    {
                        // Choosing new messages starts from index 0 and clears the error count.
                        this._b_new = true;
                        this._idx = 0;
                        this._error_cnt = 0;

                        // An empty new list sends the caller back to the main menu instead of
                        // playing anything.
                        if (this._vms_new.Count > 0)
                        {
                            // start playing vms[0] with push1 = play again, push2= next voice mail.
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                            _call_wait.perform();
                        }
                        else
                        {
                            this._error_cnt++;
                            if( this._error_cnt >= 3 )
                            {
                                _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 1);
                                _call_wait.perform();
                            }
                            else
                            {
                                this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                                this._call_wait.perform();
                            }
                        }
                    }
                    else if (this._audio_main_menu.getDTMFStr() == "2")
                    {
                        this._b_new = false;
                        this._idx = 0;
                        this._error_cnt = 0;
                        // Same handling as key 1, but for the old list. An empty list also returns
                        // to the main menu.
                        if (this._vms_old.Count > 0)
                        {
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                            _call_wait.perform();
                        }
                        else
                        {
                            this._error_cnt++;
                            if (this._error_cnt >= 3)
                            {
                                _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 1);
                                _call_wait.perform();
                            }
                            else
                            {
                                this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                                this._call_wait.perform();
                            }
                        }
                    }
                    else if (this._audio_main_menu.getDTMFStr() == "9")
                    {
                        // start change greeting.
                        this._chan.async_op_compound = new GTOpVMBChgGreeting(this._pbx, this._env, this._chan, this._extn);
                        this._chan.async_op_compound.start();
                    }
                }
                else
                {
                    // A failed menu prompt counts as an error only while the call is connected.
                    // The third error plays the error prompt, and earlier ones replay the menu.
                    if (this._env.IsChanConnected(this._chan.index))
                    {
                        this._error_cnt++;
                        if (this._error_cnt >= 3)
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                            this._call_wait.perform();
                        }
                        else
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                            this._call_wait.perform();
                        }
                    }
                }
            }
            else if (opAsync == this._audio_vm)
            {
                //1=play again, 2=next, 7=discard.
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    // Key 1 replays the same message, because _idx is not changed.
                    if (this._audio_vm.getDTMFStr() == "1")
                    {
                        this._error_cnt = 0;
                        _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                        _call_wait.perform();
                    }
                    else if (this._audio_vm.getDTMFStr() == "2")
                    {
                        // case when new msg will be moved to old category immediately after played.
                        this._error_cnt = 0;
                        if (this._b_new)
                        {
                            // The new message is appended to the old list and removed from the new
                            // list. _idx stays where it is, and after the save prompt the new list
                            // is restarted at index 0.
                            this._vms_old.Add(this._vms_new[this._idx]);
                            this._vms_new.Remove(this._vms_new[this._idx]);

                            this._call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 4);
                            this._call_wait.perform();
                        }
                        else
                        {
                            // case when played vms will be moved to next one after played.
                            this._idx++;
                            // Moving past the last old message returns to the main menu. Otherwise
                            // the next one plays.
                            if (this._idx >= this._vms_old.Count)
                            {
                                _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 0);
                                _call_wait.perform();
                            }
                            else
                            {
                                _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                                _call_wait.perform();
                            }
                        }
                    }
                    else if (this._audio_vm.getDTMFStr() == "7")
                    {
                        // remove voice mail being played.
                        this._error_cnt = 0;
                        if (_b_new)
                        {
                            // A discard deletes the database record and removes the item from the
                            // list. _idx is left alone, so the following message slides into the
                            // same position.
                            SIPPBXDBUtil.DeleteVoiceMailFromDB(this._pbx, this._env, this._env.pbxMain.dbPBXSet, _vms_new[_idx], this._env.pbxMain.GetPBXLog());
                            this._vms_new.Remove(this._vms_new[this._idx]);
                        }
                        else
                        {
                            SIPPBXDBUtil.DeleteVoiceMailFromDB(this._pbx, this._env, this._env.pbxMain.dbPBXSet, _vms_old[_idx], this._env.pbxMain.GetPBXLog());
                            this._vms_old.Remove(this._vms_old[this._idx]);
                        }
                        // Example: the old list has 3 items and item 2 is discarded. The count
                        // drops to 2, and after the discard prompt _idx 2 >= 2 leads back to the
                        // main menu.
                        this._call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 3);
                        this._call_wait.perform();
                    }
                }
                else
                {
                    if (this._env.IsChanConnected(this._chan.index))
                    {
                        this._error_cnt++;
                        if (this._error_cnt >= 3)
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                            this._call_wait.perform();
                        }
                        else
                        {
                            // A failed playback replays the same message until the third error,
                            // which plays the error prompt.
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 2);
                            this._call_wait.perform();
                        }
                    }
                }
            }
            else if (opAsync == this._call_wait)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    if (this._call_wait._Tag == 0)
                    {
                        this.StartMainMenuAudio();
                    }
                    else if (this._call_wait._Tag == 1)
                    {
                        this.StartErrorAudio();
                    }
                    else if (this._call_wait._Tag == 2)
                    {
                        // _b_new picks the list that _idx refers to. The same flag is passed on,
                        // so the option prompts match that list.
                        if (this._b_new)
                        {
                            StartPlayVoiceMail(this._vms_new[this._idx], this._b_new);
                        }
                        else
                        {
                            StartPlayVoiceMail(this._vms_old[this._idx], this._b_new);
                        }
                    }
                    else if (this._call_wait._Tag == 3)
                    {
                        this.StartVMOpt7Audio();
                    }
                    else if (this._call_wait._Tag == 4)
                    {
                        this.StartVMOpt2Audio();
                    }
                }
            }
            else if (opAsync == this._audio_error)
            {
                if (this._env.IsChanConnected(this._chan.index))
                {
                    this._env.DisconnectCall(this._chan.index, 0, "", "PBX: error in OpVMBAccess 1");
                }
            }
            else if (opAsync == this._audio_op2)
            {
                // only for new vm.
                if (this._b_new)
                {
                    // This prompt is only started for a new message (tag 4), so the _b_new check
                    // holds on this path. Restarting at index 0 picks up the next remaining new
                    // message.
                    if (result == ResultCode.OP_RESULT_SUCCESS)
                    {
                        this._idx = 0;
                        if (this._vms_new.Count > 0)
                        {
                            // start playing vms[0] with push1 = play again, push2= next voice mail.
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                            _call_wait.perform();
                        }
                        else
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                            this._call_wait.perform();
                        }
                    }
                    else
                    {
                        // If the save prompt fails while the call is connected, the main menu is
                        // replayed. This does not count as an error.
                        if (this._env.IsChanConnected(this._chan.index))
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                            this._call_wait.perform();
                        }
                    }
                }
            }
            else if (opAsync == this._audio_op7)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    if (this._b_new)
                    {
                        // After a discard, an _idx at or past the end of the list returns to the
                        // main menu. Otherwise the message now at _idx is played.
                        if (this._idx >= this._vms_new.Count)
                        {
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 0);
                            _call_wait.perform();
                        }
                        else
                        {
                            // start playing vms[idx]
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                            _call_wait.perform();
                        }
                    }
                    else
                    {
                        if (this._idx >= this._vms_old.Count)
                        {
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 0);
                            _call_wait.perform();
                        }
                        else
                        {
                            // start playing vms[idx]
                            _call_wait = new GTOpCallWait(this, _env, this._chan, "", 200, 2);
                            _call_wait.perform();
                        }
                    }
                }
                else
                {
                    // hang up?
                    if (this._env.IsChanConnected(this._chan.index))
                    {
                        // A failed discard prompt counts as an error while the call is connected.
                        // The third error ends the call through the error prompt, and earlier ones
                        // go back to the main menu.
                        this._error_cnt++;
                        if (this._error_cnt >= 3)
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 1);
                            this._call_wait.perform();
                        }
                        else
                        {
                            this._call_wait = new GTOpCallWait(this, this._env, this._chan, "", 200, 0);
                            this._call_wait.perform();
                        }
                    }
                }
            }
        }
    }
}
