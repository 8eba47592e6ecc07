/*
 * Shares one process-wide setup among the test classes. A static constructor points BepInEx at a
 * per-process temp folder, seeds it with a config and a language file, and loads the plugin
 * together with the mods it works on, once. World then gives each test a fresh scene, fresh
 * manager singletons and offline Photon state. Multiplayer, Locale, Make and Install add rooms,
 * locales, components and extra Harmony installs on top. Tests call World first, because it clears
 * the managers and networking state that the other helpers and the plugins read.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using IXVARO.REPO;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// Harmony patches last for the whole process, as in the game: the plugins are loaded once and the
// tests share them, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Game
{
    public const string PluginId = "IXVARO.REPO.ProfileFixes";
    /// <summary>
    /// Including the process id keeps concurrent test processes from writing into the same folder.
    /// </summary>
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "profile-fixes-tests-" + Environment.ProcessId);
    /// <summary>
    /// Holds everything the plugins wrote to the console while they loaded.
    /// </summary>
    public static readonly string StartLog;
    /// <summary>
    /// Root object of the managers from the last World call, destroyed before the next one is
    /// built.
    /// </summary>
    private static GameObject managers;

    static Game()
    {
        Paths.ConfigPath = ConfigFolder;
        // The empty es-419 file must exist before loading, since LateJoinPlus gains Spanish only
        // when that file is present; SpanishTests deletes and rewrites it.
        Directory.CreateDirectory(Path.Combine(ConfigFolder, "LateJoinPlus-lang"));
        File.WriteAllText(Path.Combine(ConfigFolder, "LateJoinPlus-lang", "es-419.txt"), "");
        // Sets a difficulty 2 bounty of 500 under the Recompensas section, which BountyTests
        // expects to see clamped to 100.
        File.WriteAllText(Path.Combine(ConfigFolder, PluginId + ".cfg"), "[Recompensas]\nDificultad 2 = 500\n");
        // Loading happens here, once per process, so every patch stays in place for all tests.
        StartLog = Capture(() => Chainloader.Load(typeof(ProfileFixes), typeof(LevelScaling.LevelScalingPlugin),
            typeof(REPO_All_Shop_Items_in_Level.AllShopItemsPlugin), typeof(ShopPlus.ShopPlusPlugin),
            typeof(LateJoinPlus.LateJoinPlusPlugin), typeof(RepoSteamNetworking.RepoSteamNetworkingPlugin),
            typeof(TFS_Mimics.TFS_Mimics)));
    }

    public static ProfileFixes Plugin => (ProfileFixes)Chainloader.PluginInfos[PluginId].Instance;

    public static string Capture(Action action)
    {
        // Standard output and standard error go to the same writer, so the captured text keeps
        // both interleaved in the order they were written.
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out, errors = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        // The finally block restores the console streams even when the action throws, so later
        // tests log normally.
        try { action(); }
        finally
        {
            Console.SetOut(console);
            Console.SetError(errors);
        }
        return output.ToString();
    }

    /// <summary>A new scene with fresh managers, in single player, playing a level of the run.</summary>
    public static Level World(string levelName = "Level - Arctic")
    {
        UnityHost.LoadScene(levelName);
        // Destroying the previous managers first keeps their singletons from leaking into the new
        // scene.
        if (managers) UnityEngine.Object.DestroyImmediate(managers);
        // These singletons do not live on the managers object, so they are nulled by hand and a
        // test sees only the ones it makes.
        PlayerAvatar.instance = null;
        PlayerController.instance = null;
        LocalizationManager.instance = null;
        CurrencyUI.instance = null;
        // Every World call starts offline, as single player with no recorded events, so tests that
        // need a room call Multiplayer afterwards.
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer = null;
        PhotonNetwork.Sent.Clear();
        managers = new GameObject("Managers", typeof(GameManager), typeof(RunManager), typeof(RoundDirector),
            typeof(StatsManager), typeof(PunManager));
        Level level = new Level { name = levelName };
        // The level is both added to the run and made current, so the scene counts as a level of
        // the run.
        RunManager.instance.levels.Add(level);
        RunManager.instance.levelCurrent = level;
        return level;
    }

    /// <summary>Joins a room whose master client is actor 1, as that host or as client actor 2.</summary>
    public static void Multiplayer(bool host)
    {
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = host;
        // The master client is always actor 1; as a client the local player is actor 2, which
        // tests use as a sender that is not the master.
        PhotonNetwork.MasterClient = new Player(1, "Host", host);
        PhotonNetwork.LocalPlayer = host ? PhotonNetwork.MasterClient : new Player(2, "Client", true);
    }

    public static void Locale(string code)
    {
        // Creating the object supplies a new LocalizationManager instance, whose active locale
        // then carries only the given code.
        new GameObject("Localization", typeof(LocalizationManager));
        LocalizationManager.instance.ActiveLocale = new LocaleAsset
        {
            LocaleReference = new UnityEngine.Localization.Locale { Identifier = new UnityEngine.Localization.LocaleIdentifier(code) }
        };
    }

    public static T Make<T>(string name, Transform parent = null) where T : Component
    {
        GameObject gameObject = new GameObject(name);
        // Passing false keeps the local transform, and a null parent leaves the object at the
        // scene root.
        gameObject.transform.SetParent(parent, false);
        return gameObject.AddComponent<T>();
    }

    /// <summary>Runs one of the plugin's private installers again with a Harmony id of its own.</summary>
    public static Harmony Install(string installer)
    {
        // A fresh Guid gives each install its own id, so tests can tell its patches apart from the
        // plugin's among the owners that Harmony.GetPatchInfo reports.
        Harmony harmony = new Harmony("tests." + installer + "." + Guid.NewGuid());
        // The installers are private static methods that take the Harmony instance to patch with.
        AccessTools.Method(typeof(ProfileFixes), installer).Invoke(null, new object[] { harmony });
        return harmony;
    }
}
