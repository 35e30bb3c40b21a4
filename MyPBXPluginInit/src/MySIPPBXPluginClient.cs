/*
 * Implements a PBX plugin. On Start it logs how many SIP accounts, dialplans and extensions the
 * host's PBX data holds, then reads and writes host-held user objects as a storage test. On Done
 * it logs a stop message. Host must be assigned before either call, because both dereference it.
 */
using System;
using SIPPBXv3;

namespace MyPBXPluginInit
{
    public class MySIPPBXPluginClient : ISIPPBXPluginClient, ICloneable
    {
        private string m_strName;
        private string m_strType;
        private ISIPPBXPluginHost m_Host;

        /// <summary>
        /// Name and Type start as fixed defaults, and Host stays null until assigned.
        /// </summary>
        public MySIPPBXPluginClient()
        {
            m_strName = "Init Plugin Demo";
            m_strType = "Init";
        }
        #region ISIPPBXPluginClient Members

        #region IReceptionistPluginClientProperties

        public string Name
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = value;
            }
        }

        public string Type
        {
            get
            {
                return m_strType;
            }
            set
            {
                m_strType = value;
            }
        }

        public ISIPPBXPluginHost Host
        {
            get
            {
                return m_Host;
            }
            set
            {
                m_Host = value;
            }
        }

        #endregion

        #region IReceptionistPluginClientMethods
        public void Start()
        {
            // The counts are joined into one log line, each followed by a space, e.g. "SIP
            // Accounts: 3 Dialplans: 1 Extensions: 5 ".
            string strResult = "SIP Accounts: " + Host.PBXBase.sip_acct.Count.ToString() + " ";
            strResult += "Dialplans: " + Host.PBXBase.sip_dialplan.Count.ToString() + " ";
            strResult += "Extensions: " + Host.PBXBase.sip_exten.Count.ToString() + " ";
            
            Host.WriteLog(strResult);
            
            // Test object storage.
            object obj = Host.GetUserObj(0);
            // Slot 0 is read, then overwritten with the boxed integer 0.
            Host.SetUserObj(0, 0);

            object obj1 = Host.GetChanUserObj(0, 0);
            // This pair stores null, while the next pair stores integer 0 under a different first
            // argument.
            Host.SetChanUserObj(0, 0, null);

            object obj2 = Host.GetChanUserObj(2, 0);
            Host.SetChanUserObj(2, 0, 0);
        }

        public void Done()
        {
            // Test logging.
            Host.WriteLog("PBX Stopping");
        }
        #endregion

        #endregion

        #region ICloneable Members

        /// <summary>
        /// The copy gets the same Name and Type, but its Host stays null, so it needs a host before
        /// Start.
        /// </summary>
        public MySIPPBXPluginClient Clone()
        {
            MySIPPBXPluginClient objClone = new MySIPPBXPluginClient();

            objClone.Name = Name;
            objClone.Type = Type;

            return objClone;
        }

        /// <summary>
        /// The explicit ICloneable member forwards to the typed Clone, so both return the same kind
        /// of copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion
    }
}
