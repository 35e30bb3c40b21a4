using System.Collections.Generic;

namespace SIPPBXv3
{
    /// <summary>
    /// An extension with a pin code calls out by first calling that pin code. This plays the dial
    /// tone, collects the number (ended by '#' or 15 s without a key) and places it through the
    /// outbound dial plan that matches it for this extension. No number or no plan hangs up.
    /// </summary>
    public class GTOpPincodeCall : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public GTOpAudioPlayEx _audio_dial_tone;

        public GTOpPincodeCall(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _audio_dial_tone = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpPincodeCall::start()########################====>>");

            List<string> audio_files = new List<string>();
            audio_files.Add(_pbx.pbx_dial_tone);
            _chan.DTMFBuf = "";
            // The dial tone stops at the first key.
            _audio_dial_tone = new GTOpAudioPlayEx(this, _env, _chan, _chan.DTMFBuf, audio_files, new List<string>(), 0, "#", 15000, true);
            _audio_dial_tone.perform();
        }

        public override void done(GTOpAsync opAsync, ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (opAsync != _audio_dial_tone || !_env.IsChanConnected(_chan.index))
                return;

            string number = _audio_dial_tone.getDTMFStr().TrimEnd('#');
            SIPPBXExten extn = _chan.link_exten;
            SIPPBXDialPlan dp = number.Length > 0 ? _pbx.getDialPlanByCalledNum(_env, number, "", extn.UserName, "", extn, 1) : null;
            if (dp == null)
            {
                _env.DisconnectCall(_chan.index, 0, "", "PBX: no outbound dialplan for pin code call to " + number);
                return;
            }
            _chan.dp = dp;
            GTOpOutbound op = new GTOpOutbound(_pbx, _env, _chan, dp);
            op._called_id = number;
            _chan.async_op_compound = op;
            _chan.async_op_compound.start();
        }
    }
}
