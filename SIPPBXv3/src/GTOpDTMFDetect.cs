/*
 * Collects DTMF digits on one PBX channel until they pick one entry from a list of options.
 * beginOp asks the environment to start detection with a digit limit, a set of terminator
 * characters and a timeout. The hardware callbacks then finish the operation through fireDone.
 * Each key press adds its digit to _dtmf and checks it against the options; a single unambiguous
 * full match stops detection. Events for other channels are ignored.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using GTAPIASM;

namespace SIPPBXv3
{
  public class GTOpDTMFDetect:GTOpAsync
  {
    /// <summary>
    /// The options each key press is matched against; the match loop reads Count, so this must be
    /// non-null before any key-up arrives.
    /// </summary>
    public List<String> dtmf_options_list = null;
    public int max_digits;
    public String term_str;
    public int time_out;
    public int timeout1;

    public GTOpDTMFDetect(GTOpAsyncCompound ac, GTSIPPBXEnv env, 
      SIPPBXChan pbx_chan,
      String dtmfStr,
      List<String> dtmfOptions,
      int maxDigits,
      String termStr,
      int timeOut):
      base(ac, env, pbx_chan, dtmfStr) 
    {
      dtmf_options_list = dtmfOptions;
      max_digits = maxDigits;
      term_str = termStr;
      time_out = timeOut;
      // Starts at 0, and the timer in On_RecvDTMFKeyUp is started only when this is positive.
      timeout1 = 0;
    }

    public override void beginOp()
    {
      base.beginOp();

      LogoutText(4, "Start perform asyncronized step - GTOpDTMFDetect!");

      getEnv().Send_EnableDTMF(getPBXChan().index, max_digits, term_str, time_out);
    }

    public override void abort()
    {
      base.abort();

      // Disable is sent only when the op has been performed, is not yet done and is not already
      // aborting; _bAborting keeps it from being sent twice.
      if (_bAborting == false && isDone() == false && getPerformCount() > 0)
      {
        _bAborting = true;

        getEnv().LOG_Trace(4, "Aborting DTMF detect in GTOpDTMFDetect");

        getEnv().Send_DisableDTMF(getPBXChan().index);
      }

      fireDone(GTOpAsync.ResultCode.OP_RESULT_ABORTED, 0);
    }

    public override void On_RecvDTMFDone(int ch, int doneReason, String dtmfBuf)
    {
      base.On_RecvDTMFDone(ch, doneReason, dtmfBuf);

      if (ch != getPBXChan().index)
        return;

      // Reason 0 maps to timeout, while reasons 1 and 2 both succeed and pass the reason on as
      // hwStatus so callers can tell them apart. Any other value leaves the op running.
      switch (doneReason)
      {
      case 0:
        fireDone(GTOpAsync.ResultCode.OP_RESULT_TIMEOUT, 0);
        break;
      case 1:
        fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 1);
        break;
      case 2:
        fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 2);
        break;
      }
    }

    public override void On_RecvDTMFKeyUp(int ch, Byte keyValue, uint ticks)
    {
      base.On_RecvDTMFKeyUp(ch, keyValue, ticks);

      if (ch != getPBXChan().index)
        return;

      // Any key press cancels a pending timer for this channel.
      getEnv().StopTimer(getPBXChan().index);

      Char ch_value = Convert.ToChar(keyValue);

      // Terminator characters are not stored. For example, with term_str "#", pressing '#' leaves
      // _dtmf unchanged, but matching still runs.
      if (term_str.Length > 0)
      {
        if (term_str.IndexOf(ch_value) < 0)
          _dtmf += ch_value.ToString();
      }
      else
      {
        _dtmf += ch_value.ToString();
      }

      int nCountStartMatch = 0;
      int nCountFullMatch = 0;

      // With options {"1","12","2"}, "1" gives 2 prefix matches and 1 full match, so it waits.
      // "12" or "2" gives 1 and 1, so detection stops. With no full match nothing happens until
      // the hardware reports done.
      for (int i = 0; i < dtmf_options_list.Count; i++)
      {
        if (dtmf_options_list[i].IndexOf(_dtmf) == 0)
          nCountStartMatch++;
        if (dtmf_options_list[i] == _dtmf)
          nCountFullMatch++;
      }

      if (nCountFullMatch > 0)
      {
        if (nCountStartMatch == 1)
        {
          // Stop DTMF detecting now
          getEnv().LOG_Trace(4, "Aborting DTMF detect in GTOpDTMFDetect");
          getEnv().Send_DisableDTMF(getPBXChan().index);
          fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
        }
        else if (nCountStartMatch > 1)
        {
          // Start TIMER !!!
          getEnv().LOG_Trace(4, "Starting timer in GTOpDTMFDetect");
          if (timeout1 > 0)
          {
            getEnv().StartTimer(getPBXChan().index, (uint)timeout1);
          }
        }
      }
    }

    public override void On_RecvError(int ch, int errCode)
    {
      base.On_RecvError(ch, errCode);

      if (ch != getPBXChan().index)
        return;

      fireDone(GTOpAsync.ResultCode.OP_RESULT_ERROR, errCode);
    }

    public override void On_RecvIdle(int ch, int code, String desc)
    {
      base.On_RecvIdle(ch, code, desc);

      if (ch != getPBXChan().index)
        return;

      fireDone(GTOpAsync.ResultCode.OP_RESULT_ABORTED, 0);
    }

    public override void On_Timer(int ch)
    {
      // Expiry settles an ambiguous full match. Detection stops and the op succeeds with the
      // digits collected so far.
      base.On_Timer(ch);

      if (ch != getPBXChan().index)
        return;

      getEnv().LOG_Trace(4, "Stop DTMF detect in On_Timer");

      getEnv().Send_DisableDTMF(getPBXChan().index);
      fireDone(GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
    }
  }
}
