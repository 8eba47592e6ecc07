/*
 * Checks the plugin's enemy bounties end to end. Each test builds a fresh world through Game,
 * completes extraction points with chosen hauls, then kills enemies and measures how much the run
 * currency rose. The notice text is read back from the plugin's own TextMeshPro child to check
 * which line each bounty or departure adds, how many lines stay and for how long. The multiplayer
 * test records the event the host sends and replays it on a client, both changed and unchanged.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

public class BountyTests
{
    /// <summary>
    /// Reads the first text component under the plugin object, inactive ones included, and gives an
    /// empty string when there is none, so tests can assert that no notice is showing.
    /// </summary>
    private static string Notices => Game.Plugin.GetComponentInChildren<TextMeshProUGUI>(true)?.text ?? "";

    private static void Extract(params int[] hauls)
    {
        // The director's count is set to the number of hauls before each point is completed, so a
        // single call counts as every extraction being done.
        RoundDirector.instance.extractionPoints = hauls.Length;
        foreach (int haul in hauls)
        {
            ExtractionPoint point = Game.Make<ExtractionPoint>("Extraction Point");
            point.haulCurrent = haul;
            point.StateComplete();
        }
    }

    /// <summary>Kills an enemy of the prefab and gives what the run currency rose by.</summary>
    private static int Kill(string prefab, EnemyParent.Difficulty difficulty = EnemyParent.Difficulty.Difficulty1)
    {
        // The "(Clone)" suffix matches how instantiated prefabs are named, and the enemy name
        // drops the "Enemy - " prefix, so Duck is the name a notice shows.
        EnemyParent parent = Game.Make<EnemyParent>(prefab + "(Clone)");
        parent.enemyName = prefab.Replace("Enemy - ", "");
        parent.difficulty = difficulty;
        // Reading the currency before the death and subtracting it afterwards isolates what this
        // one kill paid.
        int before = SemiFunc.StatGetRunCurrency();
        Game.Make<EnemyHealth>("Health", parent.transform).DeathRPC(new Vector3(), new PhotonMessageInfo());
        return SemiFunc.StatGetRunCurrency() - before;
    }

    [Fact]
    public void HostPaysBountiesAfterEveryExtractionWithinAQuarterOfTheHaul()
    {
        Game.World();
        Extract(30);
        // Raising the count back to 2 leaves one of two points completed, and the Duck killed then
        // earns nothing.
        RoundDirector.instance.extractionPoints = 2;
        Assert.Equal(0, Kill("Enemy - Duck"));
        Extract(13);
        RoundDirector.instance.extractionPoints = 2;
        Assert.Equal(0, Kill("Enemy - Gnome"));
        Assert.Equal(0, Kill("Enemy - Bang", EnemyParent.Difficulty.Difficulty3));
        // Once the second haul is in, the payouts asserted here, 2, 1, 5 and 2, add to 10, which
        // stays within a quarter of the combined 43 haul (10.75); the Hunter then gets 0.
        Assert.Equal(2, Kill("Enemy - Duck"));
        Assert.Equal("Duck   <color=#A9E986>+$2.000</color>", Notices);
        Assert.Equal(1, Kill("Enemy - Duck"));
        Assert.Equal(5, Kill("Enemy - Robe", EnemyParent.Difficulty.Difficulty3));
        Assert.Equal(2, Kill("Enemy - Robe", EnemyParent.Difficulty.Difficulty3));
        Assert.Equal(0, Kill("Enemy - Hunter"));
    }

    [Fact]
    public void ConfiguredBountiesAreUsedAndClampedTo100()
    {
        Game.World();
        Extract(1000);
        // Game writes a configured bounty of 500 for difficulty 2, and a quarter of this 1000 haul
        // is 250, yet the payout comes out capped at 100.
        Assert.Equal(100, Kill("Enemy - Upscream", EnemyParent.Difficulty.Difficulty2));
    }

    [Fact]
    public void NoticesKeepThreeLinesForSevenSecondsUntilTheSceneChanges()
    {
        Game.World();
        Extract(400);
        foreach (string enemy in new[] { "Enemy - Duck", "Enemy - Robe", "Enemy - Hunter" }) Kill(enemy);
        // All three kills happen at time zero, and the Animal killed 3 seconds later pushes out
        // the oldest line, Duck, so three lines remain.
        UnityHost.Advance(3);
        Kill("Enemy - Animal");
        Assert.Equal(new[] { "Robe", "Hunter", "Animal" }, Notices.Split('\n').Select(line => line.Split(' ')[0]));
        // At 7.5 seconds the first three lines are past their seven seconds while Animal, 4.5
        // seconds old, stays; three more seconds clear it too.
        UnityHost.Advance(4.5f);
        Assert.StartsWith("Animal", Notices);
        UnityHost.Advance(3);
        Assert.Equal("", Notices);
        Kill("Enemy - Duck");
        // A notice added just before a scene load is cleared by the load.
        UnityHost.LoadScene("Level - Shop");
        Assert.Equal("", Notices);
    }

    [Fact]
    public void ClientShowsOnlyTheMasterClientsBountyForItsLevel()
    {
        Game.World();
        Game.Multiplayer(host: true);
        Extract(40);
        Assert.Equal(2, Kill("Enemy - Duck"));
        // Exactly one event is recorded from the host's kill, and its payload is replayed below.
        EventData sent = Assert.Single(PhotonNetwork.Sent);

        Game.Multiplayer(host: false);
        UnityHost.LoadScene("Level - Arctic");
        object[] data = (object[])sent.CustomData;
        // Each variant changes one element of the payload, the second to 1 or the fourth to 0 or
        // 101, and none of them shows a notice.
        foreach (object[] foreign in new[] { new[] { data[0], 1, data[2], data[3] }, new[] { data[0], data[1], data[2], 0 },
                     new[] { data[0], data[1], data[2], 101 } })
            PhotonNetwork.Receive(new EventData { Code = sent.Code, CustomData = foreign, Sender = sent.Sender });
        // The unchanged payload coming from actor 2, who is not the master client, is ignored as
        // well.
        PhotonNetwork.Receive(new EventData { Code = sent.Code, CustomData = data, Sender = 2 });
        Assert.Equal("", Notices);
        // Only the host's own event, from the master client and unchanged, produces the notice.
        PhotonNetwork.Receive(sent);
        Assert.Equal("Duck   <color=#A9E986>+$2.000</color>", Notices);
    }

    [Fact]
    public void AnotherPlayerLeavingIsAnnounced()
    {
        Game.World();
        Game.Multiplayer(host: true);
        NetworkManager network = Game.Make<NetworkManager>("Network Manager");
        // The local player leaving adds no notice; only another player's departure does.
        network.OnPlayerLeftRoom(PhotonNetwork.LocalPlayer);
        Assert.Equal("", Notices);
        network.OnPlayerLeftRoom(new Player(3, "Ana", false));
        Assert.Equal("<color=#D0C8BD>Ana se desconectó</color>", Notices);
    }
}
