// The start: plays the loader's part (creates Plugin, whose Awake reads
// BepInEx/config/solrivan.SharingIsCaring.cfg under the working folder) and then the host's part of the game,
// making the calls that start each of the plug-in's jobs and printing what they changed.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using SharingIsCaring;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

// Run turns seconds into a frame count by rounding seconds / Frame, so Run(1f) runs 60 frames,
// Run(0.5f) runs 30 and Run(Frame) runs exactly one.
const float Frame = 1f / 60f;
void Run(float seconds) { for (int i = 0; i < Math.Round(seconds / Frame); i++) Engine.RunFrame(Frame); }
void Say(string text) => Console.WriteLine("  -> " + text);

Console.WriteLine("== The loader creates the plug-in");
// AddComponent runs Awake at once on an active object, so the plug-in has read its cfg before any
// game object below exists.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

Console.WriteLine("== The game wakes and the host opens a lobby");
// Both Awake methods run inside AddComponent, so the printed values are what Awake left; the stubs
// themselves set 6 and 4.
var game = new GameObject("GameManager").AddComponent<GameManager>();
var shop = new GameObject("ShopManager").AddComponent<ShopManager>();
Say($"maxPlayers {game.maxPlayers}, shop multiplier {shop.itemValueMultiplier}");
// As master client, IsMasterClientOrSingleplayer is true, and RaiseEvent records events only while
// InRoom.
PhotonNetwork.JoinRoom(asMasterClient: true);
// playerHealth already exists here because PlayerAvatar's Awake ran inside AddComponent; health
// starts at 10 so that heals stay well under the 100 cap.
PlayerAvatar Join(string name, string steamID, Vector3 at, bool local = false)
{
    var avatar = new GameObject(name).AddComponent<PlayerAvatar>();
    (avatar.playerName, avatar.steamID, avatar.isLocal, avatar.transform.position) = (name, steamID, local, at);
    avatar.playerHealth.health = 10;
    return avatar;
}
// Only Host is local, so PlayerAvatarLocal returns Host; Alice and Bob each stand 3 m from it, on
// opposite sides.
var host = Join("Host", "7656001", Vector3.zero, local: true);
var alice = Join("Alice", "7656002", new Vector3(3f, 0f, 0f));
var bob = Join("Bob", "7656003", new Vector3(-3f, 0f, 0f));
// Awake sets the static instance and fills EnergyCurrent to EnergyStart, 40.
var controller = host.gameObject.AddComponent<PlayerController>();
// The camera sits at eye height 1.6 and, with the default forward, looks along +z.
var camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 1.6f, 0f);
var pun = new GameObject("PunManager").AddComponent<PunManager>();
var round = new GameObject("RoundDirector").AddComponent<RoundDirector>();
round.haulGoal = 1000;
// GenerateDone sets generated, so RunIsLevel is true from here on.
new GameObject("LevelGenerator").AddComponent<LevelGenerator>().GenerateDone();
string Health() => string.Join(", ", new[] { host, alice, bob }.Select(p => $"{p.playerName} {p.playerHealth.health}"));

Console.WriteLine("== Alice buys a health upgrade");
// The levels are printed for all three SteamIDs, to show whether Alice's purchase reached the
// others.
pun.UpgradePlayerHealth(alice.steamID, 1);
Say("UpgradePlayerHealth levels: " + string.Join(", ", new[] { host, alice, bob }.Select(p => $"{p.playerName} {pun.Level("UpgradePlayerHealth", p.steamID)}")));

Console.WriteLine("== Alice uses a health pack");
var pack = alice.gameObject.AddComponent<ItemHealthPack>();
(pack.holder, pack.used) = (alice, true);
// A used pack heals its holder by 25 on its next Update, once; this single frame delivers that
// Update.
Run(Frame);
Say("health: " + Health());

