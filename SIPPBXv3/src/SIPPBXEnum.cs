using System;

namespace SIPPBXv3
{
    // Extension priority levels; SIPPBXDialPlan.ExtenPriorityLevel is a mask of them.
    public enum PBXExtenType
    {
        EXTEN_TYPE_NORMAL = 1,
        EXTEN_TYPE_SUPERVISOR = 2,
        EXTEN_TYPE_VIRTUAL = 4,
    };

    // SIPPBXExten.AuthType; 2 lets an extension call without credit.
    public enum ExtenAuth
    {
        CALL_AUTHED_BY_PENDING_CALL_ID = 0,
    };

    // SIPPBXExten.ACDCallMethod; 2 lets an extension dial the ACD number.
    public enum ACDCallDistMethod
    {
        ACD_CALL_ONE_AHEAD = 0,
    };

    // SIPPBXACDHuntGroup.hgType, shown as Linear, Circle, Most Idle and Most Skill
    public enum ACD_HUNT_TYPE
    {
        ACD_HG_HUNT_ALL = 0,
        ACD_HG_CIRCULAR = 1,
        ACD_HG_MOST_IDLE = 2,
        ACD_HG_MOST_SKILL = 3,
    };

    // SIPPBXACDHuntGroup.agentType; on-call agents log in to a queue by phone.
    public enum ACD_AGENT_TYPE
    {
        ACD_AGENT_ONCALL = 2,
    };

    // SIPPBXACDHuntGroup.callForwardingType when its queue is full
    public enum ACDcallForwardingType
    {
        Forwarding2ACD = 0,
        Forwarding2Dialplan = 1,
    };

    // SIPPBX.AudioFormat of call recordings
    public enum RECORD_AUDIO_FORMAT
    {
        WAV_FORMAT = 0,
        MP3_FORMAT = 1,
    };

    // SIPPBXRingGroup.ringType; 0 rings all members at once.
    public enum RING_GROUP_TYPE
    {
        RING_GROUP_HUNT_ALL = 0,
    };

    // SIPPBXChan.call_dir
    public enum SIPCALLDIR
    {
        CALL_DIR_INBOUND = 0,
        CALL_DIR_OUTBOUND = 1,
    };

    // SIPPBXDest.DestType: 0 extension, 1 phone number, 2 SIP address, 3 agent
    public enum SIPPBXDestType
    {
        SIPPBX_DEST_INTERNAL = 0,
    };

    // SIPPBXDialPlanWrap.trans_type: 1 blind, 2 consult transfer
    public enum TransferPlanTypes
    {
        TRANS_PLAN_IVR = 0,
    };

    // SIPPBXIVR.action; DialPlanAutoAttendForm maps its action list onto these codes.
    public enum ACTION_FOR_IVR_MENU
    {
        IVR_INVALID = 0,
        IVR_INPUT_DTMFS = 1,
        IVR_TRANSFER_TO_EXTEN = 2,
        IVR_TRANSFER_TO_IVR = 3,
        IVR_TRANSFER_TO_ACD = 4,
        IVR_TRANSFER_TO_QUEUE = 5,
        IVR_TRANSFER_TO_MONITOR_GROUP = 6,
        IVR_TRANSFER_TO_RING_GROUP = 7,
        IVR_TRANSFER_TO_CONF_ROOM = 8,
        IVR_TRANSFER_TO_VMB = 9,
        IVR_END_OF_CALL = 10,
        IVR_RUN_PLUGIN = 11,
        IVR_TRANSFER_TO_DIALPLAN = 12,
    };

    // Info types of GTAPIEnv.GetSIPAddressInfo
    public enum SIP_ADDR_INFO_TYPE
    {
        SIP_ADDR_ID = 1,
    };

    public enum SIPInfoReqType
    {
        SIP_INFO_REQ_FROM_NAME_URL = 4,
    };

    // SIPPBXExten.InCalling; any higher value is a call in progress (30 connected).
    public static class SIPPBXState
    {
        public const int NotInCall = 0;
        public const int OfferingCall = 10;
        public const int Dialing = 20;
        public const int Ringing = 21;
    };

    public static class LOG_LEVEL
    {
        public const int DEBUGGING = 4;
    };

    public class PBXConstants
    {
        // SIPAccount.SIPTrunk
        public enum SIPTRUNK_OPT
        {
            TRUNK_BOTH = 1,
        };
    };
}
