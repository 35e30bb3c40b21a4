using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// Consulted transfer of a trunk call to a number at the same trunk peer. The trunk party
    /// (_chan) is put on hold while the transferring extension (_trans_chan) calls the number on a
    /// new leg (_chan2). When the extension hangs up after the number answered, the new leg is
    /// held too, the trunk party is referred to the number in place of that leg, and
    /// GTOpCallTransConsultTrunkCallRelease waits for the peer to release both legs. When the
    /// number does not answer, or hangs up first, the two parties are joined again.
    /// </summary>
    public class GTOpCallTransConsultTrunk : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXChan _trans_chan;
        public SIPPBXChan _chan2;
        public string _trunk_num;
        public string _dest;
        public GTOpCallTransfer _op_call_transfer;
        public GTOpCallTransConsultTrunkCallHold _op_hold;
        public GTOpCallTransConsultTrunkCallRelease _op_release;
        public GTOpCallConnect _op_call_connect;

        public GTOpCallTransConsultTrunk(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan transChan, string trunk_num)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _trans_chan = transChan;
            _trunk_num = trunk_num;
            _chan2 = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpCallTransConsultTrunk::start()########################====>>");

            // The number is reached at the trunk peer's host and port, found as for a trunk blind
            // transfer: from the far side's address, or from the INVITE source when that has no
            // valid IP.
            GTAPIChan pchan = _env.GetChannel(_chan.index);
            string peer = pchan.originate ? pchan.callee_num : pchan.caller_num;
            string sIP = GTAPIEnv.GetSIPAddressInfo(2, peer);
            string sPort = GTAPIEnv.GetSIPAddressInfo(3, peer);
            if (!pchan.originate && !SIPPBXWinUtil.IsValidIPAddress(sIP))
            {
                sIP = _chan.sFromIP;
                sPort = (_chan.nFromPort != 5060 && _chan.nFromPort != 0) ? _chan.nFromPort.ToString() : "";
            }
            _dest = "<sip:" + _trunk_num + "@" + sIP + (sPort.Length > 0 ? ":" + sPort : "") + ">";

            _chan2 = _pbx.SeizeChannelForOutbound(_env);
            if (_chan2 == null)
            {
                _env.LogoutText("GTOpCallTransConsultTrunk::start SeizeChannelForOutbound return null. No enough outbound channel for calling!");
                Reconnect(_trans_chan);
                return;
            }
            _env.Send_DuplexDisconnect(_chan.index, _trans_chan.index);
            _env.Send_Hold(_chan.index);
            _chan.transferred = true;
            _chan2.transferred = true;
            _chan2.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, null);
            // The consult call is driven from the transferring extension, which stays up when the
            // number hangs up; the trunk party is watched while it waits.
            _op_call_transfer = new GTOpCallTransfer(this, _env, _trans_chan, _trans_chan.DTMFBuf, _chan2, _dest,
                SIPPBXWinUtil.BuildCallerID(_env.GetChannel(_trans_chan.index), ""), 0, null);
            _op_call_transfer.disc_trans_chan = false;
            _op_call_transfer.monitor_chan = _chan;
            _op_call_transfer.perform();
        }

        /// <summary>
        /// Joins the trunk party with chan, taking it off hold first; with nothing left to join,
        /// whichever leg is still up is hung up.
        /// </summary>
        public void Reconnect(SIPPBXChan chan)
        {
            if (_env.GetChannel(_chan.index).ch_status == GTAPI_CHANNEL_STATE.CH_S_HELD_LOCAL)
                _env.Send_Hold(_chan.index);
            if (chan != null && _env.IsChanConnected(_chan.index) && _env.IsChanConnected(chan.index))
            {
                _op_call_connect = new GTOpCallConnect(this, _env, _chan, chan, null);
                _op_call_connect.perform();
                return;
            }
            foreach (SIPPBXChan c in new SIPPBXChan[] { _chan, _trans_chan, _chan2 })
            {
                if (c != null && _env.IsChanConnected(c.index))
                    _env.DisconnectCall(c.index, 0, "", "PBX: trunk consult transfer ended");
            }
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync == _op_call_transfer)
            {
                if (_env.IsChanConnected(_trans_chan.index))
                {
                    // The number did not answer or hung up: back to the original call.
                    Reconnect(_trans_chan);
                }
                else if (_op_call_transfer.trans_succeed && _env.IsChanConnected(_chan.index) && _env.IsChanConnected(_chan2.index))
                {
                    _op_hold = new GTOpCallTransConsultTrunkCallHold(this, _env, _chan2, "", _chan);
                    _op_hold.perform();
                }
                else
                {
                    Reconnect(null);
                }
            }
            else if (opAsync == _op_hold)
            {
                if (result == ResultCode.OP_RESULT_SUCCESS)
                {
                    _env.Send_TransferEx(_chan.index, _dest, _chan2.index);
                    _op_release = new GTOpCallTransConsultTrunkCallRelease(this, _env, _chan, "", _chan2);
                    _op_release.perform();
                }
                else
                {
                    // The peer refused the hold, so the PBX joins the two itself.
                    Reconnect(_chan2);
                }
            }
        }
    }
}
