using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AppLib
{
    /// <summary>
    /// Class for discovering vfm servers in a LAN.
    /// </summary>
    public class DC
    {
        // delegate to invoke when new server found. 
        OnNewServerFound del;

        // member to client for broadcasting;
        UdpClient Client;

        // To stop listening
        bool IsStopped;

        /// <summary>
        /// Where hallo is sent; the broadcast address on port 41221 unless set.
        /// </summary>
        public IPEndPoint Target { get; set; } = new IPEndPoint(IPAddress.Broadcast, 41221);
        
        /// <summary>
        /// Initalize dc with server found delegate.
        /// </summary>
        /// <param name="del">The delegate to invoke when new server found.</param>
        public DC(OnNewServerFound del)
        {
            // store delegate.
            this.del = del;
        }

        /// <summary>
        /// Start dc.
        /// </summary>
        public void Start()
        {
            // stop not yet initiated.
            IsStopped = false;

            // Create udp client.
            this.CreateClient();

            // broadcast hallo.
            this.Init();

            // Listen to server found.
            this.InitRecieve();
        }

        /// <summary>
        /// Create UDP client.
        /// </summary>
        private void CreateClient()
        {
            // create client.
            this.Client = new UdpClient();

            // flag it as broadcast enabled.
            Client.EnableBroadcast = true;
        }

        /// <summary>
        /// Send Hallo.
        /// </summary>
        public void Init()
        {
            // Any send failure is swallowed, so Start still goes on to listen even when the hallo
            // could not go out. Before Start the client is null; that exception is swallowed as
            // well.
            try
            {
                // byte array to send.
                var data = Encoding.ASCII.GetBytes(L.Lpl("HALLO"));

                // broadcast to the target, port 41221 by default;
                Client.Send(data, data.Length, Target);
            }
            catch (Exception ex)
            {  // ignore.  
            }
        }

        /// <summary>
        /// Stop the client permanantely.
        /// </summary>
        public void Stop()
        {
            // Start always builds a new client, so a stopped instance can be started again.
            // Calling this before Start fails on the null client, and that exception is ignored.
            try
            {
                // clear the flag; closing the client ends the receive loop.
                IsStopped = false;

                // close.
                Client.Close();
            }
            catch (Exception ex)
            {
                // ignore stop exceptions.
            }
        }

        /// <summary>
        /// Start listening.
        /// </summary>
        private void InitRecieve()
        {
            // start receive handle.
            Task.Run(() => ReceiveHandle());
        }

        /// <summary>
        /// Receive thraed, do maximum resilience.
        /// </summary>
        private void ReceiveHandle()
        {
            // listen until stop.
            while (!IsStopped)
            {
                // This loop runs on a thread-pool thread, so the delegate is never invoked on the
                // UI thread. A reply is ';'-separated fields followed by a "!plasu" marker,
                // matched ignoring case. The marker must sit after index 0, so a reply with no
                // marker or a leading one is dropped. Example: "vfm-server;found;Name;Url!plasu"
                // splits into 4 fields. Each kind needs an exact field count: found 4, found-ip 5,
                // found-ip-pv 6. Any other count or kind is ignored. Only the first field is
                // lowercased before comparison. A non-numeric or overflowing pack version makes
                // int.Parse throw; that reply is skipped and listening continues. The same applies
                // to exceptions thrown by the delegate.
                try
                {
                    // from full address.
                    IPEndPoint FromIp = new IPEndPoint(IPAddress.Any, 0);

                    // recieve  the bytes.
                    var RecvBuffer = Client.Receive(ref FromIp);

                    // Convert bytes to string.
                    var result = Encoding.ASCII.GetString(RecvBuffer);

                    // plasu message.
                    var markerIndex = result.IndexOf(L.Lpl("!plasu"), StringComparison.OrdinalIgnoreCase);
                    
                    // if message exisits.
                    if (markerIndex > 0)
                    {
                        // parse message.
                        var subs = result.Substring(0, markerIndex).Split(';');

                        // ignore short messages; must be "vfm-server"
                        if (subs.Length >= 2 && subs[0].ToLower() == L.Lpl("vfm-server"))
                        {
                            // if ip found.
                            if (subs[1] == L.Lpl("found") && subs.Length == 4)
                            {
                                // if del exists.
                                if (this.del != null)
                                {
                                    // invoke with server item.
                                    this.del(new ServerItem { Name = subs[2], DisplayName = subs[2], RootUrl = subs[3] });
                                }
                            }
                            // if ip found.
                            else if (subs[1] == L.Lpl("found-ip") && subs.Length == 5)
                            {
                                // if del exists.
                                if (this.del != null)
                                {
                                    // invoke with server item.
                                    this.del(new ServerItem { Name = subs[2], DisplayName = subs[2], RootUrl = subs[3], AllowedOp = subs[4] });
                                }
                            }
                            // if ip found.
                            else if (subs[1] == L.Lpl("found-ip-pv") && subs.Length == 6)
                            {
                                // if del exists.
                                if (this.del != null)
                                {
                                    // invoke with server item.
                                    this.del(new ServerItem { Name = subs[2], DisplayName = subs[2], RootUrl = subs[3], AllowedOp = subs[4], PackVersion = int.Parse(subs[5])});
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // a reply that can't be parsed or handled is skipped; stop listening once
                    // the client fails (closed or never bound).
                    if (ex is SocketException || ex is InvalidOperationException)
                    {
                        // ObjectDisposedException derives from InvalidOperationException, so
                        // receiving on a closed client ends the loop here too.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server Item.
    /// </summary>
    public class ServerItem
    {
        /// <summary>
        /// Get or set the name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get or set the display name.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Get or set the root url.
        /// </summary>
        public string RootUrl { get; set; }

        /// <summary>
        /// Get or set the allowed operation.
        /// </summary>
        public string AllowedOp { get; set; }

        /// <summary>
        /// Get or set pack ver.
        /// </summary>
        public int PackVersion { get; set; }

        /// <summary>
        /// Create serer item.
        /// </summary>
        public ServerItem() 
        { 
            // allowed
            AllowedOp = L.Lpl("allow"); 

            // not set
            PackVersion = 0;
        }

        /// <summary>
        /// Return display name.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // return disp name.
            return DisplayName;
        }
    }
}
