// The host's part of a start: the config folder, then the six mods and ProfileFixes loaded through
// the BepInEx stand-in as the game's loader would, then one short level played as the game would.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using IXVARO.REPO;
using Photon.Pun;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.Load(typeof(ProfileFixes), typeof(LevelScaling.LevelScalingPlugin),
    typeof(REPO_All_Shop_Items_in_Level.AllShopItemsPlugin), typeof(ShopPlus.ShopPlusPlugin),
    typeof(LateJoinPlus.LateJoinPlusPlugin), typeof(RepoSteamNetworking.RepoSteamNetworkingPlugin),
    typeof(TFS_Mimics.TFS_Mimics));

// A level with two extraction points, hauls of 30 and 13 thousand, then one kill.
UnityHost.LoadScene("Level - Arctic");
GameObject managers = new GameObject("Managers", typeof(GameManager), typeof(RunManager), typeof(RoundDirector),
    typeof(StatsManager), typeof(PunManager));
Level level = new Level { name = "Level - Arctic" };
RunManager.instance.levels.Add(level);
RunManager.instance.levelCurrent = level;
RoundDirector.instance.extractionPoints = 2;
foreach (int haul in new[] { 30, 13 })
{
    ExtractionPoint point = new GameObject("Extraction Point", typeof(ExtractionPoint)).GetComponent<ExtractionPoint>();
    point.haulCurrent = haul;
    point.StateComplete();
}
GameObject enemy = new GameObject("Enemy - Hidden(Clone)", typeof(EnemyParent), typeof(EnemyHealth));
enemy.GetComponent<EnemyParent>().enemyName = "Hidden";
enemy.GetComponent<EnemyHealth>().DeathRPC(new Vector3(), new PhotonMessageInfo());
Console.WriteLine($"Run currency: {SemiFunc.StatGetRunCurrency()}K");
TMPro.TMP_Text notices = GameObject.Find("Notices")?.GetComponent<TMPro.TMP_Text>();
Console.WriteLine($"Notice panel: {notices?.text ?? "(none)"}");
