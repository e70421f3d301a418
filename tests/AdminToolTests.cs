/*
 * Starts the plug-in while the admin tool assembly is still absent, then loads it, uses its
 * controls and checks what the plug-in sends to the server. The hello must first report the tool
 * absent. After the load the plug-in gets five seconds to hook the tool. Each use should then come
 * back as one audit line in a set order, and the hello should finally report the tool's version
 * and hook count.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimAdminTool;
using Xunit;

namespace ZalleTro.Tests
{
    // The only test that loads the admin tool, so that it is absent when the plug-in starts.
    public class AdminToolTests
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UseTool()
        {
            AdminActions.OnGodModeToggled(true);
            // The repeated toggle with the same value adds no second GodMode line to the expected
            // audit below.
            AdminActions.OnGodModeToggled(true);
            AdminActions.OnHealAllClicked();
            AdminActions.SpawnPrefab(new SpawnRequest { PrefabName = "Troll" }, 2);
            AdminSpeeds.SetPercent(150f);
            AdminToolRpcs.RequestWorldReset();
            // The player starts at the origin, so this 19 m move has no audit line, while the 100
            // m move after it has one.
            AdminMapTeleport.HandleClick(new Vector3(19f, 0f, 0f));
            AdminMapTeleport.HandleClick(new Vector3(19f, 0f, 100f));
            for (int i = 0; i < 20; i++) AdminFun.SetPercent(i);
        }

        [Fact]
        public void ToolLoadedLaterIsHookedAndEachUseAudited()
        {
            using Host host = new Host();
            host.Run(0.25f);
            Assert.Contains(";AdminTool=absent;", host.LastHello());

            // The tool appears only after the plug-in is running, so the hooks must be put on a
            // tool that is loaded later.
            Assembly.Load("AdminToolStandIn");
            host.Run(5f);
            UseTool();
            host.Ack();
            host.Run(0.25f);
            Assert.Equal(new[] {
                "AdminTool.GodMode\tattempt: enabled=True",
                "AdminTool.HealAll\tattempt",
                "AdminTool.SpawnPrefab\tattempt: request=Troll amount=2",
                "AdminTool.Speed\tattempt: percent=150",
                "AdminTool.RequestWorldReset\tattempt",
                "AdminTool.MapTeleport\tteleported 100.0m: (19.0, 0.0, 0.0) -> (19.0, 0.0, 100.0)",
                "AdminTool.Fun\tattempt: percent=0" }, host.Sent("ObsaBex_QolAudit_v1").GetRange(0, 7));
            // The 24 lines are the six above plus 18 of the 20 Fun calls (percent 0 to 17); the
            // last two come with the next run.
            Assert.Equal(24, host.Sent("ObsaBex_QolAudit_v1").Count);
            host.Run(0.25f);
            Assert.Equal(26, host.Sent("ObsaBex_QolAudit_v1").Count);

            host.Run(5f);
            // 14 is every control of the tool: five in AdminActions, three in AdminToolRpcs and
            // one in each of the other six classes.
            Assert.Contains(";AdminTool=2.0.4;hooks=14;failures=0;", host.LastHello());
        }
    }
}
