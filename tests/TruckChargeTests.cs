/*
 * Buying power crystals in the shop adds 12 each to the stored charge run stat, capped at 200, and
 * a charging station started with that charge resizes its crystal list to match.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TruckChargeTests
{
    private static ItemAttributes Crystal()
    {
        ItemAttributes purchase = Game.Make<ItemAttributes>("Item Power Crystal(Clone)");
        purchase.item = new Item { name = "Item Power Crystal" };
        return purchase;
    }

    private static ChargingStation Station(int stored, int crystals, int energyPerCrystal)
    {
        StatsManager.instance.runStats["chargingStationCharge"] = stored;
        ChargingStation station = Game.Make<ChargingStation>("Charging Station");
        station.energyPerCrystal = energyPerCrystal;
        for (int i = 0; i < crystals; i++) station.crystals.Add(Game.Make<Transform>("Crystal", station.transform));
        station.Start();
        return station;
    }

    [Fact]
    public void PurchasedCrystalsFillTheStationTo200AndItChargesFromThem()
    {
        Game.World("Level - Shop");
        Assert.Contains("Truck charge reserve installed: 200 energy, 12 per purchased crystal.", Game.StartLog);
        Assert.DoesNotContain("could not be installed", Game.StartLog);
        ExtractionPoint shop = Game.Make<ExtractionPoint>("Extraction Point");
        shop.shoppingList.Add(Crystal());
        shop.DestroyTheFirstPhysObjectsInShopList();
        Assert.Equal(12, StatsManager.instance.runStats["chargingStationCharge"]);
        shop.shoppingList.AddRange(Enumerable.Range(0, 17).Select(_ => Crystal()));
        shop.DestroyAllPhysObjectsInShoppingList();
        // Eighteen crystals at 12 each would give 216, but the total holds at 200.
        Assert.Equal(200, StatsManager.instance.runStats["chargingStationCharge"]);

        ChargingStation station = Station(200, 10, 12);
        Assert.Equal(200, station.chargeTotal);
        // Ten crystals are given, but 200 energy at 12 per crystal needs 17, rounding up.
        Assert.Equal(17, station.crystals.Count);
        station.ChargeItems();
        Assert.InRange(station.chargeTotal, 1, 199);
        station.chargeTotal = 200;
        station.energyPerCrystal = 10;
        Assert.Equal(20, station.CrystalsItShouldHave());
    }

    [Fact]
    public void ReserveSlotsAreAtMostTenAndNeverAddedToAFullList()
    {
        Game.World();
        // 200 at 5 per crystal would need 40, yet at most ten slots are added to the ten given, so
        // the list ends at 20.
        Assert.Equal(20, Station(200, 10, 5).crystals.Count);
        ChargingStation full = Station(200, 20, 12);
        Assert.Equal(17, full.crystals.Count);
        // Unity's bool conversion is false for destroyed objects, so every remaining entry is
        // still alive.
        Assert.All(full.crystals, crystal => Assert.True(crystal));
        // 24 at 12 per crystal needs 2, so the ten given are cut down to two.
        Assert.Equal(2, Station(24, 10, 12).crystals.Count);
    }
}
