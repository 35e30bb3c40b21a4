using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// Holds a parked call in its slot until an extension calls the slot number (GTSIPPBXEnv then
    /// bridges the two and drops this op). Meanwhile the caller hears the slot's music when
    /// playMOH is set, can press vmbDTMF for the slot's mailbox or dpDTMF for its dial plan, and
    /// after waitTimeout seconds (0 = no limit) is sent to the dial plan named by waitTimeoutTo.
    /// </summary>
    public class GTOpCallPark : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXParkingSlot _ps;
        public GTOpDTMFDetect _op_wait;

        public GTOpCallPark(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXParkingSlot ps)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _ps = ps;
            _op_wait = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpCallPark::start()########################====>>");

            if (!_env.IsChanConnected(_chan.index))
                return;
            _chan.link_chan = null;
            if (_ps.playMOH)
            {
                _env.Send_StartMusicOnHold(_chan.index, _ps.mohDir.Length > 0 ? _ps.mohDir : _pbx.moh_dir, _pbx.pbx_sys_set.bRandomPlayMOH ? 1 : 0, 0);
            }
            Wait();
        }

        public void Wait()
        {
            _op_wait = NewWaitOp(this, _env, _chan, _ps.vmb != null ? _ps.vmbDTMF : "", _ps.dpName.Length > 0 ? _ps.dpDTMF : "", _ps.waitTimeout * 1000);
            _op_wait.perform();
        }

        /// <summary>
        /// The wait of a parked or queued call: keys that pick one of the two codes end it with
        /// success, and ms milliseconds without a key end it with a timeout (0 = no limit).
        /// </summary>
        public static GTOpDTMFDetect NewWaitOp(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan chan, string dtmf1, string dtmf2, int ms)
        {
            List<string> options = new List<string>();
            if (dtmf1.Length > 0)
                options.Add(dtmf1);
            if (dtmf2.Length > 0)
                options.Add(dtmf2);
            return new GTOpDTMFDetect(ac, env, chan, "", options, System.Math.Max(dtmf1.Length, dtmf2.Length), "", ms);
        }

        /// <summary>
        /// Sends a waiting call to the dial plan named plan_name, or hangs it up when there is none.
        /// </summary>
        public static void ToDialPlan(GTSIPPBXEnv env, SIPPBXChan chan, string plan_name)
        {
            SIPPBXDialPlan dp = env.pbx.getDialPlanByPlanName(plan_name);
            if (dp == null)
            {
                env.DisconnectCall(chan.index, 0, "", "PBX: dialplan " + plan_name + " is not found for the waiting call");
                return;
            }
            chan.dp = dp;
            env.DoDialPlan(chan.index, chan, null, null);
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync != _op_wait || !_env.IsChanConnected(_chan.index) || _ps.pbxChan != _chan)
                return;

            string dtmf = _op_wait.getDTMFStr();
            bool toVMB = result == ResultCode.OP_RESULT_SUCCESS && _ps.vmb != null && dtmf == _ps.vmbDTMF;
            bool toDP = result == ResultCode.OP_RESULT_SUCCESS && _ps.dpName.Length > 0 && dtmf == _ps.dpDTMF;
            if (!toVMB && !toDP && result != ResultCode.OP_RESULT_TIMEOUT)
            {
                // Other keys: the call stays parked.
                Wait();
                return;
            }
            // The call leaves the slot.
            _ps.pbxChan = null;
            if (_ps.playMOH)
            {
                _env.Send_StopMusicOnHold(_chan.index);
            }
            if (toVMB)
            {
                _chan.async_op_compound = new GTOpVMB(_pbx, _env, _chan, _ps.vmb);
                _chan.async_op_compound.start();
            }
            else
            {
                ToDialPlan(_env, _chan, toDP ? _ps.dpName : _ps.waitTimeoutTo);
            }
        }
    }
}