Console.WriteLine("== Alice and Bob carry one crate");
var crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
// Each Grab adds that grabber to playerGrabbing, so after both calls the crate counts two holders.
alice.physGrabber.Grab(crate);
bob.physGrabber.Grab(crate);
Run(Frame);
Say($"grab strength {crate.grabStrength}, fragility {crate.fragility}");
// Release removes the grabber from the crate's list, so later frames see an unheld crate.
alice.physGrabber.Release();
bob.physGrabber.Release();

Console.WriteLine("== The host stands near Alice for a second, then takes a 10 hit");
// Stamina starts well below 40 so that a second of frames beside Alice, 3 m away, shows any
// regeneration.
controller.EnergyCurrent = 10f;
Run(1f);
Say($"stamina 10 -> {controller.EnergyCurrent:F1}");
// The health before the hit is kept, so the printed damage is a difference; Hurt never goes below
// 0.
int before = host.playerHealth.health;
host.playerHealth.Hurt(10, true, -1, false);
Say($"damage taken: {before - host.playerHealth.health}");

Console.WriteLine("== Bob dies; the host carries his head, drops it, and Bob is revived");
bob.deadSet = true;
var head = new GameObject("Bob's head");
head.AddComponent<PlayerDeathHead>();
// The head object carries both PlayerDeathHead and a PhysGrabObject, so the host's grabber can
// hold it.
host.physGrabber.Grab(head.AddComponent<PhysGrabObject>());
Run(Frame);
Say($"sprint speed while carrying {controller.SprintSpeed:F2}");
host.physGrabber.Release();
Run(Frame);
Say($"sprint speed after dropping {controller.SprintSpeed:F2}");
Say("health before revive: " + Health());
// ReviveRPC clears deadSet and isDisabled.
bob.ReviveRPC(false);
Say("health after revive: " + Health());

Console.WriteLine("== The haul jumps to 80% of the goal");
// 800 of a goal of 1000 is 80%; the next 30 frames let RoundDirector's Update run.
round.currentHaul = 800;
Run(0.5f);
Say("health: " + Health());

Console.WriteLine("== Alice and Bob die; the host is at 30 health and 5 stamina");
alice.deadSet = bob.deadSet = true;
(host.playerHealth.health, controller.EnergyCurrent) = (30, 5f);
Run(0.5f);
Say($"health: {Health()}; host stamina {controller.EnergyCurrent}");

Console.WriteLine("== The host pings a box ahead, and again at once");
// The sphere has a collider of radius 0.5, centred 10 m straight ahead at camera height, so the
// camera's ray meets it at z 9.5.
var box = GameObject.CreatePrimitive(PrimitiveType.Sphere);
box.transform.position = new Vector3(0f, 1.6f, 10f);
string Markers() => string.Join(", ", Engine.Scene.Where(go => go.name == "TeamPing").Select(go => go.transform.position));
// Press takes effect in the next frame, so the two presses land in two consecutive frames.
Mouse.current.middleButton.Press();
Run(Frame);
Mouse.current.middleButton.Press();
Run(Frame);
Say($"markers: {Markers()}");
// 6 seconds is 360 frames, which shows whether a marker outlives that time.
Run(6f);
Say($"markers after 6 s: [{Markers()}]");

Console.WriteLine("== Alice's ping arrives");
// Code 92 with [kind 3, name, position] is the ping shape; ReceiveEvent hands it to every callback
// target, as if Alice had sent it.
PhotonNetwork.ReceiveEvent(new EventData { Code = 92, CustomData = new object[] { (byte)3, "Alice", new Vector3(3f, 0f, 4f) } });
Run(Frame);
Say($"markers: {Markers()}");

Console.WriteLine("== Events sent to the other players");
// SentEvents holds only what was raised while in a room; each CustomData is an object array.
foreach (var e in PhotonNetwork.SentEvents)
    Say($"event {e.Code}: [{string.Join(", ", (object[])e.CustomData)}]");
