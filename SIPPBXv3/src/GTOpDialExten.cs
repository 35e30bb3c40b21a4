/*
 * Routes a call on one PBX channel to a target extension, falling back to voicemail forwarding
 * when the call cannot be placed. start picks the route: a virtual extension's SIP address, a
 * virtual extension resolved by the PBX, or a registered extension. transferCall seizes an
 * outbound channel and runs a GTOpCallTransfer child. done reacts when a child op completes: a
 * failed transfer falls back to toVMB, and a successful one disconnects this channel. toVMB
 * answers an offering call first, and done forwards it once that answer succeeds.
 */
using System;
using System.Timers;
using GTAPIASM;

namespace SIPPBXv3
{
  class GTOpDialExten : GTOpAsyncCompound
  {
    public GTSIPPBXEnv _env = null;
    public SIPPBX _pbx = null;
    public SIPPBXDialPlan _dp = null;
    public SIPPBXChan _chan = null;
    /// <summary>
    /// The most recently started child ops; done compares against them to know which child
    /// finished. Both are null until created.
    /// </summary>
    public GTOpCallTransfer _op_call_transfer = null;
    public GTOpAnswerCall _op_answer_call = null;
    public SIPPBXExten _exten = null;

    public GTOpDialExten(SIPPBX pbx, GTSIPPBXEnv env, 
      SIPPBXChan pbxChan, SIPPBXDialPlan dp, SIPPBXExten extn) 
    {
      _pbx  = pbx;
      _env  = env;
      _chan = pbxChan;
      _dp   = dp;
      _exten = extn;

      _op_call_transfer = null;
      _op_answer_call = null;
    }

    public override void start()
    {
      base.start();

      _env.LOG_Trace(4, "GTOpDialExten::start()########################====>>");

      // The API channel of the incoming call supplies the caller ID and the called number.
      GTAPIChan peer = _env.GetChannel(_chan.index);
      SIPPBXExten extn = _exten;

      String from_header_uri = SIPPBXWinUtil.BuildCallerID(peer, "");
      GTAPIEnv.GetSIPAddressInfo(1, from_header_uri);
      String ext_callee_num = GTAPIEnv.GetSIPAddressInfo(1, peer.callee_num);

      if (extn != null)
      {
        if (extn.IsVirtualExten())
        { // virtual extension num, transer to external customer's call center
          // A destination containing '.' or '@' is used as a direct SIP address. Each '*' is
          // replaced by the called number, so "*@x" becomes "100@x" for number 100. The address is
          // wrapped in <sip:...> unless it already contains "sip:".
          if (extn.VirtualExtenDestAddr.Contains(".") || extn.VirtualExtenDestAddr.Contains("@"))
          {
            String dest_addr = extn.VirtualExtenDestAddr.Replace("*", ext_callee_num);

            if (dest_addr.Contains("sip:"))
            {
              if (!transferCall(dest_addr, from_header_uri, extn, null))
              {
                toVMB(extn);
              }
            }
            else if (!transferCall("<sip:" + dest_addr + ">", from_header_uri, extn, null))
            {
              toVMB(extn);
            }
          }
          else
          {
            // Otherwise the PBX resolves the virtual extension into callee, caller, extension and
            // account; a null result goes to voicemail.
            SIPPBXVirExtenTransferWrap transfer_wrap = _env.pbx.transferCallToVirtualExtension(_env, extn, _chan, from_header_uri, ext_callee_num);
            if (transfer_wrap != null)
            {
              if (!transferCall(transfer_wrap.callee, transfer_wrap.caller, transfer_wrap.extn, transfer_wrap.acct))
              {
                toVMB(extn);
              }
            }
            else
            {
              toVMB(extn);
            }
          }
        }
        else if (extn.IsRegistered())
        { // PBX logic inside extension(call to other extension number), Registerred extension
          // The extension is dialled only when it is idle or allows multiple calls; a busy
          // extension goes straight to voicemail.
          if (extn.InCalling == SIPPBXState.NotInCall || extn.bMultipleCalls == true)
          { // extension is not In Calling
            String full_header_uri = SIPPBXWinUtil.BuildCalleeID(peer, extn, _chan);
            if (!transferCall(full_header_uri, from_header_uri, extn, null))
            {
              toVMB(extn);
            }
          }
          else
          {
            toVMB(extn);
          }
        }
        else
        {
          toVMB(extn);
        }
      }
    }

