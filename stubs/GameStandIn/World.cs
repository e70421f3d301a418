// Stand-in for the game's profile stats, corpses, networked objects and minimap: what the plug-in reads
// (some of it by reflection, as private members) and the private SpawnLoot it calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public string GetName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
}

public class PlayerStats
{
    public Dictionary<string, float> m_stats = new Dictionary<string, float>();
    public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
    public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
}

public class Ragdoll : MonoBehaviour
{
    /// <summary>Each item that SpawnLoot dropped into the world, with where it fell.</summary>
    public static readonly List<KeyValuePair<string, Vector3>> s_spawned = new List<KeyValuePair<string, Vector3>>();
    public Transform m_lootSpawnJoint;
    private string[] m_drops = new string[0];

    /// <summary>Stores the corpse's drops; their count goes into the ZDO under s_drops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string[] drops)
    {
        m_drops = drops;
        GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_drops, drops.Length);
    }

    public Vector3 GetAverageBodyPosition() { return transform.position; }

    private void SpawnLoot(Vector3 center)
    {
        int count = GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops, 0);
        for (int i = 0; i < count; i++) s_spawned.Add(new KeyValuePair<string, Vector3>(m_drops[i], center));
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool m_owner = true;

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_owner; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue) { int v; return m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
}

public static class ZDOVars
{
    public static readonly int s_drops = "drops".GetHashCode();
}

public class Minimap
{
    public static Minimap instance;
    // Explored cells, row-major, m_textureSize a side; each cell covers m_pixelSize metres.
    private readonly BitArray m_explored;
    private readonly int m_textureSize;
    private readonly float m_pixelSize;

    public Minimap(int textureSize, float pixelSize)
    {
        m_textureSize = textureSize; m_pixelSize = pixelSize;
        m_explored = new BitArray(textureSize * textureSize);
    }

    /// <summary>Marks the cells within radius of a world point, the map's centre being the world's origin.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int cx = (int)(p.x / m_pixelSize) + m_textureSize / 2, cy = (int)(p.z / m_pixelSize) + m_textureSize / 2;
        int r = (int)(radius / m_pixelSize);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }
}
