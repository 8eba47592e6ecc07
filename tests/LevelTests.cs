/*
 * Checks the plugin's level patches on hand-built scene objects. It covers Bunker extraction
 * points taking the Arctic level's visuals or Halloween towers, a grab force copied from another
 * enemy prefab, host-checked cosmetic extraction, and the guards that keep level scaling from
 * failing. Helpers build modules and enemies while they are inactive, so every component is
 * configured before activation callbacks run. The tests then activate these objects, pool them or
 * call Start on them. The Arctic helper registers a second level whose extraction module the
 * patches look up, and it clears the plugin's lookup flag so each test searches again.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using IXVARO.REPO;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class LevelTests
{
    /// <summary>
    /// Shared instances are compared by reference, which proves the Bunker area reuses exactly this
    /// Arctic mesh and material.
    /// </summary>
    private static readonly Material ArcticMaterial = new Material();
    private static readonly Mesh ArcticMesh = new Mesh();

    /// <summary>Adds "Level - Arctic" to the run, its extraction module a Halloween tower or a plain point.</summary>
    private static void Arctic(bool tower)
    {
        // The module stays inactive so the point under it does not start on its own.
        GameObject module = new GameObject("Module - Arctic - Extraction");
        module.SetActive(false);
        ExtractionPoint point = Game.Make<ExtractionPoint>("Extraction Point", module.transform);
        if (tower) point.gameObject.AddComponent<ExtractionHalloweenTower>();
        point.extractionArea = new GameObject("Extraction Area", typeof(MeshFilter), typeof(MeshRenderer));
        point.extractionArea.transform.SetParent(point.transform, false);
        point.extractionArea.GetComponent<MeshFilter>().sharedMesh = ArcticMesh;
        point.extractionArea.GetComponent<MeshRenderer>().sharedMaterials = new[] { ArcticMaterial };
        RunManager.instance.levels.Add(new Level { name = "Level - Arctic", ModulesExtraction1 = { null, new PrefabRef { Prefab = module } } });
        // The plugin keeps a private static flag for whether it has already looked. The plugins
        // live for the whole process, so clearing the flag here makes each test look again.
        AccessTools.Field(typeof(ProfileFixes), "lookedForBunkerTower").SetValue(null, false);
    }

    /// <summary>An inactive Bunker module whose extraction point stands between two other children.</summary>
    private static GameObject BunkerModule()
    {
        GameObject module = new GameObject("Module - Bunker - Extraction");
        // The module and its point start inactive so the tests can check that a replacement tower
        // keeps the inactive state and its slot between Before and After.
        module.SetActive(false);
        module.AddComponent<Module>();
        Transform holder = new GameObject("Holder").transform;
        holder.SetParent(module.transform, false);
        new GameObject("Before").transform.SetParent(holder, false);
        ExtractionPoint point = Game.Make<ExtractionPoint>("Extraction Point", holder);
        // A distinctive local position lets the test confirm that the tower lands where the
        // original point stood.
        point.transform.localPosition = new Vector3(1, 2, 3);
        point.gameObject.SetActive(false);
        new GameObject("After").transform.SetParent(holder, false);
        return module;
    }

    private static EnemyRigidbody Enemy(string prefab, string name, GrabForce grabForce)
    {
        GameObject root = new GameObject(prefab);
        // Components are added while the root is inactive and the root is activated last, so
        // activation callbacks already see the enemy name and grab force.
        root.SetActive(false);
        root.AddComponent<EnemyParent>().enemyName = name;
        EnemyRigidbody body = Game.Make<EnemyRigidbody>("Rigidbody", root.transform);
        body.grabForceNeeded = grabForce;
        root.SetActive(true);
        return body;
    }

    [Fact]
    public void BunkerExtractionAreaBorrowsTheArcticVisualOnce()
    {
        Game.World("Level - Bunker");
        Arctic(tower: false);
        ExtractionPoint point = Game.Make<ExtractionPoint>("Extraction Point");
        point.extractionArea = new GameObject("Extraction Area");
        // Calling Start twice must still leave a single renderer, so the visual is added only
        // once.
        point.Start();
        point.Start();
        Assert.Same(ArcticMesh, point.extractionArea.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(ArcticMaterial, Assert.Single(point.extractionArea.GetComponentsInChildren<MeshRenderer>(true)).sharedMaterial);

        // With the Arctic level current, a fresh area gets no renderer, so the Arctic level itself
        // borrows nothing.
        RunManager.instance.levelCurrent = RunManager.instance.levels.Last();
        point.extractionArea = new GameObject("Extraction Area");
        point.Start();
        Assert.False(point.extractionArea.GetComponent<MeshRenderer>());
    }

    [Fact]
    public void BunkerExtractionPointsBecomeArcticHalloweenTowers()
    {
        Game.World("Level - Bunker");
        Arctic(tower: true);
        UnityHost.AddResource("Level/Bunker/Module - Bunker - Extraction", BunkerModule());
        // Instantiating through MultiplayerPool from the resource path is one route to the
        // replacement; activating a StartRoom module below is the other.
        GameObject pooled = new MultiplayerPool().InstantiateNew("Level/Bunker/Module - Bunker - Extraction", new Vector3(), Quaternion.identity);
        ExtractionPoint tower = Assert.Single(pooled.GetComponentsInChildren<ExtractionPoint>(true));
        Assert.True(tower.GetComponent<ExtractionHalloweenTower>());
        // The tower takes over the original point's parent, its sibling slot 1 between Before and
        // After, its local position and its inactive state.
        Assert.Equal("Holder", tower.transform.parent.name);
        Assert.Equal(1, tower.transform.GetSiblingIndex());
        Assert.Equal(new Vector3(1, 2, 3), tower.transform.localPosition);
        Assert.False(tower.gameObject.activeSelf);

        GameObject startRoom = BunkerModule();
        startRoom.AddComponent<StartRoom>();
        startRoom.SetActive(true);
        Assert.True(Assert.Single(startRoom.GetComponentsInChildren<ExtractionPoint>(true)).GetComponent<ExtractionHalloweenTower>());
    }

    [Fact]
    public void BunkerKeepsItsExtractionWithoutATowerAndWarnsOnce()
    {
        Game.World("Level - Bunker");
        Arctic(tower: false);
        GameObject first = null;
        // Both modules are built inside the capture so that any warning lands in the log.
        string log = Game.Capture(() =>
        {
            first = BunkerModule();
            first.AddComponent<StartRoom>();
            first.SetActive(true);
            GameObject second = BunkerModule();
            second.AddComponent<StartRoom>();
            second.SetActive(true);
        });
        // With no tower in the Arctic module the search fails, and the warning appears only once
        // even though two modules trigger it.
        Assert.Single(Regex.Matches(log, "could not find a native Halloween extraction point"));
        // The Bunker point is left as it was, with no tower added.
        Assert.False(Assert.Single(first.GetComponentsInChildren<ExtractionPoint>(true)).GetComponent<ExtractionHalloweenTower>());
    }

    [Fact]
    public void ZeldaMoonGetsHeadMansGrabForceBeforeLevelScaling()
    {
        Game.World();
        // The Head prefab, registered under Enemies/Enemy - Head, carries a grab force of 4 to
        // copy.
        GameObject head = new GameObject("Enemy - Head");
        head.SetActive(false);
        Game.Make<EnemyRigidbody>("Rigidbody", head.transform).grabForceNeeded = new GrabForce { amount = 4 };
        UnityHost.AddResource("Enemies/Enemy - Head", head);

        EnemyRigidbody moon = Enemy("Enemy - Moon(Clone)", "The Moon", null);
        // The Moon clone receives the amount 4, which LevelScaling then multiplies by its
        // GrabForceScale, showing that the copy happens first.
        Assert.Equal(4 * LevelScaling.Patches.EnemyRigidbodyPatch.GrabForceScale, moon.grabForceNeeded.amount);
        // The prefab's own grab force stays at 4, so copying does not alter the source.
        Assert.Equal(4, head.GetComponentInChildren<EnemyRigidbody>(true).grabForceNeeded.amount);
        // A Duck clone with the same enemy name keeps no grab force, so the choice depends on the
        // prefab name.
        Assert.Null(Enemy("Enemy - Duck(Clone)", "The Moon", null).grabForceNeeded);
    }

    [Fact]
    public void ClientsAcceptTheHostsCosmeticExtraction()
    {
        Game.World();
        Game.Multiplayer(host: false);
        CosmeticWorldObject cosmetic = Game.Make<CosmeticWorldObject>("Cosmetic");
        // As a client, an extraction call from itself is refused while one from the master client
        // is accepted.
        cosmetic.ExtractRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Assert.False(cosmetic.extracted);
        cosmetic.ExtractRPC(new PhotonMessageInfo(PhotonNetwork.MasterClient));
        Assert.True(cosmetic.extracted);

        Game.Multiplayer(host: true);
        cosmetic = Game.Make<CosmeticWorldObject>("Cosmetic");
        // On the host the call alone does nothing until the object is in extraction.
        cosmetic.ExtractRPC(new PhotonMessageInfo(PhotonNetwork.MasterClient));
        Assert.False(cosmetic.extracted);
        cosmetic.inExtraction = true;
        cosmetic.ExtractRPC(new PhotonMessageInfo(PhotonNetwork.MasterClient));
        Assert.True(cosmetic.extracted);
    }

    [Fact]
    public void LevelScalingSkipsEnemiesWithoutGrabForceAndPlayersWithoutAvatar()
    {
        Game.World();
        // An enemy without GrabForce is skipped with a log line and without any exception.
        string log = Game.Capture(() => Enemy("Enemy - Duck(Clone)", "Duck", null));
        Assert.Contains("LevelScaling: skipped grab-force scaling for Rigidbody because this enemy has no GrabForce component.", log);
        Assert.DoesNotContain("Exception", log);
        // A grab force amount of 2 scales to 3.
        Assert.Equal(3, Enemy("Enemy - Duck(Clone)", "Duck", new GrabForce { amount = 2 }).grabForceNeeded.amount);

        PlayerHealth health = Game.Make<PlayerHealth>("Player");
        // Without a PlayerAvatar the health stays at 100; once one is added, scaling sets the
        // scaled maximum.
        health.Update();
        Assert.Equal(100, health.maxHealth);
        health.gameObject.AddComponent<PlayerAvatar>();
        health.Update();
        Assert.Equal(LevelScaling.Patches.PlayerHealthPatch.ScaledMaxHealth, health.maxHealth);
    }
}
