using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ZalleTro.Tests
{
    public class FogTests
    {
        private const string Fog = "ObsaBex_MapFog_v1";

        [Fact]
        public void ExploredMapIsSampledAndSentOncePerConnection()
        {
            // 32 m cells: output cell (184, 133) samples mask cell (165 + 2 * 19, 165 - 2 * 32) = (203, 101).
            Minimap map = new Minimap(330, 32f);
            // A radius of 0 explores only the one cell that the point falls in.
            map.Explore(new Vector3(38 * 32f, 0f, -64 * 32f), 0f);
            using Host host = new Host(map).Acked();
            host.Run(5f);
            string fog = Assert.Single(host.Sent(Fog));
            // The payload is the side length, a tab, then Base64; Substring(4) skips "330\t".
            Assert.StartsWith("330\t", fog);
            byte[] bits = Convert.FromBase64String(fog.Substring(4));
            // 330 × 330 = 108900 bits, which round up to 13613 bytes.
            Assert.Equal(13613, bits.Length);
            int di = 133 * 330 + 184;
            // Bits are packed low bit first: di = 44074 lands in byte 5509 as bit 2, so the one
            // non-zero byte is 5509:4.
            Assert.Equal(new[] { (di >> 3) + ":" + (1 << (di & 7)) }, Enumerable.Range(0, bits.Length).Where(i => bits[i] != 0).Select(i => i + ":" + bits[i]));

            host.Run(35f);
            Assert.Single(host.Sent(Fog));
            Assert.EndsWith(";fog=one-shot-complete", host.LastHello());
        }

        [Fact]
        public void RepeatSyncResendsAChangedMapAtTheClampedInterval()
        {
            string path = Path.Combine("BepInEx", "config", "obsabex.velribex.companion.client.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file has to exist before the Host is built, because the plug-in reads its config
            // when it is constructed.
            File.WriteAllText(path, "[Fog]\nRepeatSync = true\nRepeatIntervalSeconds = 1\n");
            try
            {
                Minimap map = new Minimap(330, 64f);
                using Host host = new Host(map).Acked();
                host.Run(5f);
                map.Explore(new Vector3(0f, 0f, 0f), 0f);
                // The 1 s interval is clamped to 5 s, so the next scan is at 10 s.
                host.Run(4.5f);
                Assert.Single(host.Sent(Fog));
                host.Run(0.5f);
                // Only the five seconds after the new Explore make a second upload, so an
                // unchanged map is not resent.
                Assert.Equal(2, host.Sent(Fog).Count);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// A server-native ack, a 32-cell mask and a zero cell size each stop the upload, and each
        /// is named in the hello's fog state.
        /// </summary>
        [Theory]
        [InlineData(330, 64f, "ok;fog=server-native", "server-native")]
        [InlineData(32, 64f, "ok", "bad-mask-1024")]
        [InlineData(330, 0f, "ok", "bad-pixel-size")]
        public void NoFogIsSentWithServerNativeFogOrABadMap(int size, float pixel, string ack, string state)
        {
            using Host host = new Host(new Minimap(size, pixel)).Acked(ack);
            host.Run(10f);
            Assert.Empty(host.Sent(Fog));
            Assert.EndsWith(";fog=" + state, host.LastHello());
        }
    }
}
