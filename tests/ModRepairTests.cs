/*
 * Checks the plugin's repairs to other loaded mods by calling those mods' methods directly after
 * the shared load in Game. Each test builds the state a method reads, such as shop purchase
 * counts, valuable volumes or Steam connection tables, and asserts the repaired result. Two tests
 * also load another plugin class under the same GUID with a different version through
 * PatchesAnotherVersion. They confirm that the repair installer then leaves the method unpatched,
 * and the loaded mod's entry is put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LateJoinPlus.Client;
using REPO_All_Shop_Items_in_Level;
using RepoSteamNetworking.Networking;
using Xunit;

public class ModRepairTests
{
    /// <summary>
    /// Declares the Steam networking mod's GUID with another version, so the installer's check on
    /// the loaded version can be exercised.
    /// </summary>
    [BepInPlugin("com.rune580.reposteamnetworking", "RepoSteamNetworking", "0.1.4")]
    private class NewerSteamNetworking : BaseUnityPlugin { }

    [BepInPlugin("TFS_Mimics", "TFS_Mimics", "1.2.1")]
    private class NewerMimics : BaseUnityPlugin { }

    /// <summary>
    /// The cast through object lets any T be requested without a constraint on it.
    /// </summary>
    private static T Mod<T>(string guid) => (T)(object)Chainloader.PluginInfos[guid].Instance;

    /// <summary>Runs the installer with another version of the mod loaded and tells whether it patched the method.</summary>
    private static bool PatchesAnotherVersion(Type newer, string guid, string installer, System.Reflection.MethodBase method)
    {
        // The loaded entry is saved first because Load replaces it for this GUID, and the finally
        // block puts it back so later tests see the original mod.
        PluginInfo installed = Chainloader.PluginInfos[guid];
        Chainloader.Load(newer);
        // The result is true only when the fresh Harmony id made by Install appears among the
        // method's patch owners.
        try { return Harmony.GetPatchInfo(method).Owners.Contains(Game.Install(installer).Id); }
        finally { Chainloader.PluginInfos[guid] = installed; }
    }

    [Fact]
    public void ShopPlusGivesTheLeafBlowerItsOwnStockAndRestocksCrystals()
    {
        Game.World("Level - Shop");
        // Making the current level the shop level is what lets the override apply; it is cleared
        // below, after which the crystal falls back to 2.
        RunManager.instance.levelShop = RunManager.instance.levelCurrent;
        ShopPlus.ShopPlusPlugin shopPlus = Mod<ShopPlus.ShopPlusPlugin>("zichen.shopplus");
        Item blower = new Item { name = "Item Leaf Blower" }, crystal = new Item { name = "Item Power Crystal" }, gun = new Item { name = "Item Gun" };
        Assert.Equal("tool:leaf-blower", shopPlus.GetSpecialShopItemLimitKey(blower));
        Assert.Equal("item:Item Gun", shopPlus.GetSpecialShopItemLimitKey(gun));
        Assert.False(shopPlus.IsGroundPackItemCandidate(blower));
        Assert.True(shopPlus.IsGroundPackItemCandidate(gun));
        StatsManager.instance.itemsPurchased["Item Power Crystal"] = 3;
        StatsManager.instance.itemsPurchased["Item Gun"] = 3;
        // With 3 bought of each, the crystal takes the second limit, 5, while the gun keeps the
        // first, 2.
        shopPlus.TryApplyShopPlusItemLimitOverride(crystal, 2, 5);
        shopPlus.TryApplyShopPlusItemLimitOverride(gun, 2, 5);
        Assert.Equal((5, 2), (crystal.maxAmountInShop, gun.maxAmountInShop));
        RunManager.instance.levelShop = null;
        shopPlus.TryApplyShopPlusItemLimitOverride(crystal, 2, 5);
        Assert.Equal(2, crystal.maxAmountInShop);
    }

    [Fact]
    public void VolumesUsedByCosmeticsAndRandomItemsCarryOneTracker()
    {
        Game.World();
        ValuableDirector director = Game.Make<ValuableDirector>("Valuable Director");
        director.cosmeticWorldObjectSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup { volume = ValuableVolume.Type.Small });
        ValuableVolume[] small = { Game.Make<ValuableVolume>("Small"), Game.Make<ValuableVolume>("Small") };
        // One list per volume type, indexed by casting ValuableVolume.Type.
        List<ValuableVolume>[] volumes = Enumerable.Range(0, 7).Select(_ => new List<ValuableVolume>()).ToArray();
        int[] taken = new int[7];
        // The first call runs with every list empty; the second runs with small[0] available.
        director.SpawnCosmeticWorldObject(SemiFunc.Rarity.Common, taken, volumes);
        volumes[(int)ValuableVolume.Type.Small].Add(small[0]);
        director.SpawnCosmeticWorldObject(SemiFunc.Rarity.Common, taken, volumes);
        // The used volume ends up with exactly one tracker.
        Assert.Single(small[0].GetComponentsInChildren<UsedVolumeTracker>(true));

        AllShopItemsPlugin allItems = Mod<AllShopItemsPlugin>("REPO_All_Shop_Items_in_Level");
        // A volume already taken by a cosmetic is refused and gets no second tracker; a fresh
        // volume is taken once and then refused.
        Assert.False(allItems.RandomItemSpawn(small[0]));
        Assert.Single(small[0].GetComponentsInChildren<UsedVolumeTracker>(true));
        Assert.True(allItems.RandomItemSpawn(small[1]));
        Assert.False(allItems.RandomItemSpawn(small[1]));
        Assert.Single(small[1].GetComponentsInChildren<UsedVolumeTracker>(true));
    }

    [Fact]
    public void RemovingASteamConnectionShiftsBothIndexTables()
    {
        RepoNetworkSocketManager manager = new RepoNetworkSocketManager();
        for (int i = 0; i < 5; i++)
        {
            // Five connections sit at indexes 0 to 4, with connection ids 0 to 4 and Steam ids 100
            // to 104 mapped to the same indexes.
            manager._steamUserConnections.Add(new SteamUserConnection { ConnectionId = (uint)i, SteamId = 100UL + (ulong)i });
            manager._connectionIdSteamUserConnectionLut[(uint)i] = i;
            manager._steamIdSteamUserConnectionLut[100UL + (ulong)i] = i;
        }
        // Removing index 2 must drop its entries from both tables and shift indexes 3 and 4 down
        // to 2 and 3.
        manager.RemoveSteamUserConnection(manager._steamUserConnections[2]);
        Assert.Equal(new Dictionary<uint, int> { [0] = 0, [1] = 1, [3] = 2, [4] = 3 }, manager._connectionIdSteamUserConnectionLut);
        Assert.Equal(new Dictionary<ulong, int> { [100] = 0, [101] = 1, [103] = 2, [104] = 3 }, manager._steamIdSteamUserConnectionLut);
        // The installer must not patch the method when a different version of the mod is loaded.
        Assert.False(PatchesAnotherVersion(typeof(NewerSteamNetworking), "com.rune580.reposteamnetworking",
            "InstallSteamConnectionIndexFix", AccessTools.Method(typeof(RepoNetworkSocketManager), "RemoveSteamUserConnection")));
    }

    [Fact]
    public void MimicsEncoderKeepsTheModsBytes()
    {
        // Each sample becomes a short from the sample times short.MaxValue, truncated: 0.5 gives
        // 16383.5, kept as 16383; 0.999 gives 32734; -1 gives -32767.
        float[] samples = { 0.5f, -1f, 0f, 0.999f, -0.25f };
        byte[] encoded = TFS_Mimics.TFS_Mimics.ConvertFloatArrayToByteArray(samples);
        Assert.Equal(16383, BitConverter.ToInt16(encoded, 0));
        // The expected bytes are built the same way with BitConverter, so they follow the
        // machine's byte order.
        Assert.Equal(samples.SelectMany(sample => BitConverter.GetBytes((short)(sample * short.MaxValue))), encoded);
        var encoder = AccessTools.Method(typeof(TFS_Mimics.TFS_Mimics), "ConvertFloatArrayToByteArray");
        // The plugin owns a patch on the encoder, yet the bytes above still match the plain
        // conversion.
        Assert.Contains(Game.PluginId, Harmony.GetPatchInfo(encoder).Owners);
        Assert.False(PatchesAnotherVersion(typeof(NewerMimics), "TFS_Mimics", "InstallMimicsEncodingFix", encoder));
    }

    [Fact]
    public void LateJoinPlusEstimatesModulesOnlyInARoom()
    {
        Game.World();
        // The counter is static and shared with other tests, so the test compares against its own
        // starting value.
        int before = ModuleEstimate.EstimatesMade;
        ModuleEstimate.Tick();
        Assert.Equal(before, ModuleEstimate.EstimatesMade);
        Game.Multiplayer(host: false);
        // Offline, Tick makes no estimate; once in a room as a client, it makes exactly one.
        ModuleEstimate.Tick();
        Assert.Equal(before + 1, ModuleEstimate.EstimatesMade);
    }
}
