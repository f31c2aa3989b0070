/*
 * Checks, one test per feature, that the plug-in reacts to the game's own calls. Each test first
 * calls Game.Load with its own cfg text, which unpatches, empties the scene and network and loads
 * the plug-in again; then Lobby builds a generated level with Host, Alice 3 m away and Bob 5 m
 * ahead, all at 10 health. The test then makes one game call or runs frames, and checks the
 * components' fields, the console log written to Game.Log, and the events recorded in SentEvents.
 * The tests share static state, so they run one at a time.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Game;

/// <summary>One test for each job, started by the game's own call.</summary>
public class JobTests
{
    [Fact]
    public void LoadBindsTheCfgAndAppliesOnlyTheGroupsSwitchedOn()
    {
        // The cfg text sets a shop multiplier of 0.25 and turns Ping off, so the expected 1 is the
        // stub's 4 × 0.25, and no Ping object appears.
        Load("[Shop]\nPriceMultiplier = 0.25\n\n[Ping]\nEnabled = false\n");
        Assert.Contains("[Info   :Sharing Is Caring] Sharing Is Caring 0.3.1 loaded.", Log.ToString());
        Assert.Equal(1f, Add<ShopManager>().itemValueMultiplier);
        Assert.DoesNotContain(Engine.Scene, go => go.name == "SharingIsCaring.Ping");
    }

    [Fact]
    public void AnUpgradeIsSharedOnceWithEveryOtherPlayer()
    {
        Load();
        Lobby();
        var pun = Add<PunManager>();
        pun.UpgradePlayerGrabRange("2", 1);
        // Alice ("2") buys one level, and every SteamID is expected at exactly 1; the log expects
        // it shared with 2 players.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { "1", "2", "3" }.Select(id => pun.Level("UpgradePlayerGrabRange", id)));
        // 13 matches the thirteen Upgrade methods on PunManager.
        Assert.Contains("Shared upgrades: hooked 13 upgrade types.", Log.ToString());
        Assert.Contains("UpgradePlayerGrabRange shared with 2 other player(s).", Log.ToString());
    }

    [Fact]
    public void AHealthPackHealsEveryOtherPlayerByTheFraction()
    {
        Load("[Sharing]\nSharedHealingFraction = 0.5\n");
        Lobby();
        var pack = Alice.gameObject.AddComponent<ItemHealthPack>();
        (pack.holder, pack.used) = (Alice, true);
        Run(Frame);
        // Alice gets 10 + 25 = 35; the others are expected at 10 + 12, where 25 × 0.5 = 12.5 loses
        // its half.
        Assert.Equal(new[] { 22, 35, 22 }, Health());
        Assert.Contains("Health pack shared: +12 to 2 other player(s).", Log.ToString());
    }

    [Fact]
    public void ShopPricesAreScaled()
    {
        Load();
        // With an empty cfg, the stub's 4 is expected to be halved to 2.
        Assert.Equal(2f, Add<ShopManager>().itemValueMultiplier);
        Assert.Contains("Shop price multiplier 4 -> 2", Log.ToString());
    }

    [Fact]
    public void TheLobbyTakesMaxPlayers()
    {
        Load();
        // With an empty cfg, the stub's 6 is expected to become 10.
        Assert.Equal(10, Add<GameManager>().maxPlayers);
        Assert.Contains("Lobby size set to 10 players.", Log.ToString());
    }

    [Fact]
    public void ManyHandsStrengthenAndProtectAnObjectHeldByTwo()
    {
        Load();
        Lobby();
        var crate = Add<PhysGrabObject>();
        Alice.physGrabber.Grab(crate);
        Run(Frame);
        // One holder leaves the grab strength at 1; a second holder is expected to raise it to 1.3
        // and halve fragility.
        Assert.Equal(1f, crate.grabStrength);
        Bob.physGrabber.Grab(crate);
        Run(Frame);
        Assert.Equal(1.3f, crate.grabStrength, 4);
        Assert.Equal(0.5f, crate.fragility);
    }

    [Fact]
    public void SafetyInNumbersRegensStaminaAndCutsDamageNearATeammate()
    {
        Load();
        Lobby();
        Controller.EnergyCurrent = 10f;
        Run(1f);
        // From 10, one second of frames beside Alice is expected to reach about 16, within 0.2;
        // the 10 hit is then expected to cost only 8 of the host's 10 health.
        Assert.Equal(16f, Controller.EnergyCurrent, 0.2f);
        Host.playerHealth.Hurt(10, true, -1, false);
        Assert.Equal(2, Host.playerHealth.health);
    }

    [Fact]
    public void CarryingAHeadSpeedsUpAndAReviveHealsBothPlayers()
    {
        Load();
        Lobby();
        Bob.deadSet = true;
        var head = Add<PlayerDeathHead>();
        Host.physGrabber.Grab(head.gameObject.AddComponent<PhysGrabObject>());
        Run(Frame);
        // Carrying a head, the stub's 5 is expected to rise to 6.75 (× 1.35); one frame after
        // release, it is back to 5.
        Assert.Equal(6.75f, Controller.SprintSpeed, 4);
        Assert.Contains("[screen] Carrying a friend: speed boost!", Log.ToString());
        Host.physGrabber.Release();
        Run(Frame);
        Assert.Equal(5f, Controller.SprintSpeed, 4);

        Bob.ReviveRPC(false);
        // Both Bob, who is revived, and Host, the rescuer, go from 10 to 40; Alice is expected
        // unchanged.
        Assert.Equal(new[] { 40, 10, 40 }, Health());
        Assert.Contains("Rescue reward: healed revived player and rescuer.", Log.ToString());
    }

    [Fact]
    public void AHaulJumpAnnouncesEveryMilestonePassedAndHealsEveryone()
    {
        Load();
        Lobby();
        var round = Add<RoundDirector>();
        (round.haulGoal, round.currentHaul) = (1000, 800);
        // 0.6 s is 36 frames; a jump to 80% passes 25, 50 and 75%, each announced once and in
        // order as a kind 1 event, and everyone heals from 10 to 40.
        Run(0.6f);
        Assert.Equal(new[] { "Quarter of the way there, team!", "Halfway! Keep it up!", "Almost there!! 75%!" },
            Sent().Select(d => (string)d[1]));
        Assert.All(Sent(), d => Assert.Equal((byte)1, d[0]));
        Assert.Contains("[screen] {heart} Halfway! Keep it up!", Log.ToString());
        Assert.Contains("Team milestone: Almost there!! 75%!", Log.ToString());
        Assert.Equal(new[] { 40, 40, 40 }, Health());
    }

    [Fact]
    public void TheLastOneStandingIsHealedAndRefilled()
    {
        Load();
        Lobby();
        Add<RoundDirector>();
        // Alice is dead and Bob disabled, leaving Host alone: health is expected to go from 10 to
        // 50, stamina to refill to EnergyStart, and one kind 2 event to be sent.
        Alice.deadSet = Bob.isDisabled = true;
        Controller.EnergyCurrent = 5f;
        Run(0.6f);
        Assert.Equal(50, Host.playerHealth.health);
        Assert.Equal(40f, Controller.EnergyCurrent);
        var sent = Assert.Single(Sent());
        Assert.Equal((byte)2, sent[0]);
        Assert.Equal("Host is the last one standing! Everyone's counting on you!", sent[1]);
        Assert.Contains("[screen] {fire} Host is the last one standing!", Log.ToString());
    }

    [Fact]
    public void AReceivedTeamEventIsShownLikeALocalOne()
    {
        Load();
        Lobby();
        Controller.EnergyCurrent = 5f;
        // Received kinds 1, 2 and 3 are expected on screen as if local; kind 2 refills stamina
        // from 5 to 40, kind 3 places a marker 0.3 above the sent position, and nothing is sent
        // back.
        PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = new object[] { (byte)1, "Nice haul", Vector3.zero } });
        PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = new object[] { (byte)2, "Alice clutch", Vector3.zero } });
        PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = new object[] { (byte)3, "Alice", new Vector3(3f, 0f, 4f) } });
        Assert.Contains("[screen] {heart} Nice haul", Log.ToString());
        Assert.Contains("[screen] {fire} Alice clutch", Log.ToString());
        Assert.Equal(40f, Controller.EnergyCurrent);
        Assert.Contains("[screen] Alice pinged something!", Log.ToString());
        Assert.Equal(new Vector3(3f, 0.3f, 4f), Assert.Single(Markers()).transform.position);
        Assert.Empty(Sent());
    }

    [Fact]
    public void ThePingKeyMarksWhatThePlayerLooksAt()
    {
        Load();
        Lobby();
        // The camera's ray enters the sphere at (0, 1.6, 9.5); the marker is expected 0.3 higher,
        // and the second press one frame later must add neither a marker nor an event.
        GameObject.CreatePrimitive(PrimitiveType.Sphere).transform.position = new Vector3(0f, 1.6f, 10f);
        Mouse.current.middleButton.Press();
        Run(Frame);
        Mouse.current.middleButton.Press();
        Run(Frame);
        var marker = Assert.Single(Markers());
        Assert.Equal("(0.00, 1.90, 9.50)", marker.transform.position.ToString());
        Assert.NotNull(marker.GetComponent<Light>());
        var sent = Assert.Single(Sent());
        Assert.Equal(new object[] { (byte)3, "Host" }, sent.Take(2));
        Assert.Contains("[screen] Host pinged something!", Log.ToString());
        // 6.1 s of frames is expected to remove the marker.
        Run(6.1f);
        Assert.Empty(Markers());
    }
}
