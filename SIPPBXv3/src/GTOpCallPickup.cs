/*
 * Moves a call that is ringing on one channel (_chan1) to another channel (_chan) that picks it
 * up. start() finds the caller through the ringing channel's link and cancels any ring-group
 * dialing on it, hanging up the other hunted channels in ring-all mode. It then links the caller
 * to the picking channel and hangs up the ringing one. An offering caller is answered first, and
 * done() then starts the bridge; a connected caller is bridged at once; any other state ends
 * aborted.
 */
using GTAPIASM;
using System.Data.SQLite;

namespace SIPPBXv3
{
    public class GTOpCallPickup:GTOpAsyncCompound
    {
        public GTSIPPBXEnv _env;
        public SIPPBX      _pbx;
        public PickUpGroup _pg;
        /*!
            \brief pickup the call on pbxChan1
            \param pbxChan -參考線路
            \param pg - PickupGroup
            \param pbxChan1 pickup對象
         */
        public SIPPBXChan  _chan;
        /// <summary>
        /// Channel being picked up; its link_chan gives the caller.
        /// </summary>
        public SIPPBXChan  _chan1;

        /// <summary>
        /// Caller's channel, read from _chan1.link_chan in start().
        /// </summary>
        public SIPPBXChan  pbxChanOrg;
        /// <summary>
        /// Set only when the caller must be answered; done() compares against it to recognise that
        /// answer's completion.
        /// </summary>
        public GTOpAnswerCall _op_answercall = null;
        public GTOpCallPickup (SIPPBX pbx,GTSIPPBXEnv env,SIPPBXChan pbxChan,PickUpGroup pg,SIPPBXChan pbxChan1)
        {
            _pbx = pbx;
            _env = env;
            _chan= pbxChan;
            _pg  = pg;
            _chan1 = pbxChan1;
        }
        public override void start()
        {
            base.start();
            _env.LOG_Trace(LOG_LEVEL.DEBUGGING,"GTOpCallPickup::start()########################====>>");
            pbxChanOrg = _chan1.link_chan;
            // Without a linked caller there is nothing to pick up, so the operation ends with an
            // error and done() hangs up _chan.
            if(pbxChanOrg==null)
            {
                done(null, GTOpAsync.ResultCode.OP_RESULT_ERROR, 0);
                return;
            }
            //有可能這個Channel在其他async operation進行中，需要取消其他的opertion
            if(pbxChanOrg.async_op_compound != null)
            {
                GTOpRingGroup op = pbxChanOrg.async_op_compound as GTOpRingGroup;
                if(op != null)
                {
                    _env.LOG_Trace(LOG_LEVEL.DEBUGGING, "GTOpCallPickup cast to ringgroup object successfully!");
                    //如果pbxChanOrg正在GTOpRingGroup的dialoperation中，必須把其他線路disconnect de調
                    if (op.op_ringgroup_dial != null
                        && op.op_answercall == null
                        && op.op_call_connect == null
                        && op.op_ringgroup_dial.trans_chans.Count > 0)
                    {
                        // The caller's timer is stopped before the ring group's pending dial is
                        // dismantled.
                        _env.StopTimer(pbxChanOrg.index);
                        /*!
                         注意：ringAll和ringSeq 會有資源衝突，需要等待dial all完成後再進行callpickup要求，否則會使ports lock進入恒久busy
                         SoftGateway.dll incomingchannel可能被使用很長時間
                         */
                        if(op._rg.ringType==(int)RING_GROUP_TYPE.RING_GROUP_HUNT_ALL)
                        {
                            //disconnect 所有其他線路
                            for (int i = 0; i<op.op_ringgroup_dial.trans_chans.Count; i++)
                            {
                                // The caller and the picked-up channel are skipped; _chan1 is hung
                                // up later on its own, and every other hunted channel is hung up
                                // here.
                                if(op.op_ringgroup_dial.trans_chans[i].index!=pbxChanOrg.index&&
                                    op.op_ringgroup_dial.trans_chans[i].index!=_chan1.index)
                                _env.DisconnectCall(op.op_ringgroup_dial.trans_chans[i].index, 0, "", "PBX: disconnecting in CallPickupGroup of RingGroup because another channel got connected");
                            }
                            // Emptying the list leaves the ring group no dialed channels to act
                            // on.
                            op.op_ringgroup_dial.trans_chans.Clear();
                        }
                    }
                }
                else
                {//if the origianl channel originate a call
                    _env.LOG_Trace(LOG_LEVEL.DEBUGGING, "GTOpCallPickup cast to ringgroup object failed! Means the original channel is not in ringgroup operation.");

                }

                // The caller is detached from its previous operation whether or not it was a ring
                // group.
                pbxChanOrg.async_op_compound = null;
                pbxChanOrg.dp = null;

            }


            // Caller and picker are linked both ways, and _chan1 is unlinked before it is hung up.
            pbxChanOrg.link_chan = _chan;
            _chan.link_chan = pbxChanOrg;
            _chan1.link_chan = null;
            _env.DisconnectCall(_chan1.index, 0, "", "PBX: disconnect the ringing channel in CallPickup");
            //如果PickUpChannel是拍發線路，那麼需要接通，振鈴由upstream端提供
            if(_env.GetChannel(pbxChanOrg.index).ch_status==GTAPI_CHANNEL_STATE.CH_S_OFFERING)
            {
                // This op is the parent, so completion of the answer comes back through done()
                // with opAsync equal to _op_answercall.
                _op_answercall = new GTOpAnswerCall(this, _env, pbxChanOrg);
                _op_answercall.perform();
                return;
            }
            
            //如果PickUpChannel正在處於接通狀態，那麼需要將其bridge起來
            if (_env.IsChanConnected(pbxChanOrg.index))
            {
                // Audio on the caller is stopped before the bridge replaces it.
                _env.Send_StopAudioEx(pbxChanOrg.index, (int)GTAPI_STATUS.GTAPI_AUDIO_STOP_CODE.GTAPI_AUDIO_STOP_CODE_USER_DEFINE, "");
                pbxChanOrg.async_op_compound=new GTOpCallBridge(_pbx, _env, pbxChanOrg, _chan);
                pbxChanOrg.async_op_compound.start();
                // Here opAsync is null and _op_answercall is still null, so done() sees them
                // equal, but its null check stops a second bridge from starting.
                done(null, GTOpAsync.ResultCode.OP_RESULT_SUCCESS, 0);
                return;
            }
            // A caller neither offering nor connected cannot be joined; done() then hangs up
            // _chan.
            done(null, GTOpAsync.ResultCode.OP_RESULT_ABORTED, 0);

        }//start()
        public override void done(GTOpAsync opAsync, GTOpAsync.ResultCode result, int hwStatus)
        {
            base.done(opAsync, result, hwStatus);
            if (result == GTOpAsync.ResultCode.OP_RESULT_SUCCESS)
            {
                if (opAsync == _op_answercall)
                {
                    //start the callbridge operation
                    if(opAsync !=null)
                    { 
                        pbxChanOrg.async_op_compound = new GTOpCallBridge(_pbx, _env, pbxChanOrg,_chan);
                        pbxChanOrg.async_op_compound.start();
                    }
                }
            }
            else
            {
                //answercall failed ,just disconnectcall
                if (opAsync ==_op_answercall)
                {
                    // A failed answer leaves the picker with no call, so it is hung up.
                    _env.DisconnectCall(_chan.index, 0, "", "PBX: answercall is done in CallPickup");
                }
                else
                    _env.DisconnectCall(_chan.index, 0, "", "PBX: error in CallPickup");
            }

            //set the op end for _chan
            _chan.async_op_compound = null;

        }//done();

    }//GTOpCallPickup
}
