// Stand-in for the admin tool plug-in, in its own assembly so that it can be absent or loaded later:
// its version and the controls that the plug-in hooks by name. Only the map teleport does anything.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimAdminTool
{
    public static class PluginInfo
    {
        public const string Version = "2.0.4";
    }

    public sealed class SpawnRequest
    {
        public string PrefabName { get; set; }
    }

    public static class AdminActions
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnGodModeToggled(bool enabled) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnHealAllClicked() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void OnTimeOfDayChanged(float value) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SpawnPrefab(SpawnRequest request, int amount) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetSkill(string skill, float level) { }
    }

    public static class AdminEsp
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetCategoryEnabled(string category, bool enabled) { }
    }

    public static class AdminSpeeds
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetPercent(float percent) { }
    }

    public static class AdminFun
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetPercent(float percent) { }
    }

    public static class AdminPickup
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetRadius(float radius) { }
    }

    public static class AdminVirtualWorkbenches
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Open(string station) { }
    }

    public static class AdminToolRpcs
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RequestTerrainReset(float radius) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RequestWorldReset() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void RequestTool(string tool) { }
    }

    public static class AdminMapTeleport
    {
        /// <summary>Moves the local player to the clicked point of the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleClick(Vector3 worldPoint) { Player.m_localPlayer.transform.position = worldPoint; }
    }
}
