using System;
using System.Collections.Generic;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Queues a call in an ACD hunt group and hands it to a free agent. The call waits in
    /// _acd.calls (at the front when set_front), hears its queue position when promptQueuePosition
    /// is set and the group's music when playMOH is set, and can press vmbDTMF for the group's
    /// mailbox or dpDTMF for its dial plan. The head of the queue checks for a free agent every
    /// POLL_MS; after waitTimeout seconds (0 = no limit) the call goes to the dial plan named by
    /// waitTimeoutTo. A chosen agent is rung through GTOpACDCallTransfer; when the agent does not
    /// answer, the call returns to the front of the queue and the next check hunts on. The
    /// channel's acd_* fields carry the queue data for the ACD CDR.
    /// </summary>
    public class GTOpACD : GTOpAsyncCompound
    {
        public const int POLL_MS = 1000;

        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXACDHuntGroup _acd;
        public string _moh_dir;
        public bool _set_front;

        public GTOpAnswerCall _op_answer_call;
        public GTOpAudioPlay _op_position;
        public GTOpDTMFDetect _op_wait;
        public GTOpACDCallTransfer _op_call_transfer;
        // agents rung in this hunt that did not answer; they are tried again when no one else is free
        public List<SIPPBXExten> _tried;

        public GTOpACD(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXACDHuntGroup acd, string moh_dir, bool set_front)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _acd = acd;
            _moh_dir = moh_dir;
            _set_front = set_front;
            _tried = new List<SIPPBXExten>();
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpACD::start()########################====>>");

            _chan.acd_queue = _acd;
            _chan.acd_cdr_saved = false;
            _chan.call_reached_agent = false;
            _chan.acd_to_extn = null;
            _chan.in_queue_time = _chan.out_queue_time = DateTime.Now;
            // A call still ringing is answered before it waits in the queue.
            if (_env.GetChannel(_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING)
            {
                _op_answer_call = new GTOpAnswerCall(this, _env, _chan);
                _op_answer_call.perform();
                return;
            }
            EnterQueue();
        }

        public void EnterQueue()
        {
            if (_set_front)
                _acd.calls.Insert(0, this);
            else
                _acd.calls.Add(this);
            if (_acd.promptQueuePosition)
            {
                List<string> audio_files = new List<string>();
                audio_files.Add(_pbx.acd_agent_prompt9);
                SIPPBXWinUtil.AddNumberToVoiceList(_pbx, audio_files, _acd.calls.IndexOf(this) + 1);
                _op_position = new GTOpAudioPlay(this, _env, _chan, "", audio_files, null, 0, "", 0);
                _op_position.perform();
                return;
            }
            StartMOH();
            Next();
        }

        public void StartMOH()
        {
            if (_acd.playMOH)
                _env.Send_StartMusicOnHold(_chan.index, _acd.mohDir.Length > 0 ? _acd.mohDir : _moh_dir, _pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);
        }

        /// <summary>
        /// Takes the call out of the queue. The time it left is kept only when it was queued.
        /// </summary>
        public void LeaveQueue()
        {
            if (_acd.calls.Remove(this))
                _chan.out_queue_time = DateTime.Now;
            if (_acd.playMOH && _env.IsChanConnected(_chan.index))
                _env.Send_StopMusicOnHold(_chan.index);
        }

        /// <summary>
        /// Rings a free agent when this call heads the queue, otherwise waits for the next check.
        /// </summary>
        public void Next()
        {
            if (_acd.calls.IndexOf(this) == 0)
            {
                SIPPBXExten extn = PickAgent();
                if (extn == null && _tried.Count > 0)
                {
                    _tried.Clear();
                    extn = PickAgent();
                }
                SIPPBXChan agent_chan = extn != null ? _pbx.SeizeChannelForOutbound(_env) : null;
                if (agent_chan != null)
                {
                    _acd.calls.Remove(this);
                    _tried.Add(extn);
                    agent_chan.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
                    _pbx.SetExtenCallingState(extn, _env, SIPPBXState.OfferingCall);
                    _chan.acd_to_extn = extn;
                    _chan.out_queue_time = DateTime.Now;

                    GTAPIChan api_chan = _env.GetChannel(_chan.index);
                    string caller = SIPPBXWinUtil.BuildCallerID(api_chan, _acd.bUseGroupName ? _acd.hgName : "");
                    string callee = SIPPBXWinUtil.BuildCalleeID(api_chan, extn, _chan);
                    _op_call_transfer = new GTOpACDCallTransfer(this, _env, _chan, _chan.DTMFBuf, agent_chan, callee, caller, extn.RingTimeoutSec, _acd, null);
                    _op_call_transfer.perform();
                    return;
                }
            }
            Wait();
        }

        public void Wait()
        {
            _op_wait = GTOpCallPark.NewWaitOp(this, _env, _chan, _acd.vmb != null ? _acd.vmbDTMF : "", _acd.dpName.Length > 0 ? _acd.dpDTMF : "", POLL_MS);
            _op_wait.perform();
        }

        /// <summary>
        /// The agents' extensions in list order: for agentType 0 the entries of agents are
        /// extensions, for 1 they are agent codes, and on-call groups take the agents logged in to
        /// them by phone. A free one is registered, idle, not paused and not yet tried; hgType
        /// picks among them: 0 the first, 1 the next after circularCursor, 2 the longest idle, 3
        /// the highest skill level.
        /// </summary>
        public SIPPBXExten PickAgent()
        {
            List<SIPPBXExten> extns = new List<SIPPBXExten>();
            if (_acd.agentType == (int)ACD_AGENT_TYPE.ACD_AGENT_ONCALL)
            {
                foreach (SIPPBXAgent agent in _pbx.sip_agents)
                {
                    if (agent.LoggedInACD.Contains(_acd.hgName))
                        extns.Add(agent.AtExten);
                }
            }
            else
            {
                foreach (string name in _acd.agents)
                {
                    SIPPBXAgent agent = _pbx.getAgentByCode(name);
                    extns.Add(_acd.agentType == 0 ? _pbx.getExtensionByName(name) : (agent != null ? agent.AtExten : null));
                }
            }

            SIPPBXExten best = null;
            for (int k = 0; k < extns.Count; k++)
            {
                int i = _acd.hgType == (int)ACD_HUNT_TYPE.ACD_HG_CIRCULAR ? (_acd.circularCursor + k) % extns.Count : k;
                SIPPBXExten e = extns[i];
                if (e == null || !e.IsRegistered() || e.InCalling != SIPPBXState.NotInCall || (e.Agent != null && e.Agent.Paused) || _tried.Contains(e))
                    continue;
                if (_acd.hgType == (int)ACD_HUNT_TYPE.ACD_HG_CIRCULAR)
                {
                    _acd.circularCursor = (i + 1) % extns.Count;
                    return e;
                }
                if (best == null
                    || (_acd.hgType == (int)ACD_HUNT_TYPE.ACD_HG_MOST_IDLE && e.IdleStartTime < best.IdleStartTime)
                    || (_acd.hgType == (int)ACD_HUNT_TYPE.ACD_HG_MOST_SKILL && SkillOf(e) > SkillOf(best)))
                    best = e;
            }
            return best;
        }

        private static int SkillOf(SIPPBXExten e)
        {
            return e.Agent != null ? e.Agent.SkillLevel : 0;
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (!_env.IsChanConnected(_chan.index))
            {
                // The caller hung up.
                LeaveQueue();
                return;
            }
            if (opAsync == _op_answer_call)
            {
                EnterQueue();
            }
            else if (opAsync == _op_position)
            {
                StartMOH();
                Next();
            }
            else if (opAsync == _op_call_transfer)
            {
                // An agent that did not answer sends the call back to the front of the queue,
                // where the next check hunts on.
                if (!_op_call_transfer.trans_succeed)
                {
                    _chan.acd_to_extn = null;
                    _chan.out_queue_time = _chan.in_queue_time;
                    _acd.calls.Insert(0, this);
                    Wait();
                }
            }
            else if (opAsync == _op_wait)
            {
                string dtmf = _op_wait.getDTMFStr();
                if (result == ResultCode.OP_RESULT_SUCCESS && _acd.vmb != null && dtmf == _acd.vmbDTMF)
                {
                    LeaveQueue();
                    _chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, _acd.vmb);
                    _chan.async_op_compound.start();
                }
                else if (result == ResultCode.OP_RESULT_SUCCESS && _acd.dpName.Length > 0 && dtmf == _acd.dpDTMF)
                {
                    LeaveQueue();
                    GTOpCallPark.ToDialPlan(_env, _chan, _acd.dpName);
                }
                else if (_acd.waitTimeout > 0 && (DateTime.Now - _chan.in_queue_time).TotalSeconds >= _acd.waitTimeout)
                {
                    LeaveQueue();
                    GTOpCallPark.ToDialPlan(_env, _chan, _acd.waitTimeoutTo);
                }
                else
                {
                    Next();
                }
            }
        }
    }
}
