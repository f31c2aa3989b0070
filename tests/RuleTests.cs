/*
 * Exercises the mod's edge rules as xunit facts that share static state from Game. Each fact first
 * calls Load with a settings text, then usually builds players with Lobby. It then advances time
 * with Run and checks health, sent events, markers or the log. Some facts call Load again midway
 * to restart under new settings.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Game;
using Object = UnityEngine.Object;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void SettingsAtVanillaOrOffLeaveTheGameAlone()
    {
        // MaxPlayers 6 and a multiplier of 1.0005 are expected to count as unchanged: the shop
        // keeps its 4 and neither the lobby-size nor the price line is logged.
        Load("[Sharing]\nSharedUpgrades = false\n\n[Lobby]\nMaxPlayers = 6\n\n[Shop]\nPriceMultiplier = 1.0005\n");
        Lobby();
        var pun = Add<PunManager>();
        // With sharing off, an upgrade for player "2" must leave player "1" at level 0.
        pun.UpgradePlayerHealth("2", 1);
        Assert.Equal(0, pun.Level("UpgradePlayerHealth", "1"));
        Add<GameManager>();
        Assert.Equal(4f, Add<ShopManager>().itemValueMultiplier);
        Assert.DoesNotContain("Lobby size", Log.ToString());
        Assert.DoesNotContain("Shop price", Log.ToString());
    }

    [Fact]
    public void UpgradesAreNotSharedByAClientForNothingOrToAPlayerWithoutSteamID()
    {
        Load();
        // As a non-master client outside a room, the first upgrade is not relayed.
        Lobby(master: false);
        var pun = Add<PunManager>();
        pun.UpgradePlayerEnergy("2", 1);
        Assert.Equal(0, pun.Level("UpgradePlayerEnergy", "1"));

        PhotonNetwork.JoinRoom(true);
        // After joining, a call with 0 still leaves player "1" at level 0, so only a positive
        // amount is shared.
        pun.UpgradePlayerEnergy("2", 0);
        Assert.Equal(0, pun.Level("UpgradePlayerEnergy", "1"));
        // Bob's empty steamID makes him the skipped player, so the share reaches just one other
        // player and the log counts 1.
        Bob.steamID = "";
        pun.UpgradePlayerEnergy("2", 2);
        Assert.Equal(2, pun.Level("UpgradePlayerEnergy", "1"));
        Assert.Contains("UpgradePlayerEnergy shared with 1 other player(s).", Log.ToString());
    }

    [Fact]
    public void OnlyAHealthPacksHealIsSharedAndFractionZeroSharesNothing()
    {
        Load();
        Lobby();
        // A HealOther heal adds 20 to the host only (10 to 30) and is not shared to the two
        // others.
        Host.playerHealth.HealOther(20, true);
        Assert.Equal(new[] { 30, 10, 10 }, Health());

        Load("[Sharing]\nSharedHealingFraction = 0\n");
        Lobby();
        // Setting holder and used directly lets the next frame run the pack's heal on Alice: 10 to
        // 35, while fraction 0 leaves the others at 10.
        var pack = Alice.gameObject.AddComponent<ItemHealthPack>();
        (pack.holder, pack.used) = (Alice, true);
        Run(Frame);
        Assert.Equal(new[] { 10, 35, 10 }, Health());
    }

    [Fact]
    public void TheLobbyIsClampedToThePhotonSlots()
    {
        Load("[Lobby]\nMaxPlayers = 20\n");
        // The object starts inactive so maxPlayersPhoton is set before Unity runs the component's
        // awake code on activation; the requested 20 is then clamped to 8.
        var go = new GameObject("GameManager");
        go.SetActive(false);
        var game = go.AddComponent<GameManager>();
        game.maxPlayersPhoton = 8;
        go.SetActive(true);
        Assert.Equal(8, game.maxPlayers);
    }

    [Fact]
    public void SafetyCutsOnlyTheLocalPlayersDamageToAtLeastOneAndOnlyNearALivingTeammateInALevel()
    {
        Load("[Safety In Numbers]\nDamageReduction = 0.75\n");
        Lobby();
        Run(0.6f);
        Host.playerHealth.Hurt(1, true, -1, false);
        Alice.playerHealth.Hurt(8, true, -1, false);
        // The host's 1 damage is cut by 0.75 to 0.25 but held at 1, leaving 9; Alice is not local,
        // so her 8 lands in full, leaving 2.
        Assert.Equal(new[] { 9, 2, 10 }, Health());

        Alice.deadSet = Bob.deadSet = true;
        Run(0.6f);
        Host.playerHealth.Hurt(4, true, -1, false);
        // With both teammates dead there is no cut: 9 - 4 = 5.
        Assert.Equal(5, Host.playerHealth.health);

        Alice.deadSet = Bob.deadSet = false;
        // Without a LevelGenerator the game is not in a level, so the full 4 lands (5 - 4 = 1) and
        // energy stays at 10.
        Object.Destroy(Object.FindObjectOfType<LevelGenerator>().gameObject);
        Controller.EnergyCurrent = 10f;
        Run(0.6f);
        Host.playerHealth.Hurt(4, true, -1, false);
        Assert.Equal(1, Host.playerHealth.health);
        Assert.Equal(10f, Controller.EnergyCurrent);
    }

    [Fact]
    public void ATruckReviveHealsNobodyAndARescuerMustBeWithinEightMetres()
    {
        Load();
        Lobby();
        Bob.deadSet = true;
        Bob.ReviveRPC(true);
        // A truck revive with true heals nobody; all stay at 10.
        Assert.Equal(new[] { 10, 10, 10 }, Health());

        Bob.deadSet = true;
        // Bob is moved to z = 20 before a non-truck revive, which still heals him from 10 to 40
        // and logs the reward.
        Bob.transform.position = new Vector3(0f, 0f, 20f);
        Bob.ReviveRPC(false);
        Assert.Equal(new[] { 10, 10, 40 }, Health());
        Assert.Contains("Rescue reward: healed revived player.", Log.ToString());
    }

    [Fact]
    public void MilestonesFireOnceEachNeedAGoalAndStartOverOnANewLevel()
    {
        Load();
        Lobby();
        var round = Add<RoundDirector>();
        round.currentHaul = 500;
        Run(0.6f);
        // With no haul goal set, a haul of 500 sends nothing.
        Assert.Empty(Sent());

        (round.haulGoal, round.currentHaul) = (1000, 300);
        Run(0.6f);
        round.currentHaul = 1000;
        Run(1.2f);
        // With a goal of 1000, hauls of 300 then 1000 send four messages, the last being the goal
        // line.
        Assert.Equal(4, Sent().Length);
        Assert.Equal("GOAL REACHED! Everybody back to the truck!", Sent()[3][1]);

        // A new level resets the milestones, so the same four are sent again: 8 in all.
        Object.FindObjectOfType<LevelGenerator>().GenerateDone();
        Run(0.6f);
        Assert.Equal(8, Sent().Length);
    }

    [Fact]
    public void ClutchFiresOnceALevelAndNeverForASinglePlayer()
    {
        Load();
        Lobby();
        Add<RoundDirector>();
        Alice.deadSet = Bob.deadSet = true;
        Run(0.6f);
        Alice.deadSet = false;
        Run(0.6f);
        Alice.deadSet = true;
        Run(0.6f);
        // Alice coming back and dying again in the same level fires no second clutch.
        Assert.Single(Sent());

        // With only the host left, a new level fires no clutch, so the count stays at one.
        Object.Destroy(Alice.gameObject);
        Object.Destroy(Bob.gameObject);
        Object.FindObjectOfType<LevelGenerator>().GenerateDone();
        Run(0.6f);
        Assert.Single(Sent());
    }

    [Fact]
    public void OtherEventCodesAndBadPayloadsAreIgnoredOrLogged()
    {
        Load();
        Lobby();
        // Code 91 is not handled, so nothing is shown on screen.
        PhotonNetwork.ReceiveEvent(new EventData { Code = 91, CustomData = new object[] { (byte)1, "Not ours", Vector3.zero } });
        // A string payload and a wrong-typed array on code 92 both fail to parse and are logged as
        // a warning.
        PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = "short" });
        PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = new object[] { "1", "text", "here" } });
        Assert.DoesNotContain("[screen]", Log.ToString());
        Assert.Contains("[Warning:Sharing Is Caring] Team event receive failed", Log.ToString());
    }

    [Fact]
    public void ThePingKeyTakesAKeyNameAndFallsBackToTWithOneWarning()
    {
        // Lowercase g selects Key.G, and one press places one marker.
        Load("[Ping]\nKey = g\n");
        Lobby();
        Keyboard.current[Key.G].Press();
        Run(Frame);
        Assert.Single(Markers());

        Load("[Ping]\nKey = NoSuchKey\n");
        Lobby();
        Keyboard.current[Key.T].Press();
        // Presses 1.1 s apart each send an event, while the warning appears on exactly one log
        // line.
        Run(1.1f);
        Keyboard.current[Key.T].Press();
        Run(Frame);
        Assert.Equal(2, Sent().Length);
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("Unknown ping key 'NoSuchKey', using T."));
    }

    [Fact]
    public void NoPingWhileTypingOrDeadAndTheMarkerLastsItsDuration()
    {
        Load("[Ping]\nDuration = 2\n");
        Lobby();
        // Typing blocks the ping, and being dead blocks it next.
        SemiFunc.textInputActive = true;
        Mouse.current.middleButton.Press();
        Run(Frame);
        SemiFunc.textInputActive = false;
        Host.deadSet = true;
        Mouse.current.middleButton.Press();
        Run(Frame);
        Assert.Empty(Markers());

        Host.deadSet = false;
        Mouse.current.middleButton.Press();
        Run(Frame);
        // The position is compared as text, so it must match to two decimals.
        Assert.Equal("(0.00, 1.90, 25.00)", Assert.Single(Markers()).transform.position.ToString());
        // With Duration 2, the marker is still there after 1.85 s and gone once another 0.2 s
        // passes.
        Run(1.85f);
        Assert.Single(Markers());
        Run(0.2f);
        Assert.Empty(Markers());
    }
}
