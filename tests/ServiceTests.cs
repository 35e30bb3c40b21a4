using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SIPPBX.Tests
{
    /// <summary>
    /// The service as its user runs it: SIPPBXService.exe under mono-service, from a copy of the
    /// program folder bin/ without its database.
    /// </summary>
    public class ServiceTests
    {
        private static TcpClient Connect(int port)
        {
            // Retries about every 100 ms for some 30 s while the service starts. After that the
            // SocketException is thrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException)
                {
                    if (i > 300) throw;
                    Thread.Sleep(100);
                }
            }
        }

        private static string ReadLine(TcpClient client)
        {
            client.ReceiveTimeout = 10000;
            // Waits up to 10 s for a line before the read fails.
            return new StreamReader(client.GetStream()).ReadLine();
        }

        [Fact]
        public void ServiceStartsOnFreshDatabaseRunsPluginAndStops()
        {
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));
            string dir = Path.Combine(Path.GetTempPath(), "pbx-svc-" + Guid.NewGuid().ToString("N"));
            foreach (string src in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                string dst = dir + src.Substring(bin.Length);
                // The database is left out so the service builds a new one. Old logs are left out
                // so the log read below holds this run alone. The '/' separator assumes a Unix
                // path.
                if (src.EndsWith(".db") || src.Contains("/log/")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst);
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + dir + "/mono-service.exe\" -l:\"" + dir + "/svc.lock\" -d:\"" + dir + "\" \"" + dir + "/SIPPBXService.exe\"");
            psi.UseShellExecute = false;
            // Maps Windows-style paths and letter case for the program under Mono.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process service = Process.Start(psi);
            try
            {
                // the manager port and the phones' port (the defaults of a new database) are up
                using (TcpClient manager = Connect(9232))
                using (TcpClient phone = Connect(5060))
                {
                    byte[] call = System.Text.Encoding.ASCII.GetBytes("REGISTER 100\r\nCALL 999\r\n");
                    phone.GetStream().Write(call, 0, call.Length);
                    // The phone's call shows up as an event on the manager port.
                    Assert.StartsWith("CallOffered:", ReadLine(manager));
                }
            }
            finally
            {
                // kill sends SIGTERM, so the service stops itself. The log must then hold "PBX
                // Stopping".
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }
            string log = File.ReadAllText(dir + "/log/sippbxv3.log");
            Assert.Contains("Plugin(Init Plugin Demo) Trace: SIP Accounts: 0 Dialplans: 0 Extensions: 0", log);
            Assert.Contains("Plugin(Init Plugin Demo) Trace: PBX Stopping", log);
            using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + dir + "/sippbxv3.db"))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM status_channel";
                Assert.Equal(8L, (long)cmd.ExecuteScalar());
                // the loaded plugins are listed for the window's plugin list
                cmd.CommandText = "SELECT Name || '/' || Type FROM status_plugin";
                Assert.Equal("Init Plugin Demo/Init", (string)cmd.ExecuteScalar());
            }
            // Reached only when every check passes; a failed run leaves the copy in the temp
            // folder.
            Directory.Delete(dir, true);
        }
    }
}
