using System;
using System.Collections.Generic;
using System.Linq;
using ObsaBex.ZalleTro;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state and Harmony patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleTro.Tests
{
    /// <summary>The host's part: a client connected to a server peer, and the plug-in created as the mod loader does.</summary>
    sealed class Host : IDisposable
    {
        public readonly ZNetPeer Peer = new ZNetPeer { m_socket = new ZSocket() };
        public readonly Player Player = NewCharacter<Player>("Player(Clone)", "Astrid", 100f, new ZDOID(1, 1));
        public readonly GameObject Manager = new GameObject("BepInEx_Manager");

        public Host(Minimap map = null)
        {
            ZNet.instance = new ZNet { m_serverPeer = Peer };
            Chat.instance = new Chat();
            Player.m_localPlayer = Player;
            Game.instance = new Game { m_playerProfile = new PlayerProfile { m_playerName = "Astrid", m_playerID = 77 } };
            Minimap.instance = map ?? new Minimap(330, 64f);
            Manager.AddComponent<ClientCompanion>();
        }

        public ZRpc Rpc { get { return Peer.m_rpc; } }

        public void Run(float seconds) { EngineLoop.Run(seconds); }

        public void Ack(string text = "ok") { Rpc.Receive("ObsaBex_QolAck_v1", text); }

        /// <summary>Runs the first scan, which sends the hello, and acks it as the server.</summary>
        public Host Acked(string text = "ok")
        {
            Run(0.25f);
            Ack(text);
            return this;
        }

        /// <summary>The first argument of each call of that name the server received.</summary>
        public List<string> Sent(string name, ZRpc rpc = null)
        {
            return (rpc ?? Rpc).Sent.Where(c => c.Key == name).Select(c => (string)c.Value[0]).ToList();
        }

        public string LastHello() { return Sent("ObsaBex_QolHello_v1").Last(); }

        public static T NewCharacter<T>(string prefab, string name, float health, ZDOID id) where T : Character, new()
        {
            T c = new GameObject(prefab).AddComponent<T>();
            c.m_name = name;
            c.m_health = c.m_maxHealth = health;
            c.m_zdoid = id;
            return c;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Manager);
            ZNet.instance = null; Player.m_localPlayer = null; Game.instance = null; Minimap.instance = null; Chat.instance = null;
        }
    }
}
