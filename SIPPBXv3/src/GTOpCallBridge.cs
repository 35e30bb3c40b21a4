namespace SIPPBXv3
{
    /// <summary>
    /// Joins two channels into one call: a parked call picked up, a call pickup, a replaced
    /// transfer or the bridgetwocalls command. GTOpCallConnect keeps them joined, with feature
    /// codes and transfers, until they hang up; a peer that has not answered yet is joined as it
    /// rings, and its idle ends the other side.
    /// </summary>
    public class GTOpCallBridge : GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX _pbx;
        public SIPPBXChan _chan;
        public SIPPBXChan _chan1;
        public GTOpCallConnect _op_call_connect;

        public GTOpCallBridge(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbxChan, SIPPBXChan pbxChan1)
        {
            _pbx = pbx;
            _env = env;
            _chan = pbxChan;
            _chan1 = pbxChan1;
            _op_call_connect = null;
        }

        public override void start()
        {
            base.start();
            _env.LOG_Trace(4, "GTOpCallBridge::start()########################====>>");

            _op_call_connect = new GTOpCallConnect(this, _env, _chan, _chan1, null);
            _op_call_connect.perform();
        }
    }
}
