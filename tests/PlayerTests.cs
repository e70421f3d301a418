using System.Linq;
using UnityEngine;
using Xunit;

namespace ZalleTro.Tests
{
    public class PlayerTests
    {
        private const string Stats = "ObsaBex_PlayerStats_v1";
        private const string Combat = "ObsaBex_Combat_v1";

        private static HitData Hit(Character attacker, HitData.DamageTypes damage)
        {
            return new HitData { m_attacker = attacker, m_damage = damage };
        }

        [Fact]
        public void StatsGoOutSortedWithoutZerosWhenChangedOrDue()
        {
            using Host host = new Host().Acked();
            PlayerStats stats = Game.instance.GetPlayerProfile().m_playerStats[0];
            stats.m_stats["Jumps"] = 31.5f; stats.m_stats["Deaths"] = 2f; stats.m_stats["Builds"] = 0f;
            stats.m_enemyStats[0]["Greyling"] = 3f;
            stats.m_pickableStats["Raspberry"] = 12f;
            host.Run(15f);
            Assert.Equal(new[] { "{\"schema\":2,\"character\":\"Astrid\",\"player_id\":77,\"stats\":{\"Deaths\":2,\"Jumps\":31.5},\"enemies\":{\"Greyling\":3},"
                + "\"food\":{},\"pieces\":{},\"crafted\":{},\"picked_up\":{},\"harvested\":{\"Raspberry\":12}}" }, host.Sent(Stats));

            host.Run(15f);
            Assert.Single(host.Sent(Stats));
            stats.m_stats["Deaths"] = 3f;
            host.Run(15f);
            Assert.Contains("\"Deaths\":3,", host.Sent(Stats)[1]);
            host.Run(300f);
            Assert.Equal(3, host.Sent(Stats).Count);
        }

        [Fact]
        public void HitOnABossIsReported()
        {
            using Host host = new Host().Acked();
            Character boss = Host.NewCharacter<Character>("Eikthyr(Clone)", "Eikthyr", 500f, new ZDOID(0, 42));
            boss.m_boss = true;
            boss.Damage(Hit(host.Player, new HitData.DamageTypes { m_slash = 30f }));
            Assert.Equal(new[] { "damage\tAstrid\tEikthyr\t30\t1\t0\tPlayer\tEikthyr\t0\t1\t0\t1:1\t0:42\t500\tphysical" }, host.Sent(Combat));
        }

        [Fact]
        public void CombatCategoryAndKillFollowTheHitAndOnlyRealLossesAreReported()
        {
            using Host host = new Host().Acked();
            Character boss = Host.NewCharacter<Character>("Eikthyr(Clone)", "Eikthyr", 100f, new ZDOID(0, 42));
            boss.m_boss = true;
            Character wolf = Host.NewCharacter<Character>("Wolf(Clone)", "Wolf", 50f, new ZDOID(0, 7));
            Character deer = Host.NewCharacter<Character>("Deer(Clone)", "Deer", 20f, new ZDOID(0, 8));

            boss.Damage(Hit(host.Player, new HitData.DamageTypes { m_fire = 10f }));
            boss.Damage(Hit(host.Player, new HitData.DamageTypes { m_slash = 5f, m_frost = 5f }));
            new SE_Burning { m_character = boss, m_damagePerTick = 4f }.UpdateStatusEffect(1f);
            boss.Damage(Hit(null, new HitData.DamageTypes { m_damage = 4f }));
            deer.Damage(Hit(wolf, new HitData.DamageTypes { m_pierce = 8f }));
            boss.Damage(Hit(host.Player, new HitData.DamageTypes()));
            boss.Damage(Hit(host.Player, new HitData.DamageTypes { m_blunt = 500f }));

            Assert.Equal(new[] { "Astrid magical 10 0", "Astrid unclassified 10 0", "environment dot 4 0", "environment unclassified 4 0", "Astrid physical 72 1" },
                host.Sent(Combat).Select(p => p.Split('\t')).Select(f => f[1] + " " + f[14] + " " + f[3] + " " + f[10]));
        }

        [Fact]
        public void OnlyTheLocalPlayersDeathIsReportedAtMostOnceInThreeSeconds()
        {
            using Host host = new Host();
            host.Run(3.25f);
            host.Ack();
            Player other = Host.NewCharacter<Player>("Player(Clone)", "Bjorn", 10f, new ZDOID(2, 1));
            HitData lethal = Hit(null, new HitData.DamageTypes { m_damage = 1000f });
            other.Damage(lethal);
            host.Player.Damage(lethal);
            host.Player.Damage(lethal);
            host.Run(3f);
            host.Player.Damage(lethal);
            Assert.Equal(new[] { "Astrid", "Astrid" }, host.Sent("ObsaBex_PlayerDeath_v1"));
        }

        private static Ragdoll Corpse(bool owner, Transform joint)
        {
            GameObject corpse = new GameObject("Boar_ragdoll(Clone)");
            corpse.transform.position = new Vector3(4f, 5f, 6f);
            corpse.AddComponent<ZNetView>().m_owner = owner;
            Ragdoll ragdoll = corpse.AddComponent<Ragdoll>();
            ragdoll.m_lootSpawnJoint = joint;
            return ragdoll;
        }

        private static string[] Spawned()
        {
            return Ragdoll.s_spawned.Select(d => d.Key + "@" + d.Value.x + "," + d.Value.y + "," + d.Value.z).ToArray();
        }

        [Fact]
        public void OwnedRagdollSpawnsItsLootAtOnce()
        {
            using Host host = new Host().Acked();
            Ragdoll.s_spawned.Clear();
            Transform joint = new GameObject("Hips").transform;
            joint.position = new Vector3(1f, 2f, 3f);
            Ragdoll ragdoll = Corpse(true, joint);
            ragdoll.Setup(new[] { "LeatherScraps", "RawMeat" });
            Assert.Equal(new[] { "LeatherScraps@1,2,3", "RawMeat@1,2,3" }, Spawned());
            Assert.Equal(0, ragdoll.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops, -1));
        }

        [Fact]
        public void RagdollLootNeedsOwnerAndDropsAndFallsBackToTheBody()
        {
            using Host host = new Host().Acked();
            Ragdoll.s_spawned.Clear();
            Ragdoll other = Corpse(false, null);
            other.Setup(new[] { "RawMeat" });
            Corpse(true, null).Setup(new string[0]);
            Assert.Empty(Spawned());
            Assert.Equal(1, other.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops, -1));

            Corpse(true, null).Setup(new[] { "Coins" });
            Assert.Equal(new[] { "Coins@4,5,6" }, Spawned());
        }
    }
}
