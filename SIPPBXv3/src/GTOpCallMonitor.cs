using System;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Supervisor-side monitor of one extension's connected call, steered by DTMF key sequences
    /// from the monitor group. The supervisor channel is this op's own channel; the agent's two
    /// legs are taken out of their direct connection and placed in a spare conference for the life
    /// of the op.
    /// </summary>
    public class GTOpCallMonitor : GTOpAsync
    {
        public SIPPBXMonitorGroup _mg;

        public SIPPBXExten _extn;
        public SIPPBXChan _extn_chan;
        public IntPtr _conf;

        public string _dtmf_str;
        public bool _b_whisper_or_bargin;

        public GTOpCallMonitor(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string extnname, SIPPBXMonitorGroup mg)
            : base(ac, env, pbx_chan, "")
        {
            // Can be null when no extension has this name; beginOp then aborts without touching
            // any channel.
            _extn = env.pbx.getExtensionByName(extnname);
            _conf = IntPtr.Zero;
            _extn_chan = null;

            _dtmf_str = "";
            _mg = mg;
            _b_whisper_or_bargin = false;
        }

        public override void beginOp()
        {
            base.beginOp();

            this.LogoutText(4, "Start perform asyncronized step - GTOpCallMonitor!");

            // Every path that does not reach the timer falls through to the abort below, so no
            // conference is taken unless both call legs exist.
            if (_extn != null)
            {
                // 30 is the extension's connected state; ringing or idle extensions are not
                // monitored.
                if(_extn.InCalling == 30) //Only a connected call can be monitored (InCalling 30 = connected)
                {
                    _extn_chan = getEnv().pbx.getChanByExten(_extn);
                    if (_extn_chan != null)
                    {
                        if (_extn_chan.link_chan != null)
                        {
                            // The direct link is broken before the conference is taken; every exit
                            // path that finds both legs rejoins them.
                            getEnv().Send_DuplexDisconnect(_extn_chan.index, _extn_chan.link_chan.index);

                            _conf = getEnv().pbx.getSpareConf(getEnv());

                            // The legs are added to the conference later, in On_Timer, after a 200
                            // ms delay on the supervisor's channel, not straight away.
                            getEnv().StartTimer(getPBXChan().index, 200);
                            return;
                        }

                    }
                }
            }
            fireDone(GTOpAsync.ResultCode.OP_RESULT_ABORTED, 0);
        }

        /// <summary>
        /// Runs once the delay from beginOp ends. Both agent legs join in mode 1, and the
        /// supervisor joins in mode 2 with a full mask, which is the listen-only setup.
        /// </summary>
        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);

            if (ch == getPBXChan().index)
            {
                if (_extn_chan != null)
                {
                    getEnv().SetChanInConf(_conf, _extn_chan.index, 1);
                    if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 1);
                }

                getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);
                getEnv().SetChanInConf(_conf, getPBXChan().index, 2);

                // DTMF is turned on only after the supervisor is in the conference, so key
                // handling starts from the listen state.
                getEnv().Send_EnableDTMF(getPBXChan().index, 0, "", 0);
            }
        }

        /// <summary>
        /// Supervisor hangs up (result 1): tear down the conference and rejoin the agent legs.
        /// Either agent leg goes idle (result 0): release only the supervisor's part and the
        /// conference, and leave the legs unlinked since the call is ending.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            if (ch == getPBXChan().index)
            {
                if (_extn_chan != null)
                {
                    getEnv().SetChanInConf(_conf, _extn_chan.index, 0);
                    if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 0);
                }

                getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
                // The conference goes back to the pool and the handle is set to zero, so later
                // calls to SetChanInConf get a zero handle.
                getEnv().pbx.retSpareConf(_conf);
                _conf = IntPtr.Zero;

                if (_extn_chan != null && _extn_chan.link_chan != null)
                {
                    getEnv().Send_DuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
                }

                fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 1);
            }
            else
            {
                bool outExtn = false;
                if (_extn_chan != null && ch == _extn_chan.index) outExtn = true;
                if (_extn_chan != null && _extn_chan.link_chan != null && ch == _extn_chan.link_chan.index) outExtn = true;
                if (outExtn)
                {
                    getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
                    getEnv().pbx.retSpareConf(_conf);
                    _conf = IntPtr.Zero;

                    getEnv().Send_DisableDTMF(getPBXChan().index);

                    fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
                }
            }
        }

        /// <summary>
        /// Keys are collected into _dtmf_str, which is cleared once it matches mgKeyWhisper,
        /// mgKeyBargeIn or mgKeyOut, or once it can no longer begin any of them.
        /// </summary>
        public override void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks)
        {
            base.On_RecvDTMFKeyUp(ch, keyValue, ticks);

            if (ch == getPBXChan().index)
            {
                char c1 = Convert.ToChar(keyValue);

                _dtmf_str += c1.ToString();

                // Whisper and barge-in share one flag. Pressing either key while active goes back
                // to listen, even if the other mode was the one active.
                if (_dtmf_str == _mg.mgKeyWhisper)
                {
                    if (_b_whisper_or_bargin == false)
                    {
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 0); //Disable REC and TX first
                        // Mask 1 lets the supervisor's audio reach the conference without hearing
                        // it back (see DoWhisper); a full mask in mode 1 is barge-in, and in mode
                        // 2 it is listen.
                        getEnv().SetChanConfMask(getPBXChan().index, 1);
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 1);
                        _b_whisper_or_bargin = true;
                    }
                    else
                    {
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 0); //Disable REC and TX first
                        getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 2);
                        _b_whisper_or_bargin = false;
                    }
                }
                else if (_dtmf_str == _mg.mgKeyBargeIn)
                {
                    if (_b_whisper_or_bargin == false)
                    {
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 0); //Disable REC and TX first
                        getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 1);
                        _b_whisper_or_bargin = true;
                    }
                    else
                    {
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 0); //Disable REC and TX first
                        getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);
                        getEnv().SetChanInConf(_conf, getPBXChan().index, 2);
                        _b_whisper_or_bargin = false;
                    }
                }
                else if (_dtmf_str == _mg.mgKeyOut)
                {
                    if (_extn_chan != null)
                    {
                        getEnv().SetChanInConf(_conf, _extn_chan.index, 0);
                        if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 0);
                    }
                    getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
                    getEnv().pbx.retSpareConf(_conf);
                    _conf = IntPtr.Zero;

                    getEnv().Send_DisableDTMF(getPBXChan().index);

                    if (_extn_chan != null && _extn_chan.link_chan != null)
                    {
                        // When both legs use the same codec and RTP relay is on, the legs are
                        // rejoined at RTP level; otherwise a media duplex connect is used.
                        if (getEnv().GetChanAudioCodec(_extn_chan.index) == getEnv().GetChanAudioCodec(_extn_chan.link_chan.index)
                            && _env.pbx.sip_set.doRTPRelay == true)
                            getEnv().Send_RTPDuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
                        else
                            getEnv().Send_DuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
                    }

                    fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
                }
                if (_dtmf_str == _mg.mgKeyWhisper || _dtmf_str == _mg.mgKeyBargeIn || _dtmf_str == _mg.mgKeyOut
                    || !(_mg.mgKeyWhisper.StartsWith(_dtmf_str, StringComparison.Ordinal)
                        || _mg.mgKeyBargeIn.StartsWith(_dtmf_str, StringComparison.Ordinal)
                        || _mg.mgKeyOut.StartsWith(_dtmf_str, StringComparison.Ordinal)))
                    _dtmf_str = "";
            }

        }
    }


    /// <summary>
    /// Compound op that starts a GTOpCallMonitorEx for an explicit supervisor/agent pair and keeps
    /// it in _callmonitor, so later commands can be sent to the running monitor through
    /// ProcessMonitorCallCommand.
    /// </summary>
    public class GTOpMonitorCmd : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXExten _extnSupervisor;
        public SIPPBXExten _extnAgent;
        public int _monitorType;

        public GTOpCallMonitorEx _callmonitor;

        public GTOpMonitorCmd(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXExten extnSupervisor, SIPPBXExten extnAgent, int monitorType)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _extnSupervisor = extnSupervisor;
            _extnAgent = extnAgent;
            _monitorType = monitorType;
        }

        public override void start()
        {
            base.start();

            _callmonitor = new GTOpCallMonitorEx(this, _env, _chan, _extnSupervisor, _extnAgent, _monitorType);
            _callmonitor.perform();
        }
    }

    /// <summary>
    /// Command-driven variant of GTOpCallMonitor. The mode comes from _monitorType (0 listen, 1
    /// whisper, 2 barge-in, -1 leave) instead of DTMF, and every change is reported to clients
    /// through the "CallMonitoring" event.
    /// </summary>
    public class GTOpCallMonitorEx : GTOpAsync
    {
        public SIPPBXExten _extn;
        public SIPPBXChan _extn_chan;
        public IntPtr _conf;

        public bool _b_whisper_or_bargin;

        public SIPPBXExten _extnSupervisor;
        public SIPPBXExten _extnAgent;
        public int _monitorType;

        public GTOpCallMonitorEx(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, SIPPBXExten extnSupervisor, SIPPBXExten extnAgent, int monitorType)
            : base(ac, env, pbx_chan, "")
        {
            _extnAgent = _extn = extnAgent;
            _conf = IntPtr.Zero;
            _extn_chan = null;

            _b_whisper_or_bargin = false;

            _extnSupervisor = extnSupervisor;
            _monitorType = monitorType;
        }

        public override void beginOp()
        {
            base.beginOp();

            this.LogoutText(4, "Start perform asyncronized step - GTOpCallMonitorEx!");

            // Unlike GTOpCallMonitor, the agent's connected state is not checked here; only the
            // presence of a channel and a linked leg is required.
            _extn_chan = getEnv().pbx.getChanByExten(_extn);
            if (_extn_chan != null)
            {
                if (_extn_chan.link_chan != null)
                {
                    getEnv().Send_DuplexDisconnect(_extn_chan.index, _extn_chan.link_chan.index);

                    _conf = getEnv().pbx.getSpareConf(getEnv());

                    getEnv().StartTimer(getPBXChan().index, 200);
                    return;
                }
               
            }
            fireDone(GTOpAsync.ResultCode.OP_RESULT_ABORTED, 0);
        }

        /// <summary>
        /// Another supervisor or agent ends the current session first (DoGetOut rejoins the legs
        /// and fires done) and then calls perform() again with the new pair. With the same pair
        /// only the mode changes, and repeating the current mode does nothing apart from a log
        /// line.
        /// </summary>
        public void ProcessMonitorCallCommand(SIPPBXExten supervisorExten, SIPPBXExten normalExten , int monitorType)
        {
            this.LogoutText(4, "Start perform ProcessMonitorCallCommand - GTOpCallMonitorEx! " + supervisorExten.UserName + " " + normalExten.UserName + " " + monitorType.ToString());

            if (supervisorExten != _extnSupervisor || normalExten != _extnAgent)
            {
                this.LogoutText(4, "GTOpCallMonitorEx! Supervisor extension or agent extension is not same with previous value!");

                // Must run while _conf and _extn_chan still belong to the old session, because the
                // fields are overwritten just below.
                DoGetOut();

                _extnAgent = _extn = normalExten;
                _conf = IntPtr.Zero;
                _extn_chan = null;

                _b_whisper_or_bargin = false;

                _extnSupervisor = supervisorExten;
                _monitorType = monitorType;

                perform();
            }
            else
            {
                if (_monitorType != monitorType)
                {
                    _monitorType = monitorType;

                    if (_conf == IntPtr.Zero)
                    {
                        if (_monitorType != -1)
                        {
                            _extn_chan = null;
                            _b_whisper_or_bargin = false;
                            perform();
                        }
                    }
                    else if (_monitorType == 0)
                    {
                        // Unlike the DTMF variant, mode changes go straight to the target mode
                        // rather than toggling.
                        DoListen();
                    }
                    else if (_monitorType == 1)
                    {
                        DoWhisper();
                    }
                    else if (_monitorType == 2)
                    {
                        DoBargeIn();
                    }
                    else if (_monitorType == -1)
                    {
                        DoGetOut();
                    }
                }
                else
                {
                    _env.pbxMain.LogoutText("Already in monitoring status " + _monitorType.ToString());
                }
            }
        }

        public override void On_Timer(int ch)
        {
            base.On_Timer(ch);

            if (ch == getPBXChan().index)
            {
                if (_extn_chan != null)
                {
                    getEnv().SetChanInConf(_conf, _extn_chan.index, 1);
                    if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 1);
                }

                // Applies the requested mode as soon as the legs join. A mode of -1 leaves
                // straight away and rejoins the agent legs.
                if (_monitorType == 0)
                {
                    DoListen();
                }
                else if (_monitorType == 1)
                {
                    DoWhisper();
                }
                else if (_monitorType == 2)
                {
                    DoBargeIn();
                }
                else if (_monitorType == -1)
                {
                    DoGetOut();
                }
            }
        }

        public void SendServerEventToClient(string extenSupervisor, string extenAgent, int monitorType)
        {
            string eventStr = "";
            // Event payload is "supervisor|agent|type", e.g. "201|105|2" for barge-in.
            eventStr = eventStr + extenSupervisor + "|" + extenAgent + "|" + monitorType.ToString();
            _env.pbx.manager.SendEvent("CallMonitoring", eventStr);
        }

        //Supervisor type
        public void DoListen()
        {
            getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
            getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);
            getEnv().SetChanInConf(_conf, getPBXChan().index, 2);

            SendServerEventToClient(_extnSupervisor.UserName, _extnAgent.UserName, 0);
        }
        public void DoWhisper()
        {
            getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
            getEnv().SetChanConfMask(getPBXChan().index, 1); //Disable rec but allow TX
            getEnv().SetChanInConf(_conf, getPBXChan().index, 1);
            _b_whisper_or_bargin = true;
            SendServerEventToClient(_extnSupervisor.UserName, _extnAgent.UserName, 1);
        }
        public void DoBargeIn()
        {
            getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
            getEnv().SetChanConfMask(getPBXChan().index, 0xffffffff);//Enable rec and tx
            getEnv().SetChanInConf(_conf, getPBXChan().index, 1);
            _b_whisper_or_bargin = true;
            SendServerEventToClient(_extnSupervisor.UserName, _extnAgent.UserName, 2);
        }
        /// <summary>
        /// Ends the session: clears all conference membership, returns the conference, rejoins the
        /// legs (RTP-level when codecs match and relay is on), notifies clients with -1 and fires
        /// success 0.
        /// </summary>
        public void DoGetOut()
        {
            if (_extn_chan != null)
            {
                getEnv().SetChanInConf(_conf, _extn_chan.index, 0);
                if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 0);
            }
            getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
            getEnv().pbx.retSpareConf(_conf);
            _conf = IntPtr.Zero;

            if (_extn_chan != null && _extn_chan.link_chan != null)
            {
                if (getEnv().GetChanAudioCodec(_extn_chan.index) == getEnv().GetChanAudioCodec(_extn_chan.link_chan.index)
                    && _env.pbx.sip_set.doRTPRelay == true)
                    getEnv().Send_RTPDuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
                else
                    getEnv().Send_DuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
            }

            SendServerEventToClient(_extnSupervisor.UserName, _extnAgent.UserName, -1);

            fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0); 
        }

        /// <summary>
        /// Same teardown rules as GTOpCallMonitor.On_RecvIdle, except that DTMF is not disabled
        /// here because this variant never enables it.
        /// </summary>
        public override void On_RecvIdle(int ch, int code, string desc)
        {
            base.On_RecvIdle(ch, code, desc);

            if (ch == getPBXChan().index)
            {
                if (_extn_chan != null)
                {
                    getEnv().SetChanInConf(_conf, _extn_chan.index, 0);
                    if (_extn_chan.link_chan != null) getEnv().SetChanInConf(_conf, _extn_chan.link_chan.index, 0);
                }

                getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
                getEnv().pbx.retSpareConf(_conf);
                _conf = IntPtr.Zero;

                if (_extn_chan != null && _extn_chan.link_chan != null)
                {
                    getEnv().Send_DuplexConnect(_extn_chan.index, _extn_chan.link_chan.index);
                }

                fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 1);
            }
            else
            {
                bool outExtn = false;
                if (_extn_chan != null && ch == _extn_chan.index) outExtn = true;
                if (_extn_chan != null && _extn_chan.link_chan != null && ch == _extn_chan.link_chan.index) outExtn = true;
                if (outExtn)
                {
                    getEnv().SetChanInConf(_conf, getPBXChan().index, 0);
                    getEnv().pbx.retSpareConf(_conf);
                    _conf = IntPtr.Zero;

                    fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
                }
            }
        }
    }

}
