// Stand-in for the game that ProfileFixes patches: its run, round, extraction, enemy, shop, stats,
// upgrade panel and charging-station classes, with the native behaviour that the plugin's checks
// and comments describe. Singletons set their instance in Awake. The methods that the plugin
// patches are kept out of line, so that every caller goes through the patch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class Level : Object
{
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>();
}

public class PrefabRef
{
    public GameObject Prefab;
    public string ResourcePath;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelShop;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    private void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    private void Awake() => instance = this;

    /// <summary>A game in a Photon room is multiplayer; any other is single player.</summary>
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class Module : MonoBehaviour
{
    /// <summary>The module's own set-up is outside what the plugin touches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class StartRoom : MonoBehaviour { }

/// <summary>The pool that Photon instantiates level modules from; it hands them out inactive.</summary>
public class MultiplayerPool
{
    public readonly Dictionary<string, Stack<GameObject>> spares = new Dictionary<string, Stack<GameObject>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpareTake(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!spares.TryGetValue(prefabId, out Stack<GameObject> kept) || kept.Count == 0) return null;
        GameObject spare = kept.Pop();
        spare.transform.SetLocalPositionAndRotation(position, rotation);
        return spare;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject InstantiateNew(string prefabId, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = Resources.Load<GameObject>(prefabId);
        bool active = prefab.activeSelf;
        if (active) prefab.SetActive(false);
        GameObject instance = Object.Instantiate(prefab, null, false);
        if (active) prefab.SetActive(true);
        instance.transform.SetLocalPositionAndRotation(position, rotation);
        return instance;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    private const string ChargeKey = "chargingStationCharge";
    public GameObject extractionArea;
    /// <summary>The value in run-currency thousands of what lies in the extraction area.</summary>
    public int haulCurrent;
    public int extractionHaul;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();

    /// <summary>The point's own set-up is outside what the plugin touches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete()
    {
        extractionHaul = haulCurrent;
        RoundDirector.instance.ExtractionCompleted();
    }

    /// <summary>Takes the first purchase; a Power Crystal adds 17 to the truck's stored charge, up to 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInShopList()
    {
        if (shoppingList.Count == 0) return;
        ItemAttributes purchase = shoppingList[0];
        shoppingList.RemoveAt(0);
        Dictionary<string, int> stats = StatsManager.instance.runStats;
        if (purchase.item.name == "Item Power Crystal" && stats[ChargeKey] < 100)
            stats[ChargeKey] = Mathf.Min(stats[ChargeKey] + 17, 100);
        Object.DestroyImmediate(purchase.gameObject);
    }

    /// <summary>Takes every purchase; each Power Crystal adds 17 to the truck's stored charge, up to 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        Dictionary<string, int> stats = StatsManager.instance.runStats;
        foreach (ItemAttributes purchase in shoppingList)
        {
            if (purchase.item.name == "Item Power Crystal" && stats[ChargeKey] < 100)
                stats[ChargeKey] = Mathf.Min(stats[ChargeKey] + 17, 100);
            Object.DestroyImmediate(purchase.gameObject);
        }
        shoppingList.Clear();
    }
}

public class ExtractionHalloweenTower : MonoBehaviour { }

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int extractionPoints;
    public int extractionPointsCompleted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted() => extractionPointsCompleted++;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public Difficulty difficulty;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead;
    public bool deadImpulse;

    /// <summary>
    /// This stub only sets the two death flags and ignores both arguments, while the game's death
    /// RPC also runs the enemy's death handling.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC(Vector3 _deathDirection, PhotonMessageInfo _info)
    {
        deadImpulse = true;
        dead = true;
    }
}

public class GrabForce : Object
{
    public float amount;
}

public class EnemyRigidbody : MonoBehaviour
{
    public GrabForce grabForceNeeded;
    public EnemyParent enemyParent;
    public string grabPrompt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => enemyParent = GetComponentInParent<EnemyParent>(true);

    /// <summary>Builds the prompt shown while the enemy is grabbed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => grabPrompt = "Grab " + enemyParent.enemyName;
}

public class NetworkManager : MonoBehaviour
{
    /// <summary>Photon calls this when a player leaves; the game's own handling is outside what the plugin touches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerLeftRoom(Player otherPlayer) { }
}

public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare }

    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent &&
                                      RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    /// <summary>True when an RPC may run: in single player, or when the master client sent it.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || info.Sender != null && info.Sender.ActorNumber == PhotonNetwork.MasterClient?.ActorNumber;

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static int StatSetRunCurrency(int value)
    {
        StatsManager.instance.runStats["currency"] = value;
        return StatGetRunCurrency();
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries =
        new SortedDictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0, ["chargingStationCharge"] = 0 };
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    private void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
    }

    public int GetItemPurchased(Item item) => itemsPurchased.TryGetValue(item.name, out int count) ? count : 0;
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public int currentCurrency;

    private void Awake() => instance = this;

    public void FetchCurrency() => currentCurrency = SemiFunc.StatGetRunCurrency();
}

public class LocaleAsset
{
    public Locale LocaleReference;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public LocaleAsset ActiveLocale;

    private void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public string playerSteamID;

    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    private void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int maxHealth = 100;

