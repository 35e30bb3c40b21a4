using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPPBXv3;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// Registration, extension calls, voicemail and the auto attendant's menus, on the telephony
    /// stand-in as the service joins them.
    /// </summary>
    public class ExtenFlowTests : CallFlowHarness, IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so runs never read each other's recordings, greetings
        /// or CDR files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "exten-flow-" + Guid.NewGuid().ToString("N"));

        public ExtenFlowTests()
        {
            Directory.CreateDirectory(dir);
            pbx.db_set = db;
            // All three paths point into the test folder, so every file these tests check sits
            // where Dispose removes it.
            pbx.vmb_dir = pbx.record_dir = pbx.report_dir = dir + "/";
        }

        /// <summary>
        /// Because IDisposable is listed again on this class, calls through the interface reach
        /// this method; the harness is torn down first, before the folder it writes into is
        /// deleted.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns the first column of the first row as a string, or null when the query has no
        /// rows; the reader is closed either way.
        /// </summary>
        private string Scalar(string sql)
        {
            using (System.Data.Common.DbDataReader r = db.ExcuteQuerySQL(sql, env))
                return r.Read() ? Convert.ToString(r.GetValue(0)) : null;
        }

        private SIPPBXExten Mailbox(string name)
        {
            SIPPBXExten e = Exten(name);
            // The mailbox password "55" is what the *91 tests key in with "DTMF 55".
            e.vmb = new VoiceMailBox { vmbExten = e, vmbPassword = "55" };
            return e;
        }

        [Fact]
        public void RegisteredExtenStatusReachesStatusTable()
        {
            SIPPBXExten e101 = Exten("101");
            Exten("102");
            SIPPBXDBUtil.InitAllStatusTables(pbx, env, db);
            SIPPBXDBAgent agent = new SIPPBXDBAgent { pbx = pbx, env = env };
            agent.db_set.CopyFrom(db);
            agent.Start();
            try
            {
                Phone p = Register("101");
                SIPPBXDBUtil.SaveAllStatusIntoDB(pbx, env, agent);
                // The agent saves status on its own thread, so the table is polled until the row
                // appears instead of being read once.
                Pump(() => Scalar("SELECT Status FROM status_exten WHERE ExtenID = '101'") == "Up(Idle)");
                Assert.Equal("127.0.0.1", Scalar("SELECT Contact FROM status_exten WHERE ExtenID = '101'"));
                Assert.Equal("Offline", Scalar("SELECT Status FROM status_exten WHERE ExtenID = '102'"));

                p.Dispose();
                // Wait until the extension is seen as unregistered before saving again, or the
                // save could still write Up(Idle).
                Pump(() => !e101.IsRegistered());
                SIPPBXDBUtil.SaveAllStatusIntoDB(pbx, env, agent);
                Pump(() => Scalar("SELECT Status FROM status_exten WHERE ExtenID = '101'") == "Offline");
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void ExtenCallThroughPlanIsBridgedAndWritesCdrs()
        {
            SIPPBXExten e101 = Exten("101");
            Plan("to101", "101", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "101");
            pbx.cdr_option.pbx_cdr = 1;     // text file only
            pbx.cdr_option.exten_cdr = 2;   // database only
            Phone p101 = Register("101");
            Phone caller = Register("900");

            caller.Send("CALL 101");
            Expect(p101, "RING");
            p101.Send("ANSWER");
            Expect(caller, "CONNECTED 101");
            Pump(() => pbx.chan_list.Count(c => c.call_connected) == 2);
            caller.Send("HANGUP");
            Expect(p101, "BYE");
            Pump(() => pbx.pbx_cdr_queue.Count == 2 && pbx.exten_cdr_queue.Count == 1);
            Assert.Equal(0, e101.InCalling);

            pbx.SaveCDRQueue(env, db);
            string[] lines = File.ReadAllLines(dir + "/pbx_cdr.txt");
            // The first line plus one line for each of the two queued PBX records; only the
            // records are checked for the call fields.
            Assert.Equal(3, lines.Length);
            Assert.All(lines.Skip(1), l => Assert.Contains(",1,900,101,", l));
            // With pbx_cdr = 1 the PBX records go only to the text file, so the table stays empty;
            // exten_cdr = 2 is the reverse, as the next two lines check.
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM cdr_pbx"));
            Assert.Equal("1", Scalar("SELECT Connected FROM cdr_exten WHERE Extension = '101' AND Caller = '900'"));
            Assert.False(File.Exists(dir + "/exten_cdr.txt"));
        }

        /// <summary>
        /// The manager port, on a free port, and the audio converter, as the service starts them.
        /// </summary>
        private void StartManager()
        {
            // Port 0 lets the OS pick a free port, which is released at once so the manager can
            // bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            pbx.sip_set.managerPort = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            pbx.StartManager(env);
        }

        [Fact]
        public void ManagerClientThatClosedLeavesTheFreeSlotToTheNext()
        {
            StartManager();     // no licence: one client
            try
            {
                // The first client connects and closes at once; the CallOffered event reaching the
                // second proves the single slot was freed.
                new Phone(pbx.sip_set.managerPort).Dispose();
                Phone manager = new Phone(pbx.sip_set.managerPort);
                phones.Add(manager);
                Exten("101");
                Plan("to101", "101", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "101");
                Register("101");
                Register("900").Send("CALL 101");
                Expect(manager, "CallOffered:");
            }
            finally
            {
                pbx.StopManager();
            }
        }

        [Fact]
        public void Mp3RecordingOfACallIsEncoded()
        {
            Exten("101").RecordCall = true;
            Plan("to101", "101", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "101");
            pbx.AudioFormat = (int)RECORD_AUDIO_FORMAT.MP3_FORMAT;
            // With MP3 as the format, this makes the recording get encoded after the call.
            pbx.AudioEncode = 1;
            StartManager();
            try
            {
                Phone p101 = Register("101");
                Phone caller = Register("900");
                caller.Send("CALL 101");
                Expect(p101, "RING");
                p101.Send("ANSWER");
                Expect(caller, "CONNECTED 101");
                Pump(() => pbx.chan_list.Count(c => c.call_connected) == 2);
                caller.Send("HANGUP");
                Expect(p101, "BYE");
                Pump(() => pbx.exten_cdr_queue.Count == 1);
                pbx.SaveCDRQueue(env, db);
                // the .mp3 recording is encoded to .mzp and removed; its data is MP3 frames
                Pump(() => Directory.GetFiles(dir, "*.mp3", SearchOption.AllDirectories).Length == 0);
                string[] mzp = Directory.GetFiles(dir, "*.mzp", SearchOption.AllDirectories);
                Assert.Single(mzp);
                // FileDecode writes the decoded data to the check file and returns whether it
                // succeeded.
                Assert.True(GTAPIASM.GTEncode.FileDecode(mzp[0], dir + "/check"));
                byte[] data = File.ReadAllBytes(dir + "/check");
                // An MPEG audio frame starts with 11 set sync bits: 0xFF, then the top three bits
                // of the next byte.
                Assert.True(data[0] == 0xFF && (data[1] & 0xE0) == 0xE0, "no MPEG frame");
            }
            finally
            {
                pbx.StopManager();
            }
        }

        [Theory]
        [InlineData("busy")]
        [InlineData("noanswer")]
        [InlineData("reject")]
        [InlineData("offline")]
        public void UnansweredExtenCallGoesToVoicemail(string how)
        {
            SIPPBXExten e = Mailbox("101");
            // A one-second ring timeout keeps the noanswer case short.
            e.RingTimeoutSec = 1;
            Plan("to101", "101", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "101");
            Phone p101 = how == "offline" ? null : Register("101");
            if (how == "busy")
                e.InCalling = 30;
            Phone caller = Register("900");

            caller.Send("CALL 101");
            // Only these two cases ring the phone; busy and offline go straight to the mailbox.
            if (how == "noanswer" || how == "reject")
                Expect(p101, "RING");
            if (how == "reject")
                p101.Send("HANGUP");
            // All four paths end at the mailbox, shown by the caller hearing ShortBeep.wav.
            Expect(caller, "ShortBeep.wav");
        }

        [Fact]
        public void MessageIsFiledAndMailed()
        {
            SIPPBXExten e = Mailbox("101");
            e.vmb.vmbEmailAddr = "owner@example.com";
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            pbx.email_set.emailServer = "127.0.0.1";
            pbx.email_set.emailPort = (ushort)port;
            pbx.email_set.emailAddr = "pbx@example.com";
            // A real SMTP server (Python 3.11's smtpd); without python3 only the mail is not checked.
            Process smtp = null;
            StringBuilder mail = new StringBuilder();
            try
            {
                // -u keeps Python's output unbuffered, so each line the DebuggingServer prints
                // reaches the handler as it is printed; if python3 can't be started, smtp stays
                // null and the mail check is skipped.
                smtp = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:" + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                smtp.OutputDataReceived += (s, a) => { lock (mail) mail.AppendLine(a.Data); };
                smtp.BeginOutputReadLine();
                // Wait until the server accepts connections, so the PBX's mail doesn't go to a
                // closed port.
                Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            try
            {
                Phone caller = Register("900");
                caller.Send("CALL 101");
                Expect(caller, "ShortBeep.wav");
                caller.Send("HANGUP");
                Pump(() => e.MsgNewCount == 1);
                string file = Scalar("SELECT VMFile FROM voice_mailbox WHERE Extension = '101' AND Caller = '900' AND VMStatus = 1");
                // The stored path may use backslashes; they are swapped so File.Exists works on
                // either platform.
                Assert.True(File.Exists(file.Replace('\\', '/')));
                if (smtp != null)
                    Pump(() => { lock (mail) return mail.ToString().Contains("To: owner@example.com"); });
                // the mail's send ends by removing the temporary recording
                Pump(() => Directory.GetFiles(Path.Combine(System.Windows.Forms.Application.StartupPath, "temp")).Length == 0);
            }
            finally
            {
                if (smtp != null)
                    smtp.Kill();
            }
        }

        [Fact]
        public void OwnerListensToAndDeletesMessage()
        {
            SIPPBXExten e = Mailbox("101");
            e.Password = "1";   // the SIP password is not the mailbox's
            // The message is written straight into the table, so the mailbox holds one message
            // without a call being placed.
            SIPPBXDBUtil.SaveVoiceMailIntoDB(pbx, env, db, new SIPPBXExtenVoiceMail { UserName = "101", ToEmail = "", Caller = "900", Callee = "101", tBegin = DateTime.Now, nDurSec = 1, VMFile = dir + "/m1.wav", VMStatus = 1, CallID = "c1" }, null);
            Phone p = Register("101");

            p.Send("CALL *91");
            Expect(p, "Please-enter-password.wav");
            p.Send("DTMF 55");
            Expect(p, "press-1-for-new-messages.wav");
            p.Send("DTMF 1");
            Expect(p, "m1.wav");
            // 7 discards the message; a count of 0 shows the row is deleted, not only marked.
            p.Send("DTMF 7");
            Expect(p, "message-has-been-discarded.wav");
            // After the discard, the menu returns to the summary prompt.
            Expect(p, "You-have.wav");
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM voice_mailbox"));
        }

        [Fact]
        public void OwnerRecordsNewGreeting()
        {
            SIPPBXExten e = Mailbox("101");
            // The extension must be in cfg_extensions, since the new greeting path is read back
            // from there at the end.
            Assert.True(SIPPBXCFGDB.AddExtensionToDB(e, env.pbxMain, pbx, env, db, null));
            Phone p = Register("101");

            p.Send("CALL *91");
            Expect(p, "Please-enter-password.wav");
            p.Send("DTMF 55");
            Expect(p, "press-9-to-manage-your-mailbox-greeting.wav");
            p.Send("DTMF 9");
            Expect(p, "press-9-to-change-your-mailbox-greeting.wav");
            p.Send("DTMF 9");
            // Key 1 is sent only once a recording operation runs on a channel, so it ends that
            // recording and doesn't reach the menu first.
            Pump(() => pbx.chan_list.Any(c => c.async_op_compound != null && c.async_op_compound.op is GTOpAudioRecord));
            p.Send("DTMF 1");
            Expect(p, "press-2-to-save-and-use-the-greeting.wav");
            p.Send("DTMF 2");
            Expect(p, "greeting-saved-successfully.wav");
            Expect(p, "BYE");
            // The greeting is saved under vmb_dir, which points at the test folder.
            Assert.StartsWith(dir, e.vmb.vmbPrompt);
            Assert.True(File.Exists(e.vmb.vmbPrompt.Replace('\\', '/')));
            Assert.Equal(e.vmb.vmbPrompt, Scalar("SELECT VMBPrompt FROM cfg_extensions WHERE UserName = '101'"));
        }

        /// <summary>
        /// Keys as the auto attendant dialog builds them: each leads to a one-step menu holding an
        /// action code and its destination.
        /// </summary>
        [Theory]
        [InlineData("101", "101", "RING")]                         // an extension number keyed in the menu
        [InlineData("", "101", "RING")]                            // "No Input" to "Dial extension"
        [InlineData("3", "900", "Please-enter-password.wav")]      // to another menu
        [InlineData("4", "900", "BYE")]                            // "Hung up"
        [InlineData("5", "102", "RING")]                           // to an inbound dial plan
        [InlineData("6", "900", "ShortBeep.wav")]                  // to a voice mail box
        public void MenuKeyRoutesTheCall(string keys, string who, string text)
        {
            Mailbox("101");
            // The "other" menu plays the password prompt, so reaching it can be told apart from
            // the main menu.
            pbx.sip_ivrs.Add(new SIPPBXIVR { name = "other", action = (int)ACTION_FOR_IVR_MENU.IVR_END_OF_CALL, sound_file = pbx.please_enter_password_dir });
            // dtmf_accept_exten lets a keyed extension number such as 101 route directly; input
            // ends after 500 ms without a key.
            SIPPBXIVR main = new SIPPBXIVR { name = "main", action = (int)ACTION_FOR_IVR_MENU.IVR_INPUT_DTMFS, sound_file = pbx.please_enter_extension_number_dir, dtmf_accept_exten = true, menu_dtmf_wait_ms = 500 };
            // Each item is a key, an action code and its destination.
            string[][] items = { new[] { "No Input", "2", "101" }, new[] { "3", "3", "other" }, new[] { "4", "10", "" }, new[] { "5", "12", "ext" }, new[] { "6", "9", "101" } };
            foreach (string[] it in items)
                main.dtmfs.Add(new SIPPBXDTMF { DTMFStr = it[0], IVRMenu = new SIPPBXIVR { action = int.Parse(it[1]), transfer_to = it[2] } });
            pbx.sip_ivrs.Add(main);
            Plan("aa", "600", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.AUTO_ATTENDANT, "main");
            // This plan has no number of its own; key 5 reaches it by its name, "ext", and it
            // dials 102.
            Plan("ext", "", SIPPBXDialPlan.DIALPLAN_CALL_PLAN.DIAL_EXTENSION, "102");
            Exten("102");
            Phone p101 = Register("101");
            Phone p102 = Register("102");
            Phone caller = Register("900");

            caller.Send("CALL 600");
            Expect(caller, "Please-enter-extension-number.wav");
            // An empty key string sends nothing, so the wait runs out to the "No Input" item.
            if (keys.Length > 0)
                caller.Send("DTMF " + keys);
            Expect(who == "101" ? p101 : who == "102" ? p102 : caller, text);
        }
    }
}
