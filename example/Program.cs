// The start: plays the host. It sets up the stand-in game as a client connected to a server, loads the
// admin tool, creates the plug-in as the mod loader does, runs game time, plays the server and the game
// around the plug-in, then prints what the server received and what the player saw.
using System;
using System.Linq;
using HarmonyLib;
using ObsaBex.ZalleTro;
using UnityEngine;
using ValheimAdminTool;

ZNetPeer server = new ZNetPeer { m_socket = new ZSocket { m_ping = 48, m_localQuality = 0.92f, m_remoteQuality = 0.88f, m_outByteSec = 1800f, m_inByteSec = 5200f } };
ZNet.instance = new ZNet { m_serverPeer = server };
Chat.instance = new Chat();
Player player = NewCharacter<Player>("Player(Clone)", "Astrid", 100f, new ZDOID(7001, 1));
Player.m_localPlayer = player;
PlayerProfile profile = new PlayerProfile { m_playerName = "Astrid", m_playerID = 7001 };
profile.m_playerStats[0].m_stats["Deaths"] = 3f;
profile.m_playerStats[0].m_stats["Jumps"] = 412f;
profile.m_playerStats[0].m_enemyStats[0]["Greyling"] = 17f;
profile.m_playerStats[0].m_itemCraftStats["AxeStone"] = 1f;
Game.instance = new Game { m_playerProfile = profile };
Minimap.instance = new Minimap(2048, 12f);
Minimap.instance.Explore(new Vector3(0f, 0f, 0f), 1500f);
Minimap.instance.Explore(new Vector3(2500f, 0f, -900f), 800f);
Console.WriteLine("Admin tool loaded: " + PluginInfo.Version);

GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<ClientCompanion>();
EngineLoop.Run(4f);

// The server acks the hello, probes the link and writes to the chat.
server.m_rpc.Receive("ObsaBex_QolAck_v1", "ok;fog=client");
server.m_rpc.Receive("ObsaBex_NetProbe_v1", "17");
server.m_rpc.Receive("ObsaBex_ServerChat_v1", "", "Welcome to VelriBex");

// A boss fight: the player hits the boss, the boss kills the player, a deer's corpse leaves loot.
Character boss = NewCharacter<Character>("Eikthyr(Clone)", "Eikthyr", 500f, new ZDOID(0, 42));
boss.m_boss = true;
boss.Damage(new HitData { m_attacker = player, m_damage = new HitData.DamageTypes { m_slash = 35f } });
player.Damage(new HitData { m_attacker = boss, m_damage = new HitData.DamageTypes { m_lightning = 120f } });
GameObject corpse = new GameObject("Deer_ragdoll(Clone)");
corpse.transform.position = new Vector3(12f, 30f, -8f);
corpse.AddComponent<ZNetView>();
corpse.AddComponent<Ragdoll>().Setup(new[] { "DeerHide", "RawMeat" });

// A few admin tool uses and a map teleport.
AdminActions.OnGodModeToggled(true);
AdminActions.SpawnPrefab(new SpawnRequest { PrefabName = "Troll" }, 1);
AdminSpeeds.SetPercent(150f);
AdminMapTeleport.HandleClick(new Vector3(640f, 32f, -210f));

EngineLoop.Run(16f);
UnityEngine.Object.Destroy(manager);
Console.WriteLine("Plug-in destroyed; its hooks remain: " + Harmony.HasAnyPatches("obsabex.velribex.companion.client"));

foreach (var call in server.m_rpc.Sent)
{
    string sent = string.Join(" | ", call.Value.Select(a => Convert.ToString(a).Replace('\t', '|')));
    Console.WriteLine("server <- " + call.Key + ": " + (sent.Length > 160 ? sent.Substring(0, 160) + "..." : sent));
}
foreach (string line in Chat.instance.m_lines) Console.WriteLine("chat: " + line);
foreach (var drop in Ragdoll.s_spawned) Console.WriteLine("loot: " + drop.Key + " at (" + drop.Value.x + ", " + drop.Value.y + ", " + drop.Value.z + ")");

static T NewCharacter<T>(string prefab, string name, float health, ZDOID id) where T : Character, new()
{
    T c = new GameObject(prefab).AddComponent<T>();
    c.m_name = name;
    c.m_health = c.m_maxHealth = health;
    c.m_zdoid = id;
    return c;
}
