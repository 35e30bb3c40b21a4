using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Agent log-in (agent_login_number) or log-out (agent_logout_number) by phone at the calling
    /// extension. The caller keys the agent code, the agent's password and, when there are queues
    /// to choose from, the digits of the hunt group's name (only '#' for none); each entry ends
    /// with '#' or when it matches. Log-in joins on-call groups; log-out leaves the given group,
    /// or all of them, and only an agent logged in at this extension can log out here. The call
    /// hears the ok or failed prompt and is hung up.
    /// </summary>
    public class GTOpACDAgentLog : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXExten _extn;
        public bool _login;
        public SIPPBXAgent _agent;

        public GTOpAudioPlayEx _audio_code;
        public GTOpAudioPlayEx _audio_password;
        public GTOpAudioPlayEx _audio_group;
        public GTOpAudioPlay _audio_result;

        public GTOpACDAgentLog(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, bool login)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _extn = pbxChan.link_exten;
            _login = login;
            _agent = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpACDAgentLog::start()########################====>>");

            List<string> codes = new List<string>();
            foreach (SIPPBXAgent agent in _pbx.sip_agents)
                codes.Add(agent.Code);
            _audio_code = Ask(_pbx.acd_agent_prompt1, codes);
        }

        /// <summary>
        /// Plays the prompt and collects one entry that ends with '#', 15 s without a key, or a
        /// match with one of the options.
        /// </summary>
        public GTOpAudioPlayEx Ask(string prompt, List<string> options)
        {
            List<string> audio_files = new List<string>();
            audio_files.Add(prompt);
            int max_len = 0;
            foreach (string s in options)
                max_len = System.Math.Max(max_len, s.Length);
            _chan.DTMFBuf = "";
            GTOpAudioPlayEx op = new GTOpAudioPlayEx(this, _env, _chan, _chan.DTMFBuf, audio_files, options, max_len, "#", 15000, _pbx.pbx_sys_set.bStopPlayingForFirstDTMFkey);
            op.perform();
            return op;
        }

        public void Finish(bool ok)
        {
            List<string> audio_files = new List<string>();
            if (_login)
                audio_files.Add(ok ? _pbx.acd_agent_prompt3 : _pbx.acd_agent_prompt4);
            else
                audio_files.Add(ok ? _pbx.acd_agent_prompt5 : _pbx.acd_agent_prompt6);
            _audio_result = new GTOpAudioPlay(this, _env, _chan, "", audio_files, null, 0, "", 0);
            _audio_result.perform();
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (!_env.IsChanConnected(_chan.index))
                return;
            if (opAsync == _audio_result)
            {
                _env.DisconnectCall(_chan.index, 0, "", "PBX: agent log done");
                return;
            }

            string dtmf = ((GTOpAudioPlayEx)opAsync).getDTMFStr().TrimEnd('#');
            if (opAsync == _audio_code)
            {
                _agent = _pbx.getAgentByCode(dtmf);
                if (_agent == null || (!_login && _agent.AtExten != _extn))
                {
                    Finish(false);
                    return;
                }
                List<string> password = new List<string>();
                password.Add(_agent.Password);
                _audio_password = Ask(_pbx.acd_agent_prompt2, password);
            }
            else if (opAsync == _audio_password)
            {
                if (dtmf != _agent.Password)
                {
                    Finish(false);
                    return;
                }
                // Log-in offers the on-call groups, log-out the groups the agent is in.
                List<string> groups = new List<string>();
                foreach (SIPPBXACDHuntGroup acd in _pbx.sip_huntgroups)
                {
                    if (_login ? acd.agentType == (int)ACD_AGENT_TYPE.ACD_AGENT_ONCALL : _agent.LoggedInACD.Contains(acd.hgName))
                        groups.Add(_pbx.getACDDigitName(acd));
                }
                if (groups.Count == 0)
                {
                    Finish(Log(null));
                    return;
                }
                groups.Add("");
                _audio_group = Ask(_login ? _pbx.acd_agent_prompt7 : _pbx.acd_agent_prompt8, groups);
            }
            else if (opAsync == _audio_group)
            {
                SIPPBXACDHuntGroup acd = dtmf.Length > 0 ? _pbx.getACDByDigit(dtmf) : null;
                Finish((dtmf.Length == 0 || acd != null) && Log(acd));
            }
        }

        public bool Log(SIPPBXACDHuntGroup acd)
        {
            if (_login)
                return _pbx.AgentLogin(_agent, _extn, _env, "", "", "", acd);
            return _pbx.AgentLogout(_agent, _extn, _env, "", "", "", acd);
        }
    }
}
