using Xunit;

namespace ZalleTro.Tests
{
    public class LinkTests
    {
        private const string Hello = "ObsaBex_QolHello_v1";

        [Fact]
        public void HelloGoesOutEveryTenSecondsAndAnAckCanSwitchToServerNativeFog()
        {
            using Host host = new Host();
            host.Run(0.25f);
            string hello = Assert.Single(host.Sent(Hello));
            Assert.StartsWith("1.3.12;ZalleTro;coverage=active;netprobe=1;AdminTool=", hello);
            // No transport reading is in the hello yet, a quarter second after start.
            Assert.EndsWith(";transport=unavailable;fog=pending", hello);

            // The ack is parsed without regard to case: "FOG=Server-Native" gives the state
            // server-native.
            host.Ack("v=2;FOG=Server-Native");
            host.Run(10f);
            Assert.Equal(2, host.Sent(Hello).Count);
            Assert.EndsWith(";fog=server-native", host.LastHello());
        }

        [Fact]
        public void ANewConnectionStartsOverAndIgnoresTheOldOnesAck()
        {
            using Host host = new Host().Acked();
            ZRpc old = host.Rpc;
            // A new ZRpc on the peer counts as a new connection, and the hello goes out on it at
            // once.
            host.Peer.m_rpc = new ZRpc();
            host.Run(0.25f);
            Assert.Single(host.Sent(Hello));

            // Unacked, the fog tick keeps waiting; the old connection's ack would have made it server-native.
            old.Receive("ObsaBex_QolAck_v1", "fog=server-native");
            host.Run(10f);
            Assert.EndsWith(";fog=waiting", host.LastHello());

            host.Peer.m_ready = false;
            host.Run(0.25f);
            host.Peer.m_ready = true;
            host.Run(0.25f);
            // The third hello comes from the peer becoming ready again, well inside the ten-second
            // interval.
            Assert.Equal(3, host.Sent(Hello).Count);
        }

        [Fact]
        public void ProbeIsAnsweredWithItsSequence()
        {
            using Host host = new Host();
            host.Run(0.25f);
            host.Rpc.Receive("ObsaBex_NetProbe_v1", "17");
            // A probe with an empty sequence gets no reply.
            host.Rpc.Receive("ObsaBex_NetProbe_v1", "");
            Assert.Equal(new[] { "17" }, host.Sent("ObsaBex_NetReply_v1"));
        }

        [Fact]
        public void HelloCarriesTheSampledTransportMetrics()
        {
            using Host host = new Host();
            ZSocket socket = (ZSocket)host.Peer.m_socket;
            socket.m_localQuality = 0.9f; socket.m_remoteQuality = 0.8f; socket.m_outByteSec = 1200f; socket.m_inByteSec = 3400f;
            host.Run(0.5f);
            foreach (int ping in new[] { 40, 50, 45 })
            {
                socket.m_ping = ping;
                host.Run(1f);
            }
            // A new connection sends the hello at once.
            host.Peer.m_rpc = new ZRpc();
            host.Run(0.25f);
            // 45.0, 40.0 and 50.0 are the mean, least and greatest of the three pings and 3 is
            // their count; 7.5 matches the mean step between pings that follow each other, (10 +
            // 5) / 2.
            Assert.Contains(";transport=45,0.9,0.8,1200,3400,45.0,40.0,50.0,7.5,3;", host.LastHello());
        }

        [Fact]
        public void ServerChatShowsUnderItsTitleOrVelriBex()
        {
            using Host host = new Host();
            host.Run(0.25f);
            host.Rpc.Receive("ObsaBex_ServerChat_v1", "", "Welcome");
            host.Rpc.Receive("ObsaBex_ServerChat_v1", "Odin", "Hail");
            // A text that is only whitespace adds no chat line; an empty title shows as VelriBex.
            host.Rpc.Receive("ObsaBex_ServerChat_v1", "Odin", " ");
            Assert.Equal(new[] { "VelriBex: Welcome", "Odin: Hail" }, Chat.instance.m_lines);
        }
    }
}
