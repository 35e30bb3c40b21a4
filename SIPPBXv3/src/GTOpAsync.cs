using System;
using GTAPIASM;

namespace SIPPBXv3
{
    /// <summary>
    /// The result codes that steps report and compounds receive; both derive from this class so
    /// that their subclasses name ResultCode unqualified.
    /// </summary>
    public class GTOpResultCodes
    {
        public enum ResultCode
        {
            OP_RESULT_SUCCESS = 0,
            OP_RESULT_ERROR = 1,
            OP_RESULT_ABORTED = 2,
            OP_RESULT_TIMEOUT = 3,
        };

        public enum OP_RESULT
        {
            OPSTAT_NORMAL = 0,
            OPSTAT_ERROR = 1,
            OPSTAT_ABORTED = 2,
            OPSTAT_TIMEOUT = 3,
        };
    }

    /// <summary>
    /// One asynchronous step on a channel. perform() makes it the current op of its compound,
    /// so GTSIPPBXEnv forwards every SDK event to it; the step ends with fireDone, which hands the
    /// result to the compound's done().
    /// </summary>
    public class GTOpAsync : GTOpResultCodes
    {
        // Trace levels of LogoutText and LOG_Trace: 1 error ... 4 debug.
        public const int LOG_LEVEL_APP_WARN = 2;
        public const int LOG_LEVEL_APP_DEBUG = 4;

        public GTOpAsyncCompound _async_compund;
        public GTSIPPBXEnv _env;
        public SIPPBXChan _pbxChan;
        public string _dtmf;
        public bool _bAborting;

        private bool _bDone;
        private int _performCount;
        private ResultCode _result;
        private int _hwCode;

        public GTOpAsync(GTOpAsyncCompound ac, GTSIPPBXEnv env, SIPPBXChan pbx_chan, string dtmfStr)
        {
            _async_compund = ac;
            _env = env;
            _pbxChan = pbx_chan;
            _dtmf = dtmfStr == null ? "" : dtmfStr;
            _bAborting = false;
            _bDone = false;
            _performCount = 0;
            _result = ResultCode.OP_RESULT_SUCCESS;
            _hwCode = 0;
        }

        public void perform()
        {
            _bDone = false;
            _bAborting = false;
            _performCount++;
            if (_async_compund != null)
                _async_compund.op = this;
            beginOp();
        }

        public virtual void beginOp()
        {
        }

        public virtual void abort()
        {
        }

        /// <summary>
        /// Reports the result once; later calls for the same perform are ignored. The compound's
        /// current op is cleared first, so done() may perform the next step.
        /// </summary>
        public void fireDone(ResultCode result, int hwStatus)
        {
            if (_bDone)
                return;
            _bDone = true;
            _result = result;
            if (_hwCode == 0)
                _hwCode = hwStatus;
            if (_async_compund != null)
            {
                if (_async_compund.op == this)
                    _async_compund.op = null;
                _async_compund.done(this, result, _hwCode);
            }
        }

        public GTSIPPBXEnv getEnv() { return _env; }
        public SIPPBXChan getPBXChan() { return _pbxChan; }
        public bool isDone() { return _bDone; }
        public bool isAborting() { return _bAborting; }
        public int getPerformCount() { return _performCount; }
        public string getDTMFStr() { return _dtmf; }
        public ResultCode getResult() { return _result; }
        public int getHwCode() { return _hwCode; }
        public void setHwCode(int code) { _hwCode = code; }

        public void LogoutText(int level, string text)
        {
            _env.LOG_Trace(level, text);
        }

        public virtual void On_RecvAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioPlayDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConfAudioRecordDone(int ch, int doneReason, string dtmfBuffer) { }
        public virtual void On_RecvConnected(int ch) { }
        public virtual void On_RecvDTMFDone(int ch, int doneReason, string dtmfBuf) { }
        public virtual void On_RecvDTMFKeyUp(int ch, byte keyValue, uint ticks) { }
        public virtual void On_RecvDialing(int ch, string sCaller, string sCallee) { }
        public virtual void On_RecvError(int ch, int errCode) { }
        public virtual void On_RecvHolding(int ch, int hold_on) { }
        public virtual void On_RecvIdle(int ch, int code, string desc) { }
        public virtual void On_RecvRinging(int ch) { }
        public virtual void On_RecvSessionProgress(int ch) { }
        public virtual void On_RecvTransfering(int ch, string sAddr, string sReplaceCallID, string sReplaceFromTag, string sReplaceToTag) { }
        public virtual void On_Timer(int ch) { }
    }

    /// <summary>
    /// A whole call flow on a channel (SIPPBXChan.async_op_compound). op is the step running now.
    /// </summary>
    public class GTOpAsyncCompound : GTOpResultCodes
    {
        public GTOpAsync op = null;

        public virtual void start()
        {
        }

        public virtual void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
        }
    }
}
