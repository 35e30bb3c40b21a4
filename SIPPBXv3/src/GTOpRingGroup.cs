/*
 * Connects a caller to one member of a ring group, falling back to a voicemail box. start
 * optionally plays music on hold to a connected caller and runs GTOpRingGroupDial. done then
 * reacts to whichever child finished. After a successful dial with a leg left, it answers a caller
 * that is still offering and then runs GTOpCallConnect with the first leg. A failed dial or
 * connect hands the channel to a GTOpVMB, or disconnects the caller when the group has no mailbox.
 */
using GTAPIASM;


namespace SIPPBXv3
{
	public class GTOpRingGroup : GTOpAsyncCompound
	{
        public GTSIPPBXEnv _env;    
        public SIPPBX     _pbx;
        public SIPPBXRingGroup _rg;
        public SIPPBXChan _chan;
        public string _moh_dir;

        //local async operations
        public GTOpRingGroupDial op_ringgroup_dial;
        public GTOpCallConnect op_call_connect;
        public GTOpAnswerCall op_answercall;

        public GTOpRingGroup(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXRingGroup rg, string moh_dir)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _rg   = rg;
            _moh_dir = moh_dir;

			op_ringgroup_dial = null;
			op_call_connect  = null;
			op_answercall    = null;
        }

		public override void start()
		{
			base.start();
            _env.LOG_Trace((int)GTAPI_LOG.GTAPI_LOG_STATE, "GTOpRingGroup::start()########################====>>"); 

			if (_rg.playMOH && _env.IsChanConnected(_chan.index))
			{
				_env.Send_StartMusicOnHold(_chan.index, _rg.mohDir, _pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);
			}

			//call ring group dialing op
			op_ringgroup_dial = new GTOpRingGroupDial(this, _env, _chan, _chan.DTMFBuf, _rg, 30);  //dail each extension for 30 seconds if ringing
			op_ringgroup_dial.perform();
		}

		public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
		{
			base.done(opAsync, result, hwStatus);

			if (opAsync == op_answercall)
			{
				//answer current call result
				if (result == ResultCode.OP_RESULT_SUCCESS)
				{
					// This is reached only after the caller was answered. trans_chans[0] is taken
					// as the answered leg; GTOpRingGroupDial.beginOp adds at most one entry per
					// run. If answering failed, that leg is disconnected and nothing else runs.
					op_call_connect = new GTOpCallConnect(this, _env, _chan, op_ringgroup_dial.trans_chans[0],null);
					op_call_connect.perform();
				}
				else
				{
					_env.DisconnectCall(op_ringgroup_dial.trans_chans[0].index, 0, "", "PBX: ringgroup caller disconnected unexpected.");
				}
			}
			else if (opAsync == op_ringgroup_dial)
			{
				//stop music on hold
				if (_rg.playMOH && _env.IsChanConnected(_chan.index))
				{
					_env.Send_StopMusicOnHold(_chan.index);
				}				

				// A SUCCESS with an empty list comes from the caller hanging up, which clears
				// trans_chans. It therefore falls into the mailbox-or-disconnect branch, just like
				// a failure.
				if (result == ResultCode.OP_RESULT_SUCCESS && op_ringgroup_dial.trans_chans.Count > 0)
				{
					if (_env.GetChannel(_chan.index).ch_status ==  GTAPI_CHANNEL_STATE.CH_S_OFFERING)
					{
						op_answercall = new GTOpAnswerCall(this, _env, _chan);
						op_answercall.perform();
					}
					else
					{
						op_call_connect = new GTOpCallConnect(this, _env, _chan, op_ringgroup_dial.trans_chans[0],null);
						op_call_connect.perform();
					}				
				}
				else
				{
					if (_rg.vmb != null)
					{
						// A caller still ringing is answered so that it hears the mailbox.
						if (_env.GetChannel(_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_OFFERING)
							_env.Send_Answer(_chan.index);
						// Replacing async_op_compound hands the caller's channel to the voicemail
						// op, which is started at once.
						_chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, _rg.vmb);
						_chan.async_op_compound.start();
					}
					else
					{
						_env.DisconnectCall(_chan.index, 0, "", "PBX: _rg.vmb ringgroup vmb is null in OpRingGroup");
					}
				}
			}
			else if (opAsync == op_call_connect)
			{
				if (result != ResultCode.OP_RESULT_SUCCESS)
				{
					if (_rg.vmb != null)
					{
						_chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, _rg.vmb);
						_chan.async_op_compound.start();
					}
					else
					{
						_env.DisconnectCall(_chan.index, 0, "", "PBX: _rg.vmb ringgroup vmb is null in OpRingGroup 1");
					}	
				}
			}
		}
	}
}