    /// <summary>
    /// Empty in this stub, so the method only gives LevelScaling's postfix a place to run; the
    /// game's player health does its own per-frame work here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class StatsUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    public TextMeshProUGUI textNumbers;
    public TextMeshProUGUI upgradesHeader;
    public GameObject scanlineObject;
    public Dictionary<string, int> playerUpgrades = new Dictionary<string, int>();
    private readonly Dictionary<string, string> upgradeNames = new Dictionary<string, string>();

    /// <summary>The English name of an upgrade key: "playerUpgradeEnergyLeech" gives "Energy Leech".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetUpgradeDisplayName(string upgrade) =>
        Regex.Replace(upgrade.Replace("playerUpgrade", ""), "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>Lists the local player's upgrades above zero, one name and one number a line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fetch()
    {
        playerUpgrades = new Dictionary<string, int>();
        if (PlayerController.instance && StatsManager.instance)
            foreach (var category in StatsManager.instance.dictionaryOfDictionaries)
                if (category.Key.StartsWith("playerUpgrade") &&
                    category.Value.TryGetValue(PlayerController.instance.playerSteamID, out int level) && level > 0)
                    playerUpgrades[category.Key] = level;
        foreach (string upgrade in playerUpgrades.Keys)
            if (!upgradeNames.ContainsKey(upgrade)) upgradeNames[upgrade] = GetUpgradeDisplayName(upgrade).ToUpper();
        Text.text = string.Concat(playerUpgrades.Keys.Select(upgrade => upgradeNames[upgrade] + "\n"));
        textNumbers.text = string.Concat(playerUpgrades.Values.Select(level => level + "\n"));
        upgradesHeader.enabled = playerUpgrades.Count > 0;
        scanlineObject.SetActive(playerUpgrades.Count > 0);
    }

    public void ResetPlayerUpgradeNames() => upgradeNames.Clear();
}

public class Item : Object
{
    public string itemNameLocalized;
    public int maxAmountInShop = 1;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string cachedItemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations() => cachedItemName = item.itemNameLocalized ?? item.name;
}

/// <summary>The truck's charging station: it charges items from its stored energy, shown as crystals.</summary>
public class ChargingStation : MonoBehaviour
{
    public int chargeTotal;
    public int chargeInt;
    public float chargeFloat;
    public int energyPerCrystal = 12;
    public int maxCrystals = 10;
    public int chargeSegments = 40;
    public int chargeSegmentCurrent;
    public float chargeRate = 1;
    public float batteryChargeCost;
    public List<Transform> crystals = new List<Transform>();

    /// <summary>
    /// Loads the truck's stored charge, up to 100, in whole crystals, and keeps one crystal for
    /// each energyPerCrystal of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        int stored = StatsManager.instance.runStats["chargingStationCharge"];
        chargeInt = Mathf.Clamp(stored, 0, 100);
        int load = Mathf.RoundToInt(Mathf.Min(chargeInt / energyPerCrystal, maxCrystals) * (float)energyPerCrystal);
        chargeTotal = Mathf.Min(chargeInt, load);
        chargeFloat = chargeTotal / 100f;
        int kept = Mathf.CeilToInt((float)chargeTotal / energyPerCrystal);
        while (crystals.Count > kept) RemoveFirstCrystal();
        chargeSegmentCurrent = Mathf.RoundToInt(chargeTotal * chargeSegments / 100f);
        batteryChargeCost = chargeRate / 200f;
    }

    /// <summary>Draws one tick of charge for the items in the station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeItems()
    {
        if (chargeTotal <= 0) return;
        chargeFloat = Mathf.Clamp01(chargeFloat - batteryChargeCost);
        chargeTotal = Mathf.Clamp(Mathf.RoundToInt(chargeFloat * 100f), 0, 100);
        while (crystals.Count > CrystalsItShouldHave()) RemoveFirstCrystal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargingStationSegmentChangedRPC(int segment)
    {
        chargeSegmentCurrent = segment;
        chargeTotal = Mathf.RoundToInt((float)segment / chargeSegments * 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CrystalsItShouldHave() => Mathf.Clamp(Mathf.CeilToInt((float)chargeTotal / energyPerCrystal), 0, maxCrystals);

    private void RemoveFirstCrystal()
    {
        if (crystals[0]) Object.DestroyImmediate(crystals[0].gameObject);
        crystals.RemoveAt(0);
    }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class CosmeticWorldObject : MonoBehaviour
{
    public bool inExtraction;
    public bool extracted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC(PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        if (!inExtraction) return;
        extracted = true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup
    {
        public ValuableVolume.Type volume;
    }

    public int cosmeticWorldObjectTargetAmount;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    /// <summary>Places a cosmetic of the rarity in the next free volume of its setup's type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCosmeticWorldObject(SemiFunc.Rarity rarity, int[] volumeIndex, List<ValuableVolume>[] volumes)
    {
        int type = (int)cosmeticWorldObjectSetups[(int)rarity].volume;
        if (volumeIndex[type] >= volumes[type].Count) return;
        ValuableVolume volume = volumes[type][volumeIndex[type]++];
        new GameObject("Cosmetic World Object", typeof(CosmeticWorldObject)).transform.SetParent(volume.transform, false);
        cosmeticWorldObjectTargetAmount++;
    }
}
