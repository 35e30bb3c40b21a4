/*
 * Static helpers for a SIP PBX on Windows. The voice methods append .wav paths under
 * pbx.pbx_dir\audio, in playback order, to a list the caller owns, and the date methods speak
 * their numeric parts through AddNumberToVoiceList. The SIP helpers build caller and callee header
 * values from channel numbers, extension contact strings and the environment's mapped public
 * address, and another helper picks a channel codec from system settings or a connected peer
 * channel. The rest fill WinForms combo boxes from the PBX lists, convert timestamps to and from
 * fixed text forms, control Windows services and make random strings. The only shared state is the
 * static crypto generator, which NextSecureInt uses under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Net.Mail;
using System.Security.Cryptography;
using GTAPIASM;

namespace SIPPBXv3
{
    //伺服WIN UTILITY KLASS
    public class SIPPBXWinUtil
    {
        /// <summary>
        /// Shared by every caller of NextSecureInt, which locks on this instance before drawing
        /// bytes.
        /// </summary>
        private static readonly RNGCryptoServiceProvider secureRandom = new RNGCryptoServiceProvider();

        public static bool IsValidIPAddress(string addr)
        {
            // The regex is rebuilt on every call.
            Regex rxVer = new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$");

            bool bRet = false;

            // A null addr is not caught here; IsMatch throws on it, and the empty catch turns that
            // into false.
            if (addr == "") return bRet;

            try
            {
                bRet = rxVer.IsMatch(addr);
            }
            catch (Exception)
            {

            }

            return bRet;
        }
       
        /// <summary>
        /// Speaks a string one character at a time, so "205" becomes 2.wav, 0.wav, 5.wav rather
        /// than the "two hundred five" that AddNumberToVoiceList would give. A null digits throws.
        /// </summary>
        public static void AddDigitsToVoiceList(SIPPBX pbx, List<string> a_list, string digits)
        {
            int i;
            
            for (i = 0; i < digits.Length; i++)
            {
                // Every character, digit or not, becomes a "<char>.wav" entry in pbx_dir\audio.
                a_list.Add(pbx.pbx_dir + @"\audio\" + digits[i].ToString() + ".wav");
            }
        }

        /// <summary>
        /// Appends "at", the 12-hour hour, the minutes, AM or PM, the month name and the day
        /// number, with no seconds or year. For 13:05 the time part is at.wav, 1.wav, 5.wav,
        /// PM.wav.
        /// </summary>
        public static void AddShortDateTimeToVoiceList(SIPPBX pbx, List<string> a_list, DateTime dt)
        {
            string sAP = "";
            int inHr = dt.Hour;

            // The AM/PM choice uses the 24-hour value before it is folded to the 12-hour clock
            // below.
            if (inHr >= 12)
            {
                sAP = "PM.wav";
            }
            else
            {
                sAP = "AM.wav";
            }

            // Folds to 12-hour form: hour 0 and hour 12 both give 0 here, and the next line turns
            // that 0 into 12; hour 13 gives 1.
            inHr = dt.Hour % 12;
            if (inHr == 0) inHr = 12;

            a_list.Add(pbx.pbx_dir + @"\audio\at.wav");
            a_list.Add(pbx.pbx_dir + @"\audio\" + inHr.ToString() + ".wav");
            // Minutes go through the number speaker: 45 gives 40.wav, 5.wav; 0 gives 0.wav.
            AddNumberToVoiceList(pbx, a_list, dt.Minute);
            a_list.Add(pbx.pbx_dir + @"\audio\" + sAP);

            // DateTime.Month is always 1-12, so exactly one case adds a month file.
            switch (dt.Month)
            {
                case 1:
                    a_list.Add(pbx.pbx_dir + @"\audio\January.wav");
                    break;
                case 2:
                    a_list.Add(pbx.pbx_dir + @"\audio\February.wav");
                    break;
                case 3:
                    a_list.Add(pbx.pbx_dir + @"\audio\March.wav");
                    break;
                case 4:
                    a_list.Add(pbx.pbx_dir + @"\audio\April.wav");
                    break;
                case 5:
                    a_list.Add(pbx.pbx_dir + @"\audio\May.wav");
                    break;
                case 6:
                    a_list.Add(pbx.pbx_dir + @"\audio\June.wav");
                    break;
                case 7:
                    a_list.Add(pbx.pbx_dir + @"\audio\July.wav");
                    break;
                case 8:
                    a_list.Add(pbx.pbx_dir + @"\audio\August.wav");
                    break;
                case 9:
                    a_list.Add(pbx.pbx_dir + @"\audio\September.wav");
                    break;
                case 10:
                    a_list.Add(pbx.pbx_dir + @"\audio\October.wav");
                    break;
                case 11:
                    a_list.Add(pbx.pbx_dir + @"\audio\November.wav");
                    break;
                case 12:
                    a_list.Add(pbx.pbx_dir + @"\audio\December.wav");
                    break;
            }

            // Day 21 is spoken as 20.wav, 1.wav.
            AddNumberToVoiceList(pbx, a_list, dt.Day);

        }   //AddShortDateTimeToVoiceList

        /// <summary>
        /// Long form of AddShortDateTimeToVoiceList. It adds the seconds, followed by seconds.wav,
        /// right after AM/PM, and ends with the full year spoken as a cardinal number.
        /// </summary>
        public static void AddDateTimeToVoiceList(SIPPBX pbx, List<string> a_list, DateTime dt)
        {
            string sAP = "";
            int inHr = dt.Hour;

            if (inHr >= 12)
            {
                sAP = "PM.wav";
            }
            else
            {
                sAP = "AM.wav";
            }

            inHr = dt.Hour % 12;
            if (inHr == 0) inHr = 12;

            a_list.Add(pbx.pbx_dir + @"\audio\at.wav");
            a_list.Add(pbx.pbx_dir + @"\audio\" + inHr.ToString() + ".wav");
            AddNumberToVoiceList(pbx, a_list, dt.Minute);
            a_list.Add(pbx.pbx_dir + @"\audio\" + sAP);            
            // Seconds are spoken as a number, so 0 seconds gives 0.wav followed by seconds.wav.
            AddNumberToVoiceList(pbx, a_list, dt.Second);
            a_list.Add(pbx.pbx_dir + @"\audio\seconds.wav");

            switch (dt.Month)
            {
                case 1:
                    a_list.Add(pbx.pbx_dir + @"\audio\January.wav");
                    break;
                case 2:
                    a_list.Add(pbx.pbx_dir + @"\audio\February.wav");
                    break;
                case 3:
                    a_list.Add(pbx.pbx_dir + @"\audio\March.wav");
                    break;
                case 4:
                    a_list.Add(pbx.pbx_dir + @"\audio\April.wav");
                    break;
                case 5:
                    a_list.Add(pbx.pbx_dir + @"\audio\May.wav");
                    break;
                case 6:
                    a_list.Add(pbx.pbx_dir + @"\audio\June.wav");
                    break;
                case 7:
                    a_list.Add(pbx.pbx_dir + @"\audio\July.wav");
                    break;
                case 8:
                    a_list.Add(pbx.pbx_dir + @"\audio\August.wav");
                    break;
                case 9:
                    a_list.Add(pbx.pbx_dir + @"\audio\September.wav");
                    break;
                case 10:
                    a_list.Add(pbx.pbx_dir + @"\audio\October.wav");
                    break;
                case 11:
                    a_list.Add(pbx.pbx_dir + @"\audio\November.wav");
                    break;
                case 12:
                    a_list.Add(pbx.pbx_dir + @"\audio\December.wav");
                    break;
            }

            AddNumberToVoiceList(pbx, a_list, dt.Day);
            // The year is read as one number; for example 1234 gives 1.wav, Thousand.wav, 2.wav,
            // Hundred.wav, 30.wav, 4.wav.
            AddNumberToVoiceList(pbx, a_list, dt.Year);

        }   //AddDateTimeToVoiceList

        /// <summary>
        /// Splits num into millions, thousands, hundreds, tens and a remainder, then speaks them in
        /// that order. The millions and thousands counts recurse, so each group is spoken in full,
        /// and 1-19 and the tens 20-90 each need their own file. Example 1234: thousands 1, then
        /// hundreds 2, tens 3 and remainder 4. A negative num matches none of the branches and
        /// appends nothing.
        /// </summary>
        public static void AddNumberToVoiceList(SIPPBX pbx, List<string> a_list, int num)
        {
            int inMillions = 0;
            int inThousands = 0;
            int inHundreds = 0;
            int inTens = 0;

            // Only a top-level zero is spoken; the recursive calls always receive a count above
            // zero.
            if (num == 0)
            {
                a_list.Add(pbx.pbx_dir + @"\audio\0.wav");
                return;
            }

            // Each stage leaves num below its unit, so the range test of the next stage holds.
            if (num >= 1000000)
            {
                inMillions = num / 1000000;
                num -= inMillions * 1000000;
            }

            if (num >= 1000 && num < 1000000)
            {
                inThousands = num / 1000;
                num -= inThousands * 1000;
            }

            if (num >= 100 && num < 1000)
            {
                inHundreds = num / 100;
                num -= inHundreds * 100;
            }

            // Values 10-19 are not split, so the remainder keeps its teen value and plays as one
            // file, such as 15.wav.
            if (num >= 20 && num < 100)
            {
                inTens = num / 10;
                num -= inTens * 10;
            }

            if (inMillions > 0)
            {
                // The millions count can exceed 999 for a large int; the recursion speaks it with
                // its own thousands and hundreds.
                AddNumberToVoiceList(pbx, a_list, inMillions);
                a_list.Add(pbx.pbx_dir + @"\audio\Million.wav");
            }

            if (inThousands > 0)
            {
                AddNumberToVoiceList(pbx, a_list, inThousands);
                a_list.Add(pbx.pbx_dir + @"\audio\Thousand.wav");
            }

            if (inHundreds > 0)
            {
                a_list.Add(pbx.pbx_dir + @"\audio\" + inHundreds.ToString() + ".wav");
                a_list.Add(pbx.pbx_dir + @"\audio\Hundred.wav");
            }

            if (inTens > 0)
            {
                // Turns the tens digit back into its multiple of ten: 3 plays as 30.wav.
                inTens *= 10;
                a_list.Add(pbx.pbx_dir + @"\audio\" + inTens.ToString() + ".wav");
            }

            if (num > 0)
            {
                a_list.Add(pbx.pbx_dir + @"\audio\" + num.ToString() + ".wav");
            }            

        }   //AddNumberToVoiceList

        /// <summary>
        /// Keeps only ASCII letters and digits and drops every other character, including spaces,
        /// punctuation and non-ASCII letters. "O'Brien 1" becomes "OBrien1", and an empty input
        /// returns "".
        /// </summary>
        public static string RemoveOddCharForSQLStr(string sOrg)
        {
            int inLen = sOrg.Length;
            int i;
            string sNew = "";

            for (i = 0; i < inLen; i++)
            {
                if (sOrg[i] == '\'')
                {
                    continue;
                }

                if ((sOrg[i] >= 'a' && sOrg[i] <= 'z') ||
                    (sOrg[i] >= 'A' && sOrg[i] <= 'Z') ||
                    (sOrg[i] >= '0' && sOrg[i] <= '9'))
                {
                    sNew += sOrg[i];
                }                
            }

            return sNew;
        }

        /// <summary>
        /// Picks callee_num when the channel originated the call and caller_num otherwise. This is
        /// the same side that BuildCallerID uses when no alternate name is given.
        /// </summary>
        public static string GetCallerDisplayName(GTAPIChan chan)
        {
            if (chan.originate == true)
            {
                return GTAPIEnv.GetSIPAddressInfo(0, chan.callee_num);
            }

            return GTAPIEnv.GetSIPAddressInfo(0, chan.caller_num);
        }

        /// <summary>
        /// Produces "Name&lt;sip:user@IP:PORT&gt;" with no space before '&lt;'. The host and port
        /// are always the environment's mapped public SIP address and port, whatever host the
        /// number held. A non-empty sAltDisplayName replaces the name, and a null one throws on
        /// Length.
        /// </summary>
        public static string BuildCallerID(GTAPIChan chan, string sAltDisplayName)
        {
            string sCallerURI = GTAPIEnv.GetSIPAddressInfo(1, chan.caller_num);
            string sCallerDisplayName = GTAPIEnv.GetSIPAddressInfo(0, chan.caller_num);

            if (chan.originate == true)
            {
                sCallerURI = GTAPIEnv.GetSIPAddressInfo(1, chan.callee_num);
                sCallerDisplayName = GTAPIEnv.GetSIPAddressInfo(0, chan.callee_num);
            }

            if (sAltDisplayName.Length > 0)
            {
                sCallerDisplayName = sAltDisplayName;
            }

            string sFull;

            if (sCallerURI.Length > 0)
            {              
                sFull = sCallerDisplayName + "<sip:" + sCallerURI + "@" + chan.pEnv.GetMappedPublicSIPIPAddress() + ":" + chan.pEnv.GetMappedPublicSIPIPPort().ToString() + ">";
            }
            else
            {               
                // When the user part comes back empty, the user becomes "unknown".
                sFull = sCallerDisplayName + "<sip:unknown@" + chan.pEnv.GetMappedPublicSIPIPAddress() + ":" + chan.pEnv.GetMappedPublicSIPIPPort().ToString() + ">";
            }

            return sFull;

        }   //BuildCallerID

        /// <summary>
        /// Builds "&lt;sip:user@host[:port][;transport=tcp]&gt;", with no display name, for
        /// reaching an extension. Host and port always come from extn.ContactAddr. With
        /// bAcceptOtherID, the user is target_did if set, else the dialled user from the call, else
        /// "unknown". Without it, the user comes from the contact address, falling back to
        /// extn.UserName.
        /// </summary>
        public static string BuildCalleeID
            (
                GTAPIChan chan, 
                SIPPBXExten extn,
                SIPPBXChan pbx_chan
            )
        {
            string sFull = "";
            string sCalleeUser;
            string sIPAddr = GTAPIEnv.GetSIPAddressInfo(2, extn.ContactAddr);
            string sIPPort = GTAPIEnv.GetSIPAddressInfo(3, extn.ContactAddr);

            if (extn.bAcceptOtherID== true)
            {
                if (pbx_chan.target_did.Length > 0)
                {
                    sFull = "<sip:" + pbx_chan.target_did;
                }
                else
                {
                    // As in BuildCallerID, the side is swapped when the channel originated the
                    // call: caller_num is used instead of callee_num.
                    sCalleeUser = GTAPIEnv.GetSIPAddressInfo(1, chan.callee_num);
                    if (chan.originate == true)
                    {
                        sCalleeUser = GTAPIEnv.GetSIPAddressInfo(1, chan.caller_num);
                    }

                    if (sCalleeUser.Length > 0)
                    {
                        sFull = "<sip:" + sCalleeUser;
                    }
                    else
                    {
                        sFull = "<sip:unknown";
                    }
                }
                
                sFull += "@";
                sFull += sIPAddr;
                // An empty port part leaves the host on its own.
                if (sIPPort.Length > 0)
                {
                    sFull += ":";
                    sFull += sIPPort;
                }
                // Contains is an ordinal, case-sensitive test, so only the exact lowercase
                // "transport=tcp" in the contact adds the parameter.
                if (extn.ContactAddr.Contains("transport=tcp"))
                {
                    sFull += ";transport=tcp";
                }
                sFull += ">";
            }
            else
            {
                sCalleeUser = GTAPIEnv.GetSIPAddressInfo(1, extn.ContactAddr);
                if (sCalleeUser.Length > 0)
                {
                    sFull = "<sip:" + sCalleeUser;
                }
                else
                {
                    sFull = "<sip:" + extn.UserName;
                }
                
                sFull += "@";
                sFull += sIPAddr;
                if (sIPPort.Length > 0)
                {
                    sFull += ":";
                    sFull += sIPPort;
                }
                if (extn.ContactAddr.Contains("transport=tcp"))
                {
                    sFull += ";transport=tcp";
                }
                sFull += ">";
            }


            return sFull;

        }   //BuildCalleeID

        /// <summary>
        /// Chooses the audio codec for chan. When there is no extension, or the extension's contact
        /// host is outside the private address ranges, PreferOutlineCodec is used; for a
        /// private-range contact, PreferExtensionCodec is used. If the chosen setting is empty, or
        /// parsing or applying it throws, chan copies the codec of chan1, but only when chan1 is
        /// non-null and connected. Otherwise the codec is left as it is.
        /// </summary>
        public static void SetChanAudioCodec(SIPPBXExten exten, GTSIPPBXEnv env, SIPPBX pbx, SIPPBXChan chan, SIPPBXChan chan1)
        {
            if (exten == null)
            {
                if (pbx.pbx_sys_set.PreferOutlineCodec.Length > 0)
                {
                    try
                    {
                        // The setting is parsed with Convert.ToInt32, so "8" is applied as 8,
                        // while non-numeric text throws FormatException and takes the fallback
                        // below.
                        env.SetChanAudioCodec(chan.index, Convert.ToInt32(pbx.pbx_sys_set.PreferOutlineCodec));
                    }
                    catch (Exception)
                    {
                        if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                        {
                            env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                        }                        
                    }                    
                }
                else
                {
                    if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                    {
                        env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                        return;
                    }                    
                }
            }
            else
            {
                // A private-range contact is treated as a local extension and gets the extension
                // codec setting; any other contact gets the outside-line setting.
                if (GTAPIEnv.IsInPrivateIPAddressRange(GTAPIEnv.GetSIPAddressInfo(2, exten.ContactAddr)) == false)
                {
                    if (pbx.pbx_sys_set.PreferOutlineCodec.Length > 0)
                    {
                        try
                        {
                            env.SetChanAudioCodec(chan.index, Convert.ToInt32(pbx.pbx_sys_set.PreferOutlineCodec));
                        }
                        catch (Exception )
                        {
                            if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                            {
                                env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                            }
                            
                        }

                    }
                    else
                    {
                        if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                        {
                            env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                            return;
                        }
                    }
                }
                else
                {
                    if (pbx.pbx_sys_set.PreferExtensionCodec.Length > 0)
                    {
                        try
                        {
                            env.SetChanAudioCodec(chan.index, Convert.ToInt32(pbx.pbx_sys_set.PreferExtensionCodec));
                        }
                        catch (Exception )
                        {
                            if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                            {
                                env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                            }
                            
                        }
                    }
                    else
                    {
                        if (chan1 != null && env.IsChanConnected(chan1.index) == true)
                        {
                            env.SetChanAudioCodec(chan.index, env.GetChanAudioCodec(chan1.index));
                        }
                    }
                }
            }

        }   //SetChanAudioCodec

        /// <summary>
        /// Clears the box and adds the extension names in list order. It selects the index of the
        /// last name equal to defValue, or index 0 when none matches or defValue is empty, because
        /// ndefValue starts at 0 and later matches overwrite earlier ones. With no extensions the
        /// box is disabled and left with no items and no selection.
        /// </summary>
        public static void AddExtensionsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;
            
            cb.Items.Clear();

            if (pbx.sip_exten.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_exten.Count; i++)
                {
                    cb.Items.Add(pbx.sip_exten[i].UserName);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_exten[i].UserName)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                // Items were just cleared, so this assignment always changes the selection and
                // raises the box's SelectedIndexChanged handlers.
                cb.SelectedIndex = ndefValue;

            }
            else
            {
                cb.Enabled = false;
            }            

        }   //AddExtensionsIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each hunt group's
        /// hgName.
        /// </summary>
        public static void AddHuntgroupsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;            
            cb.Items.Clear();

            if (pbx.sip_huntgroups.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_huntgroups.Count; i++)
                {
                    cb.Items.Add(pbx.sip_huntgroups[i].hgName);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_huntgroups[i].hgName)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }           

        }   //AddHuntgroupsIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each ring group's
        /// gpName.
        /// </summary>
        public static void AddRinggroupsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;            
            cb.Items.Clear();

            if (pbx.sip_ringgroups.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_ringgroups.Count; i++)
                {
                    cb.Items.Add(pbx.sip_ringgroups[i].gpName);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_ringgroups[i].gpName)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }           

        }   //AddRinggroupsIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each monitor group's
        /// mgName.
        /// </summary>
        public static void AddMonitorgroupsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;
            cb.Items.Clear();

            if (pbx.sip_monitorgroups.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_monitorgroups.Count; i++)
                {
                    cb.Items.Add(pbx.sip_monitorgroups[i].mgName);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_monitorgroups[i].mgName)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }

        }   //AddMonitorgroupsIntoComboBox

        /// <summary>
        /// Lists only dial plans whose direction is CALL_DIR_OUTBOUND. The box is disabled both
        /// when the dial plan list is empty and when it has no outbound plans.
        /// </summary>
        public static void AddDialplanIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;
            int inOutPlans = 0;
            
            cb.Items.Clear();

            if (pbx.sip_dialplan.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_dialplan.Count; i++)
                {
                    if (pbx.sip_dialplan[i].CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                    {
                        cb.Items.Add(pbx.sip_dialplan[i].planName);

                        if (defValue.Length > 0)
                        {
                            if (defValue == pbx.sip_dialplan[i].planName)
                            {
                                // The index of the item in the box, which lists outbound
                                // plans only.
                                ndefValue = inOutPlans;
                            }
                        }

                        // Counts only the added items, so it serves both as the in-box index for
                        // the match above and as the test for enabling the box.
                        inOutPlans++;
                    }
                }

                if (ndefValue == -1)
                {
                    ndefValue = 0;
                }

                if (inOutPlans > 0)
                {
                    cb.SelectedIndex = ndefValue;
                }
                else
                {
                    cb.Enabled = false;
                }
            }
            else
            {
                cb.Enabled = false;
            }

        }   //AddDialplanIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each IVR menu's name.
        /// </summary>
        public static void AddIVRMenusIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;            

            cb.Items.Clear();

            if (pbx.sip_ivrs.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_ivrs.Count; i++)
                {
                    cb.Items.Add(pbx.sip_ivrs[i].name);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_ivrs[i].name)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }            

        }   //AddIVRMenusIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each conference room's
        /// conf_name.
        /// </summary>
        public static void AddConferoomsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;

            cb.Items.Clear();
            if (pbx.sip_conferooms.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.sip_conferooms.Count; i++)
                {
                    cb.Items.Add(pbx.sip_conferooms[i].conf_name);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.sip_conferooms[i].conf_name)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }           

        }   //AddConferoomsIntoComboBox

        /// <summary>
        /// Same fill and selection rules as AddExtensionsIntoComboBox, using each plugin's Name.
        /// </summary>
        public static void AddPluginsIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            int ndefValue = 0;

            cb.Items.Clear();
            if (pbx.plugins.Count > 0)
            {
                cb.Enabled = true;

                for (int i = 0; i < pbx.plugins.Count; i++)
                {
                    cb.Items.Add(pbx.plugins[i].Name);

                    if (defValue.Length > 0)
                    {
                        if (defValue == pbx.plugins[i].Name)
                        {
                            ndefValue = i;
                        }
                    }
                }

                if (ndefValue == -1) ndefValue = 0;
                cb.SelectedIndex = ndefValue;
            }
            else
            {
                cb.Enabled = false;
            }

        }   //AddPluginsIntoComboBox

        /// <summary>
        /// Lists plans with the same CALL_DIR_OUTBOUND filter as AddDialplanIntoComboBox, then sets
        /// Text instead of SelectedIndex. There is no index-0 fallback, and the box is never
        /// disabled here.
        /// </summary>
        public static void AddInboundDialplanIntoComboBox(SIPPBX pbx, ComboBox cb, string defValue)
        {
            cb.Items.Clear();

            for (int i = 0; i < pbx.sip_dialplan.Count; i++)
            {
                if (pbx.sip_dialplan[i].CallDirection == SIPPBXDialPlan.DIALPLAN_CALL_DIRECTION.CALL_DIR_OUTBOUND)
                {
                    cb.Items.Add(pbx.sip_dialplan[i].planName);
                }
            }

            cb.Text = defValue;

        }   //AddInboundDialplanIntoComboBox

        /// <summary>
        /// Parses by fixed character positions and matches the GetSQLiteDateTime layout "yyyy-MM-dd
        /// HH:mm:ss". The separators are never checked, so the 'T' form from GetSQLDateTime parses
        /// too, and anything past position 18, such as fractional seconds, is ignored. Input
        /// shorter than 19 characters throws IndexOutOfRangeException, non-digits throw
        /// FormatException, and out-of-range fields throw from the DateTime constructor.
        /// </summary>
        public static DateTime GetDotNetDateTime(string s)
        {
            int y = Convert.ToInt32("" + s[0] + s[1] + s[2] + s[3]);
            int M = Convert.ToInt32("" + s[5] + s[6]);
            int d = Convert.ToInt32("" + s[8] + s[9]);

            int h = Convert.ToInt32("" + s[11] + s[12]);
            int m = Convert.ToInt32("" + s[14] + s[15]);
            int sec = Convert.ToInt32("" + s[17] + s[18]);

            return new DateTime(y,M,d,h,m,sec);
        }   //GetDotNetDateTime

        public static string GetSQLiteDateTime(DateTime dt)
        {
            // HH gives a 24-hour hour, the layout GetDotNetDateTime reads back.
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string GetSQLDateTime(DateTime dt)
        {
            // Same fields as GetSQLiteDateTime but with a literal 'T' between date and time.
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Compact form with no colons or spaces, suited to file names, such as yyyyMMdd-HHmmss.
        /// </summary>
        public static string GetFNDateTime(DateTime dt)
        {
            return dt.ToString("yyyyMMdd-HHmmss");
        }

        public static string GetDirDateTime(DateTime dt)
        {
            return dt.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Appends a backslash unless the last character already is one. A forward slash is not
        /// recognised, so "x/" becomes "x/\", and an empty sDir throws on the index of -1.
        /// </summary>
        public static string AddFolderDashForDir(string sDir)
        {
            string s;

            s = sDir;

            if (sDir[sDir.Length - 1] != '\\')
            {
                s += "\\";
            }
            
            return s;
        }

        /// <summary>
        /// Handles a call to an extension that needs forwarding. With no forwarding plan, the call
        /// goes to the extension's voice mailbox if it has one and is otherwise disconnected. With
        /// a plan name, the named dial plan runs on the channel, and a name that finds no plan
        /// disconnects the call. Each disconnect writes the reason to the trace log at level 4 and
        /// to the text log, and passes it with a "PBX: " prefix.
        /// </summary>
        public static void DoCallForwardingForExtension(SIPPBX pbx, GTSIPPBXEnv env, SIPPBXChan pbx_chan, SIPPBXExten extn)
        {
            string sLog;

            if (extn.CallForwardingPlan.Length == 0)
            {
                if (extn.vmb != null)
                {
                    // The mailbox operation is stored in the channel's async_op_compound,
                    // replacing any earlier operation there, before it is started.
                    pbx_chan.async_op_compound = new GTOpVMB(pbx, env, pbx_chan, extn.vmb);
                    pbx_chan.async_op_compound.start();
                    return;
                }
                else
                {
                    sLog = "DoCallForwardingForExtension => Disconnecting call because exten " + extn.UserName + " doesn't have a voice mail box defined.";
                    env.LOG_Trace(4, sLog);
                    env.LogoutText(sLog);
                    env.DisconnectCall(pbx_chan.index, 0, "", "PBX: " + sLog);
                    return;
                }
                
            }

            SIPPBXDialPlan dp_new = pbx.getDialPlanByPlanName(extn.CallForwardingPlan);
            if (dp_new != null)
            {
                //执行拨号计划
                pbx_chan.dp = dp_new;
                // pbx_chan.dp is assigned first so the channel carries the forwarding plan when it
                // is handed to DoDialPlan.
                env.DoDialPlan(pbx_chan.index, pbx_chan, extn, null);
                return;
            }

            sLog = "DoCallForwardingForExtension => Disconnecting call because exten " + extn.UserName + " has an invalid dialplan for call forwarding.";
            env.LOG_Trace(4, sLog);
            env.LogoutText(sLog);
            env.DisconnectCall(pbx_chan.index, 0, "", "PBX: " + sLog);

        }   //DoCallForwardingForExtension

        //GET WIN SERVICE STATUS
        public static ServiceControllerStatus GetWinServiceStatus(string strServiceName)
        {
            // The Status read throws InvalidOperationException if no service has this name; the
            // value is read before Dispose, so the returned status remains valid.
            ServiceController MonitoringServiceController = new ServiceController(strServiceName);
            ServiceControllerStatus myServiceStatus = MonitoringServiceController.Status;

            MonitoringServiceController.Dispose();

            return myServiceStatus;
        }

        //START A WIN SERVICE
        public static void StartWinService(string strServiceName)
        {
            ServiceController MonitoringServiceController = new ServiceController(strServiceName);

            // Start only issues the request and does not wait for the Running state; starting a
            // service that is already running throws.
            MonitoringServiceController.Start();

            MonitoringServiceController.Dispose();
        }

        //STOP A WIN SERVICE
        public static void StopWinService(string strServiceName)
        {
            ServiceController MonitoringServiceController = new ServiceController(strServiceName);

            // Stop likewise returns without waiting for the Stopped state.
            MonitoringServiceController.Stop();

            MonitoringServiceController.Dispose();
        }

        /// <summary>
        /// Returns a uniform int in [min, max), with max exclusive; min equal to max returns min
        /// without drawing anything. It uses rejection sampling over 32-bit draws so that the
        /// modulo adds no bias.
        /// </summary>
        private static int NextSecureInt(int min, int max)
        {
            if (min > max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            // Computed as long so that a spread such as int.MinValue to int.MaxValue does not
            // overflow.
            long range = (long)max - min;
            if (range == 0)
            {
                return min;
            }

            // The largest multiple of range not above 2^32. For range 10 it is 4294967290, so the
            // six draws from 4294967290 to 4294967295 are redrawn, and each remainder 0-9 keeps
            // the same chance.
            ulong limit = (((ulong)uint.MaxValue + 1) / (ulong)range) * (ulong)range;
            byte[] buf = new byte[4];
            ulong value;

            // Serialises use of the shared generator across threads.
            lock (secureRandom)
            {
                do
                {
                    secureRandom.GetBytes(buf);
                    value = BitConverter.ToUInt32(buf, 0);
                }
                while (value >= limit);
            }

            // Since value % range is below range, the result stays within [min, max).
            return (int)(min + (long)(value % (ulong)range));
        }

        public static int RandomNumber(int min, int max)
        {
            return NextSecureInt(min, max);
        }

        /// <summary>
        /// Each character is drawn from codes 65-90, 'A' to 'Z', because 91 is exclusive. lowerCase
        /// lowers the whole result with ToLower, and a size of 0 or less returns "".
        /// </summary>
        public static string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < size; i++)
            {
                char ch = Convert.ToChar(NextSecureInt(65, 91));
                builder.Append(ch);
            }

            if (lowerCase)
                return builder.ToString().ToLower();

            return builder.ToString();
        }

        /// <summary>
        /// Always 10 characters: four lowercase letters, a number from 1000 up to but not including
        /// 9999 (always four digits), then two uppercase letters, as in "abcd4821XY".
        /// </summary>
        public static string GetPassword()
        {
            StringBuilder sbPw = new StringBuilder();

            sbPw.Append(RandomString(4, true));
            sbPw.Append(RandomNumber(1000, 9999));
            sbPw.Append(RandomString(2, false));

            return sbPw.ToString();
        }


    }   //SIPPBXWinUtil
}
