namespace SIPPBXv3
{
    /// <summary>
    /// Runs a plugin's call on a channel. The plugin's thread starts one step at a time through
    /// SIPPBXPluginHost (play, record, key detection, transfer) and blocks on the host's
    /// event_wait_handle; done() keeps the step's result in _result and wakes that thread.
    /// </summary>
    public class GTOpPluginCompound : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXPluginHost _host;

        public GTOpAudioPlay _op_audio_play;
        public GTOpAudioPlayEx _op_audio_play_ex;
        public GTOpAudioRecord _op_audio_record;
        public GTOpCallTransfer _op_call_transfer;
        public GTOpDTMFDetect _op_dtmf_detect;
        public OP_RESULT _result;

        public GTOpPluginCompound(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _host = pbxChan.plugin_host;
            _result = OP_RESULT.OPSTAT_NORMAL;
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            _result = (OP_RESULT)(int)result;
            if (_host != null)
            {
                _host.event_wait_handle.Set();
            }
        }
    }
}