    public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
    {
      base.done(opAsync, result, hwStatus);

      // If the channel is still connected but parked, nothing more is done. Otherwise a failed
      // transfer goes to voicemail and a successful one disconnects this leg; a disconnected
      // channel follows the same decision without the parking check.
      if (opAsync == _op_call_transfer)
      {
        if (_env.IsChanConnected(_chan.index))
        {
          if (_pbx.IsPBXChanInParkingSlot(_chan) == null)
          {
            if (_op_call_transfer.trans_succeed == false)
            {
              if (_exten != null)
                toVMB(_exten);
            }
            else
            {
              _env.DisconnectCall(_chan.index, 0, "", "PBX: succeed in done of OpDialExten 1");
            }
          }
        }
        else
        {
          if (_op_call_transfer.trans_succeed == false)
          {
            if(_exten != null)
              toVMB(_exten);
          }
          else
          {
            _env.DisconnectCall(_chan.index, 0, "", "PBX: succeed in done of OpDialExten");
          }
        }
      }
      else if (opAsync == _op_answer_call)
      {
        // Only a successful answer is followed up: the call is forwarded for the extension, or
        // dropped if there is no extension.
        if (result == ResultCode.OP_RESULT_SUCCESS)
        {
          if (_exten != null)
            SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, _exten);
          else
            _env.DisconnectCall(_chan.index, 0, "", "PBX: _exten is null in done of OpDialExten");
        }
      }
    }

    public Boolean transferCall(String callee, String caller, SIPPBXExten extn, SIPAccount acct)
    {
      // Returns false when no outbound channel is free, and every caller then falls back to toVMB.
      SIPPBXChan peerPBXChan = _pbx.SeizeChannelForOutbound(_env);
      if (peerPBXChan == null)
      {
        _env.LogoutText("GTOpDialExten::transferCall SeizeChannelForOutbound return null. "
          + "No enough outbound channel for calling!");
        return false;
      }

      // The outbound leg takes the inbound call id and direction and is linked to the extension.
      peerPBXChan.ResetAll(_chan.unique_call_id, _chan.call_dir, _pbx, extn);
      peerPBXChan.link_exten = extn;

      // The extension is marked as offering only when its ring timeout is zero or more.
      if (extn != null && extn.RingTimeoutSec >= 0)
      {
        _pbx.SetExtenCallingState(
          extn,
          _env, SIPPBXState.OfferingCall);
      }

      _op_call_transfer = new GTOpCallTransfer(
        this,
        _env,
        _chan, 
        _chan.DTMFBuf,
        peerPBXChan, 
        callee, caller,
        extn != null ? extn.RingTimeoutSec : 0,
        acct);
      // Completion comes back through done, since this op is passed in as the parent.
      _op_call_transfer.perform();

      return true;
    }

    public void toVMB(SIPPBXExten extn)
    {
      // An offering call is answered first, and forwarding happens in done after success. A
      // connected call is forwarded at once, and any other state does nothing.
      if (_env.GetChannel(_chan.index).ch_status ==
        GTAPI_CHANNEL_STATE.CH_S_OFFERING)
      {
        _op_answer_call = new GTOpAnswerCall(this, _env, _chan);
        _op_answer_call.perform();
      }
      else
      {
        if (_env.IsChanConnected(_chan.index))
        {
          SIPPBXWinUtil.DoCallForwardingForExtension(_pbx, _env, _chan, extn);
        }
      }
    }
  }
}
