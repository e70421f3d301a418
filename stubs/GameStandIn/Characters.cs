// Stand-in for the game's characters and hits: health, boss and player flags, the damage path through
// ApplyDamage to OnDeath, and a burning status effect whose tick deals untyped damage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health, m_maxHealth;
    public ZDOID m_zdoid;

    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth; }
    public string GetHoverName() { return m_name; }
    public ZDOID GetZDOID() { return m_zdoid; }

    /// <summary>
    /// Damage applies the hit at once, with no network call and no resistances, unlike the game,
    /// which sends it to the owner by RPC first.
    /// </summary>
    public void Damage(HitData hit) { ApplyDamage(hit); }

    /// <summary>Health falls by the hit's total damage, not below 0; at 0 the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit)
    {
        m_health = Math.Max(0f, m_health - hit.m_damage.GetTotalDamage());
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public override bool IsPlayer() { return true; }
    public string GetPlayerName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { Console.WriteLine(m_name + " died"); }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class Utils
{
    /// <summary>The object's name less a "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
    }
}

public class SE_Burning
{
    public Character m_character;
    public float m_damagePerTick;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffect(float dt)
    {
        HitData hit = new HitData();
        hit.m_damage.m_damage = m_damagePerTick;
        m_character.Damage(hit);
    }
}
