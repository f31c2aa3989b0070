// Stand-in for the game's own classes that the plug-in patches and reads, not the game: plain components that
// keep the values the host gives them and do the one thing that each patched method is there for.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>The game's helper calls. The screen is the console here.</summary>
public static class SemiFunc
{
    /// <summary>True while a chat or menu text field has focus; the host sets it.</summary>
    public static bool textInputActive;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static PlayerAvatar PlayerAvatarLocal() => Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(p => p.isLocal);
    public static bool RunIsLevel() => Object.FindObjectOfType<LevelGenerator>()?.generated == true;
    public static bool NoTextInputsActive() => !textInputActive;

    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) =>
        System.Console.WriteLine($"[screen] {emoji} {message}");

    public static void UIFocusText(string message, Color colorMain, Color colorFlash, float time) =>
        System.Console.WriteLine($"[screen] {message}");
}

/// <summary>A player in the lobby; Awake gives it its health and its grabber.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public bool deadSet, isDisabled, isLocal;
    public string steamID, playerName;

    private void Awake()
    {
        playerHealth = gameObject.AddComponent<PlayerHealth>();
        physGrabber = gameObject.AddComponent<PhysGrabber>();
    }

    /// <summary>Brings a dead player back, by a teammate or at the truck.</summary>
    public void ReviveRPC(bool _revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;

    public void HealOther(int healAmount, bool effect) => health = System.Math.Min(maxHealth, health + healAmount);

    public void Hurt(int damage, bool effect, int attackerIndex, bool silent) => health = System.Math.Max(0, health - damage);
}

/// <summary>Keeps each player's upgrade levels by SteamID.</summary>
public class PunManager : MonoBehaviour
{
    private readonly Dictionary<(string, string), int> levels = new();

    /// <summary>The level of one upgrade, named by its method, for one SteamID.</summary>
    public int Level(string upgrade, string steamID) => levels.GetValueOrDefault((upgrade, steamID));

    private void Add(string upgrade, string steamID, int value) => levels[(upgrade, steamID)] = Level(upgrade, steamID) + value;

    public void UpgradePlayerHealth(string _steamID, int value) => Add(nameof(UpgradePlayerHealth), _steamID, value);
    public void UpgradePlayerEnergy(string _steamID, int value) => Add(nameof(UpgradePlayerEnergy), _steamID, value);
    public void UpgradePlayerExtraJump(string _steamID, int value) => Add(nameof(UpgradePlayerExtraJump), _steamID, value);
    public void UpgradeMapPlayerCount(string _steamID, int value) => Add(nameof(UpgradeMapPlayerCount), _steamID, value);
    public void UpgradePlayerTumbleLaunch(string _steamID, int value) => Add(nameof(UpgradePlayerTumbleLaunch), _steamID, value);
    public void UpgradePlayerTumbleClimb(string _steamID, int value) => Add(nameof(UpgradePlayerTumbleClimb), _steamID, value);
    public void UpgradeDeathHeadBattery(string _steamID, int value) => Add(nameof(UpgradeDeathHeadBattery), _steamID, value);
    public void UpgradePlayerTumbleWings(string _steamID, int value) => Add(nameof(UpgradePlayerTumbleWings), _steamID, value);
    public void UpgradePlayerSprintSpeed(string _steamID, int value) => Add(nameof(UpgradePlayerSprintSpeed), _steamID, value);
    public void UpgradePlayerCrouchRest(string _steamID, int value) => Add(nameof(UpgradePlayerCrouchRest), _steamID, value);
    public void UpgradePlayerGrabStrength(string _steamID, int value) => Add(nameof(UpgradePlayerGrabStrength), _steamID, value);
    public void UpgradePlayerThrowStrength(string _steamID, int value) => Add(nameof(UpgradePlayerThrowStrength), _steamID, value);
    public void UpgradePlayerGrabRange(string _steamID, int value) => Add(nameof(UpgradePlayerGrabRange), _steamID, value);
}

/// <summary>A health pack in a player's hands; once used, its next Update heals the holder, once.</summary>
public class ItemHealthPack : MonoBehaviour
{
    public PlayerAvatar holder;
    public int healAmount = 25;
    public bool used;
    private bool spent;

    private void Update()
    {
        if (!used || spent || holder == null) return;
        spent = true;
        holder.playerHealth.HealOther(healAmount, true);
    }
}

public class ShopManager : MonoBehaviour
{
    public float itemValueMultiplier;

    private void Awake() { itemValueMultiplier = 4f; }
}

public class GameManager : MonoBehaviour
{
    public int maxPlayers;
    public int maxPlayersPhoton = 20;

    private void Awake() { maxPlayers = 6; }
}

public class LevelGenerator : MonoBehaviour
{
    public bool generated;

    public void GenerateDone() { generated = true; }
}

public class RoundDirector : MonoBehaviour
{
    public int currentHaul, haulGoal;

    private void Update() { }
}

/// <summary>An object that players can hold; it keeps the grab strength and fragility it is given.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public float grabStrength = 1f, grabStrengthTime, fragility = 1f;

    public void OverrideGrabStrength(float value, float time)
    {
        grabStrength = value;
        grabStrengthTime = time;
    }

    public void OverrideFragility(float multiplier) { fragility = multiplier; }

    private void FixedUpdate() { }
}

/// <summary>A player's grab beam.</summary>
public class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;

    public void Grab(PhysGrabObject target)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
    }

    public void Release()
    {
        grabbedPhysGrabObject?.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

/// <summary>The local player's movement; stamina starts full.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyCurrent, EnergyStart = 40f, SprintSpeed = 5f;

    private void Awake()
    {
        instance = this;
        EnergyCurrent = EnergyStart;
    }

    private void Update() { }
}

/// <summary>On a dead player's head, which teammates carry to revive them.</summary>
public class PlayerDeathHead : MonoBehaviour { }
