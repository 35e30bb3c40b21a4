using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SIPPBXv3
{
    /// <summary>
    /// The manager port: clients connect over TCP and get one line per engine event,
    /// "name:data\r\n", as SendEvent and SendConferenceStatus send them.
    /// </summary>
    public class SIPPBXManager
    {
        public SIPPBX pbx;
        public GTSIPPBXEnv env;

        private TcpListener listener;
        private List<TcpClient> clients = new List<TcpClient>();
        private int maxClients;

        /// <summary>
        /// Listens on port at addr (loopback when empty) for up to nMaxClients clients at once.
        /// </summary>
        public void Start(int port, string addr, int nMaxClients)
        {
            maxClients = nMaxClients;
            listener = new TcpListener(addr.Length > 0 ? IPAddress.Parse(addr) : IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        // a client that has closed its connection holds no slot
                        foreach (TcpClient closed in clients.FindAll(c => c.Client.Poll(0, SelectMode.SelectRead) && c.Client.Available == 0))
                        {
                            closed.Close();
                            clients.Remove(closed);
                        }
                        if (clients.Count < maxClients)
                        {
                            clients.Add(client);
                            continue;
                        }
                    }
                    client.Close();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        /// <summary>
        /// Writes the event to every connected client; a client that cannot be written to is
        /// dropped.
        /// </summary>
        public void SendEvent(string name, string data)
        {
            byte[] line = Encoding.UTF8.GetBytes(name + ":" + data + "\r\n");
            lock (clients)
            {
                for (int i = clients.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        clients[i].GetStream().Write(line, 0, line.Length);
                    }
                    catch (Exception)
                    {
                        clients[i].Close();
                        clients.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Sends "ConferenceStatus:room|ch;ch;..." for the room. The handle names no client here:
        /// every client gets it.
        /// </summary>
        public void SendConferenceStatus(SIPConferRoom room, IntPtr client)
        {
            string chans = "";
            foreach (SIPPBXChan chan in room.conf_chans)
                chans += chan.index.ToString() + ";";
            SendEvent("ConferenceStatus", room.conf_name + "|" + chans);
        }

        /// <summary>
        /// Sends the status of every conference room.
        /// </summary>
        public void SendConferenceStatus(IntPtr client)
        {
            foreach (SIPConferRoom room in pbx.sip_conferooms)
                SendConferenceStatus(room, client);
        }
    }
}
