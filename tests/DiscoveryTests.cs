/*
 * A loopback UDP peer plays the server. It is handed over as Target, must receive HALLO, and
 * answers with six replies from the same socket. Three of those replies are expected at the
 * callback in the order sent, and none after Stop.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.App;
using Xunit;

namespace AppLib.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void ServersAnsweringHalloAreReportedAndOtherRepliesIgnored()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var found = new List<ServerItem>();
                // The callback runs off the test thread, so the list is locked both where it is
                // added to and where it is counted.
                var dc = new DC(s => { lock (found) found.Add(s); }) { Target = (IPEndPoint)peer.Client.LocalEndPoint };
                dc.Start();

                IPEndPoint client = null;
                Assert.Equal("HALLO", Encoding.ASCII.GetString(peer.Receive(ref client)));
                // The first three replies are expected to be dropped: a different prefix, five
                // fields after found, and a missing !plasu ending. The upper-case Annex with deny
                // and Lab with allow and 12 are kept.
                foreach (var reply in new[]
                {
                    "other-server;found;X;http://x/!plasu",
                    "vfm-server;found;Too;Many;Fields!plasu",
                    "vfm-server;found;NoEnd;http://n/",
                    "vfm-server;found;Main School;http://10.0.0.5/!plasu",
                    "VFM-SERVER;found-ip;Annex;http://10.0.0.6/;deny!plasu",
                    "vfm-server;found-ip-pv;Lab;http://10.0.0.7/;allow;12!plasu"
                })
                {
                    var bytes = Encoding.ASCII.GetBytes(reply);
                    peer.Send(bytes, bytes.Length, client);
                }
                Assert.True(Host.WaitFor(() => { lock (found) return found.Count == 3; }));
                Assert.Equal(new[] { "Main School", "Annex", "Lab" }, found.ConvertAll(s => s.DisplayName));
                Assert.Equal("http://10.0.0.5/", found[0].RootUrl);
                Assert.Equal("allow", found[0].AllowedOp);
                Assert.Equal("deny", found[1].AllowedOp);
                Assert.Equal(12, found[2].PackVersion);

                dc.Stop();
                // This reply comes after Stop and must not be counted; the sleep leaves time for
                // one to arrive.
                var late = Encoding.ASCII.GetBytes("vfm-server;found;Late;http://l/!plasu");
                peer.Send(late, late.Length, client);
                Thread.Sleep(200);
                Assert.Equal(3, found.Count);
            }
        }
    }
}
