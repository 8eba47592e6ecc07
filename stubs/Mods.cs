// Stand-ins for the six optional mods that ProfileFixes repairs, each a plugin with the GUID and
// version that the plugin checks, doing its plain work on the members that the plugin patches.
// Those members are kept out of line, so that every caller goes through the patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LevelScaling
{
    [BepInPlugin("Swaggies.LevelScaling", "LevelScaling", "1.0.0")]
    public class LevelScalingPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new Harmony("Swaggies.LevelScaling");
            harmony.Patch(AccessTools.Method(typeof(EnemyRigidbody), "Awake"),
                postfix: new HarmonyMethod(typeof(Patches.EnemyRigidbodyPatch), nameof(Patches.EnemyRigidbodyPatch.AwakeP)));
            harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "Update"),
                postfix: new HarmonyMethod(typeof(Patches.PlayerHealthPatch), nameof(Patches.PlayerHealthPatch.UpdateP)));
        }
    }
}

namespace LevelScaling.Patches
{
    public static class EnemyRigidbodyPatch
    {
        public const float GrabForceScale = 1.5f;

        /// <summary>Scales the enemy's grab force; it expects every enemy to have one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AwakeP(ref EnemyRigidbody __instance)
        {
            GrabForce grabForce = __instance.grabForceNeeded;
            grabForce.amount = grabForce.amount * GrabForceScale;
        }
    }

    public static class PlayerHealthPatch
    {
        public const int ScaledMaxHealth = 150;

        /// <summary>Scales the local player's health; it expects a local avatar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateP(ref PlayerHealth __instance)
        {
            if (PlayerAvatar.instance.gameObject == __instance.gameObject) __instance.maxHealth = ScaledMaxHealth;
        }
    }
}

namespace REPO_All_Shop_Items_in_Level
{
    [BepInPlugin("REPO_All_Shop_Items_in_Level", "REPO_All_Shop_Items_in_Level", "1.0.0")]
    public class AllShopItemsPlugin : BaseUnityPlugin
    {
        /// <summary>Places a random shop item in the volume unless the volume was used already.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RandomItemSpawn(ValuableVolume volume)
        {
            if (volume.GetComponent<UsedVolumeTracker>()) return false;
            new GameObject("Random Shop Item").transform.SetParent(volume.transform, false);
            return true;
        }
    }

    /// <summary>Marks a volume that an item or a cosmetic already uses.</summary>
    public class UsedVolumeTracker : MonoBehaviour { }
}

namespace ShopPlus
{
    [BepInPlugin("zichen.shopplus", "ShopPlus", "1.0.0")]
    public class ShopPlusPlugin : BaseUnityPlugin
    {
        /// <summary>Items that share a key share one stock count.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSpecialShopItemLimitKey(Item item) => "item:" + item.name;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsGroundPackItemCandidate(Item item) => item.maxAmountInShop > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryApplyShopPlusItemLimitOverride(Item item, int limit, int maximum)
        {
            item.maxAmountInShop = Mathf.Min(limit, maximum);
            return true;
        }
    }
}

namespace LateJoinPlus
{
    [BepInPlugin("ricketywrecked.repo.latejoinplus", "LateJoinPlus", "1.0.0")]
    public class LateJoinPlusPlugin : BaseUnityPlugin { }
}

namespace LateJoinPlus.Core
{
    public static class L
    {
        public static (string, string)[] Languages = { ("en-US", "English") };
    }
}

namespace LateJoinPlus.Client
{
    public static class ModuleEstimate
    {
        public static int EstimatesMade;

        /// <summary>Runs every frame and estimates the level's modules for players who join late.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick() => EstimatesMade++;
    }
}

namespace RepoSteamNetworking
{
    [BepInPlugin("com.rune580.reposteamnetworking", "RepoSteamNetworking", "0.1.3")]
    public class RepoSteamNetworkingPlugin : BaseUnityPlugin { }
}

namespace RepoSteamNetworking.Networking
{
    public class SteamUserConnection
    {
        public uint ConnectionId;
        public ulong SteamId;
    }

    public class RepoNetworkSocketManager
    {
        public readonly List<SteamUserConnection> _steamUserConnections = new List<SteamUserConnection>();
        public readonly Dictionary<uint, int> _connectionIdSteamUserConnectionLut = new Dictionary<uint, int>();
        public readonly Dictionary<ulong, int> _steamIdSteamUserConnectionLut = new Dictionary<ulong, int>();

        /// <summary>Drops the connection from the list; the lookup tables keep their indexes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveSteamUserConnection(SteamUserConnection connection) => _steamUserConnections.Remove(connection);
    }
}

namespace TFS_Mimics
{
    [BepInPlugin("TFS_Mimics", "TFS_Mimics", "1.2.0")]
    public class TFS_Mimics : BaseUnityPlugin
    {
        /// <summary>PCM16: each sample scaled by 32767, two bytes in the machine's order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ConvertFloatArrayToByteArray(float[] samples)
        {
            List<byte> bytes = new List<byte>();
            foreach (float sample in samples) bytes.AddRange(BitConverter.GetBytes((short)(sample * short.MaxValue)));
            return bytes.ToArray();
        }
    }
}
