/*
 * Checks the plugin's Spanish texts and the upgrade panel it fills. Tests pick a locale through
 * Game.Locale and give a player upgrade levels in StatsManager under the steam id of a
 * PlayerController. They then call the patched methods and read back names, prompts, panel rows
 * and font size. Fetch rebuilds the panel only when upgrades or the locale change, so the rebuild
 * test writes into the text between calls to see whether it gets overwritten. The last test
 * changes a shared language file and array, and puts both back for the rest of the process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

public class SpanishTests
{
    private static StatsUI Panel()
    {
        StatsUI panel = Game.Make<StatsUI>("Stats UI");
        panel.Text = new GameObject("Upgrades", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        // The 400-unit width is what the font-size shrinking in the panel test is measured
        // against.
        panel.Text.rectTransform.sizeDelta = new Vector2(400, 300);
        panel.textNumbers = new GameObject("Numbers", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        panel.upgradesHeader = new GameObject("Header", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        panel.upgradesHeader.text = "UPGRADES";
        panel.scanlineObject = new GameObject("Scanline");
        return panel;
    }

    /// <summary>
    /// Stores levels per player under the id "7656", the steam id the tests give their
    /// PlayerController.
    /// </summary>
    private static void Upgrade(string key, int level) =>
        StatsManager.instance.dictionaryOfDictionaries[key] = new Dictionary<string, int> { ["7656"] = level };

    [Fact]
    public void UpgradeNamesAreSpanishOnlyInASpanishLocale()
    {
        Game.World();
        // Spanish is picked for es, es-419 and ES-mx alike, so the language part is matched
        // regardless of case, while est below is not taken for es.
        foreach (string locale in new[] { "es-419", "es", "ES-mx" })
        {
            Game.Locale(locale);
            Assert.Equal("Blindaje", StatsUI.GetUpgradeDisplayName("playerUpgradeArmor"));
        }
        foreach (string locale in new[] { "en-US", "est" })
        {
            Game.Locale(locale);
            Assert.Equal("Armor", StatsUI.GetUpgradeDisplayName("playerUpgradeArmor"));
        }
    }

    [Fact]
    public void ShopItemsWithoutALocalizedNameGetTheSpanishName()
    {
        Game.World();
        Game.Locale("es-419");
        ItemAttributes plain = Game.Make<ItemAttributes>("Armor");
        plain.item = new Item { name = "Armor Upgrade" };
        plain.RefreshLocalizations();
        // An item with no localized name gets a Spanish name derived from its item name.
        Assert.Equal("Mejora de blindaje", plain.cachedItemName);
        ItemAttributes localized = Game.Make<ItemAttributes>("Armor");
        localized.item = new Item { name = "Armor Upgrade", itemNameLocalized = "Mejora de armadura" };
        localized.RefreshLocalizations();
        // A localized name that is already present is kept.
        Assert.Equal("Mejora de armadura", localized.cachedItemName);
    }

    [Fact]
    public void EnemyGrabPromptShowsTheSpanishName()
    {
        Game.World();
        Game.Locale("es-419");
        EnemyParent parent = Game.Make<EnemyParent>("Enemy - Gusher");
        parent.enemyName = "Gusher";
        EnemyRigidbody body = Game.Make<EnemyRigidbody>("Rigidbody", parent.transform);
        body.grabForceNeeded = new GrabForce();
        body.Update();
        // The Gusher gets its Spanish name while the English Grab prefix stays; Duck, which has no
        // Spanish name, is shown as it is.
        Assert.Equal("Grab Géiser", body.grabPrompt);
        parent.enemyName = "Duck";
        body.Update();
        Assert.Equal("Grab Duck", body.grabPrompt);
    }

    [Fact]
    public void UpgradePanelListsSortedSpanishRowsAndScalesThemDown()
    {
        Game.World();
        Game.Locale("es-419");
        StatsUI panel = Panel();
        panel.Text.text = "stale";
        // With no player, Fetch clears the stale text.
        panel.Fetch();
        Assert.Equal("", panel.Text.text);
        new GameObject("Player", typeof(PlayerController)).GetComponent<PlayerController>().playerSteamID = "7656";
        panel.Fetch();
        // A player with no upgrades gets neither a header nor a scanline.
        Assert.False(panel.upgradesHeader.enabled);
        Assert.False(panel.scanlineObject.activeSelf);

        Upgrade("playerUpgradeArmor", 2);
        Upgrade("playerUpgradeOvercharge", 0);
        Upgrade("playerUpgradeEnergyLeech", 1);
        panel.Fetch();
        // Overcharge at level 0 is left out, and the rows are sorted by their Spanish names, with
        // each number in bold on its own line.
        Assert.Equal("Blindaje\nDrenaje de energía\n", panel.Text.text);
        Assert.Equal("<b>2</b>\n<b>1</b>\n", panel.textNumbers.text);
        Assert.Equal("MEJORAS", panel.upgradesHeader.text);
        Assert.True(panel.upgradesHeader.enabled && panel.scanlineObject.activeSelf);
        // 36 is the full font size, used while the rows fit.
        Assert.Equal(36, panel.Text.fontSize);

        for (int row = 0; row < 11; row++) Upgrade("playerUpgradeExtra" + (char)('A' + row), 1);
        // Eleven more rows make thirteen in all, and the size drops to 36 × 0.86 ≈ 30.96.
        panel.Fetch();
        Assert.Equal(36 * 0.86f, panel.Text.fontSize, 3);
        Upgrade("playerUpgradeWiderthanthepanelcanshowinoneline", 1);
        panel.Fetch();
        // The unknown key is shown as its name after the playerUpgrade prefix, 33 characters long.
        // At half the font size per character that needs 18 × 33 = 594 units against the 400
        // available, so the size becomes 36 × 400 / 594 ≈ 24.24, below the size set by the row
        // count.
        Assert.Equal(36 * 400f / (36 / 2 * "Widerthanthepanelcanshowinoneline".Length), panel.Text.fontSize, 3);
    }

    [Fact]
    public void UpgradePanelIsRebuiltOnlyWhenSomethingChanged()
    {
        Game.World();
        Game.Locale("en-US");
        new GameObject("Player", typeof(PlayerController)).GetComponent<PlayerController>().playerSteamID = "7656";
        StatsUI panel = Panel();
        Upgrade("playerUpgradeArmor", 1);
        panel.Fetch();
        Assert.Equal("Armor\n", panel.Text.text);
        panel.Text.text = "kept";
        // Nothing changed, so Fetch leaves the text written by hand in place.
        panel.Fetch();
        Assert.Equal("kept", panel.Text.text);
        Upgrade("playerUpgradeArmor", 0);
        panel.Fetch();
        Assert.Equal("", panel.Text.text);
        Upgrade("playerUpgradeArmor", 3);
        // A new level together with a locale switch rebuilds the panel in Spanish.
        Game.Locale("es");
        panel.Fetch();
        Assert.Equal("Blindaje\n", panel.Text.text);
    }

    [Fact]
    public void LateJoinPlusGainsSpanishOnceWhenItsFileExists()
    {
        (string, string)[] languages = LateJoinPlus.Core.L.Languages;
        // The es-419 file written by Game existed at load, so Spanish was already added;
        // installing again must not add it a second time.
        Assert.Equal(new[] { "en-US", "es-419", "es-ES" }, languages.Select(language => language.Item1));
        InstallLateJoinSpanish();
        Assert.Equal(languages, LateJoinPlus.Core.L.Languages);
        string file = Path.Combine(Game.ConfigFolder, "LateJoinPlus-lang", "es-419.txt");
        File.Delete(file);
        LateJoinPlus.Core.L.Languages = new[] { ("en-US", "English") };
        // With the file gone, the installer adds nothing to a list that holds only English.
        InstallLateJoinSpanish();
        Assert.Single(LateJoinPlus.Core.L.Languages);
        // The file and the original array are restored because the plugins and the config folder
        // last for the whole process.
        File.WriteAllText(file, "");
        LateJoinPlus.Core.L.Languages = languages;
    }

    private static void InstallLateJoinSpanish() =>
        AccessTools.Method(typeof(IXVARO.REPO.ProfileFixes), "InstallLateJoinSpanish").Invoke(null, null);
}
