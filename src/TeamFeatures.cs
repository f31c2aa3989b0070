/*
 * Settings, helpers and Harmony patches for the team features: grabbing as a group, buffs near
 * teammates, rewards for rescues, and a custom Photon event that carries milestone, clutch and
 * ping notices. TeamConfig is bound from Plugin.Awake before any of these patches are chosen. Team
 * offers checks for liveness and distance, along with UI wrappers, and the patches use them.
 * TeamEvents.Broadcast handles each event locally and also sends it to other clients, whose
 * OnEvent passes it to the same Handle method. LateInitPatches registers the receiver after each
 * level is generated, so clients without the mod on the host still get the callback.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharingIsCaring;

internal static class TeamConfig
{
    /// <summary>
    /// Each entry is read when it is used, not cached, so value changes apply on the next call.
    /// </summary>
    internal static ConfigEntry<bool> ManyHands, SafetyInNumbers, RescueRewards;
    internal static ConfigEntry<float> ManyHandsStrengthPerHelper, ManyHandsFragility;
    internal static ConfigEntry<float> SafetyRadius, SafetyStaminaRegen, SafetyDamageReduction;
    internal static ConfigEntry<float> HeadCarrySpeed;
    internal static ConfigEntry<int> ReviveHeal;
    internal static ConfigEntry<bool> TeamMilestones, ClutchMode, Ping;
    internal static ConfigEntry<int> MilestoneHeal, ClutchHeal;
    internal static ConfigEntry<string> PingKey;
    internal static ConfigEntry<float> PingDuration;

    internal static void Bind(ConfigFile cfg)
    {
        ManyHands = cfg.Bind("Many Hands", "Enabled", true,
            "Two or more players grabbing the same object get bonus grab strength and the object is harder to break. Host-side.");
        ManyHandsStrengthPerHelper = cfg.Bind("Many Hands", "StrengthPerHelper", 0.30f,
            new ConfigDescription("Extra grab strength per additional grabber (0.3 = +30% each).",
                new AcceptableValueRange<float>(0f, 1f)));
        ManyHandsFragility = cfg.Bind("Many Hands", "FragilityMultiplier", 0.5f,
            new ConfigDescription("Impact damage multiplier for objects held by 2+ players (0.5 = half damage).",
                new AcceptableValueRange<float>(0f, 1f)));

        SafetyInNumbers = cfg.Bind("Safety In Numbers", "Enabled", true,
            "Players near a living teammate regain stamina faster and take less damage. Client-side: each player needs the mod for their own buff.");
        SafetyRadius = cfg.Bind("Safety In Numbers", "Radius", 8f,
            new ConfigDescription("How close (meters) a teammate must be.", new AcceptableValueRange<float>(2f, 30f)));
        // This amount is per second; SafetyPatches scales it by frame time.
        SafetyStaminaRegen = cfg.Bind("Safety In Numbers", "StaminaRegenPerSecond", 6f,
            new ConfigDescription("Extra stamina per second while near a teammate (full bar is 40).",
                new AcceptableValueRange<float>(0f, 40f)));
        SafetyDamageReduction = cfg.Bind("Safety In Numbers", "DamageReduction", 0.20f,
            new ConfigDescription("Fraction of incoming damage removed while near a teammate.",
                new AcceptableValueRange<float>(0f, 0.75f)));

        RescueRewards = cfg.Bind("Rescue Rewards", "Enabled", true,
            "Carrying a teammate's head makes you faster; a revive heals both the revived player and the nearest rescuer.");
        HeadCarrySpeed = cfg.Bind("Rescue Rewards", "HeadCarrySpeedMultiplier", 1.35f,
            new ConfigDescription("Sprint speed multiplier while carrying a death head (client-side).",
                new AcceptableValueRange<float>(1f, 2.5f)));
        // The heal goes both to the revived player and to the nearest living player within 8 m,
        // and is skipped at 0.
        ReviveHeal = cfg.Bind("Rescue Rewards", "ReviveHeal", 30,
            new ConfigDescription("Health given to the revived player and the nearest living rescuer (host-side).",
                new AcceptableValueRange<int>(0, 100)));

        TeamMilestones = cfg.Bind("Team Milestones", "Enabled", true,
            "At 25/50/75/100% of the haul goal everyone gets a message and a small heal. Host-side; message shows for players with the mod.");
        MilestoneHeal = cfg.Bind("Team Milestones", "Heal", 10,
            new ConfigDescription("Health given to every player at each milestone.", new AcceptableValueRange<int>(0, 50)));

        ClutchMode = cfg.Bind("Clutch Mode", "Enabled", true,
            "When only one player is left alive they get a one-time heal and full stamina. Host-side; stamina refill needs the mod on that player.");
        ClutchHeal = cfg.Bind("Clutch Mode", "Heal", 40,
            new ConfigDescription("Health given to the last player standing.", new AcceptableValueRange<int>(0, 100)));

        Ping = cfg.Bind("Ping", "Enabled", true,
            "Press the ping key to mark what you're looking at for every player who has the mod.");
        PingKey = cfg.Bind("Ping", "Key", "MiddleButton",
            "Key that places a ping. Mouse: LeftButton, RightButton, MiddleButton, ForwardButton, BackButton. Keyboard: any Unity InputSystem key name, e.g. T, G, F, Q, CapsLock.");
        PingDuration = cfg.Bind("Ping", "Duration", 6f,
            new ConfigDescription("Seconds a ping marker stays visible.", new AcceptableValueRange<float>(2f, 20f)));
    }
}

/// <summary>Reads PlayerAvatar liveness through reflection on deadSet/isDisabled.</summary>
internal static class Team
{
    /// <summary>
    /// An avatar counts as dead if either deadSet or isDisabled is true. A null avatar is not
    /// alive, but a reflection failure counts as alive.
    /// </summary>
    internal static bool IsAlive(PlayerAvatar avatar)
    {
        if (avatar == null) return false;
        try
        {
            var traverse = Traverse.Create(avatar);
            return !traverse.Field<bool>("deadSet").Value && !traverse.Field<bool>("isDisabled").Value;
        }
        catch { return true; }
    }

    internal static PlayerAvatar Local()
    {
        try { return SemiFunc.PlayerAvatarLocal(); } catch { return null; }
    }

    internal static bool InLevel()
    {
        try { return SemiFunc.RunIsLevel(); } catch { return false; }
    }

    /// <summary>
    /// Squared distances avoid a square root. With radius 8 the limit is 64, so a teammate 7 m away
    /// (49) counts. The caller itself and dead players are excluded.
    /// </summary>
    internal static bool TeammateNear(PlayerAvatar me, float radius)
    {
        if (me == null) return false;
        var pos = me.transform.position;
        foreach (var p in Plugin.Players())
        {
            if (p == null || p == me || !IsAlive(p)) continue;
            if ((p.transform.position - pos).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    internal static PlayerAvatar NearestAlive(Vector3 pos, PlayerAvatar exclude, float maxDist)
    {
        PlayerAvatar best = null;
        // Starting at maxDist squared means only players strictly inside maxDist can win. If none
        // are found, the result is null.
        float bestDist = maxDist * maxDist;
        foreach (var p in Plugin.Players())
        {
            if (p == null || p == exclude || !IsAlive(p)) continue;
            float d = (p.transform.position - pos).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    // Game's in-world celebration UI (sprite-font emoji like {heart}/{fire}).
    internal static void BigMessage(string text, string emoji, Color color)
    {
        // Failures are logged as warnings and never thrown, so a UI problem cannot break the
        // calling patch.
        try { SemiFunc.UIBigMessage(text, emoji, 25f, color, Color.white); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"BigMessage failed: {ex.Message}"); }
    }

    internal static void FocusText(string text, Color color, float time)
    {
        try { SemiFunc.UIFocusText(text, color, Color.white, time); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"FocusText failed: {ex.Message}"); }
    }

    internal static void RefillLocalStamina()
    {
        try
        {
            var c = PlayerController.instance;
            // EnergyStart is used as the full stamina value.
            if (c != null) c.EnergyCurrent = c.EnergyStart;
        }
        catch { }
    }

    internal static readonly Color Pink = new Color(1f, 0.55f, 0.75f);
    internal static readonly Color Mint = new Color(0.55f, 1f, 0.8f);
    internal static readonly Color Gold = new Color(1f, 0.85f, 0.3f);
}

/// <summary>
/// Custom Photon event so host-side team events (milestones, clutch, pings)
/// reach clients that have the mod.
/// </summary>
internal class TeamEvents : IOnEventCallback
{
    /// <summary>
    /// OnEvent ignores every event code except this one. The Kind bytes pick the branch in Handle.
    /// </summary>
    internal const byte EventCode = 92;
    internal const byte KindMilestone = 1, KindClutch = 2, KindPing = 3;

    private static TeamEvents instance;

    /// <summary>
    /// Repeated calls do nothing, so only one callback target is added no matter how many levels
    /// are generated.
    /// </summary>
    internal static void Register()
    {
        if (instance != null) return;
        instance = new TeamEvents();
        PhotonNetwork.AddCallbackTarget(instance);
    }

    internal static void Broadcast(byte kind, string text, Vector3 pos)
    {
        // The sender handles the event itself first, so it sees the effect even when offline or
        // not registered.
        Handle(kind, text, pos);
        try
        {
            if (instance == null || !PhotonNetwork.InRoom) return;
            // The event goes to others only, because the sender has already handled it; sending it
            // to all would make the sender handle it twice.
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // The payload order of kind, text and position must match the indices OnEvent reads.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { kind, text, pos }, opts, SendOptions.SendReliable);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Team event send failed: {ex.Message}");
        }
    }

    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != EventCode) return;
        try
        {
            var payload = photonEvent.CustomData as object[];
            // Payloads of the wrong type or too short are dropped silently. A bad cast below is
            // logged as a warning.
            if (payload == null || payload.Length < 3) return;
            Handle((byte)payload[0], payload[1] as string, (Vector3)payload[2]);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Team event receive failed: {ex.Message}");
        }
    }

    private static void Handle(byte kind, string text, Vector3 pos)
    {
        // Unknown kinds fall through and do nothing.
        switch (kind)
        {
            case KindMilestone:
                Team.BigMessage(text, "{heart}", Team.Mint);
                break;
            case KindClutch:
                Team.BigMessage(text, "{fire}", Team.Gold);
                var local = Team.Local();
                // Each receiving client refills its own stamina only if its own avatar is alive.
                if (local != null && Team.IsAlive(local)) Team.RefillLocalStamina();
                break;
            case KindPing:
                PingMarker.Show(pos, text);
                break;
        }
    }
}

/// <summary>Register the event callback once the level has been generated.</summary>
[HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
internal static class LateInitPatches
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            // Registration waits until Photon's networking client exists.
            if (PhotonNetwork.NetworkingClient != null)
                TeamEvents.Register();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Late Photon registration failed: {ex.Message}");
        }
    }
}

/// <summary>Many Hands: host-side, applied every physics tick while two or more players grab the object.</summary>
[HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
internal static class ManyHandsPatch
{
    [HarmonyPostfix]
    private static void Postfix(PhysGrabObject __instance)
    {
        try
        {
            // Only the host applies this, on every physics tick while two or more players are
            // grabbing.
            if (!Plugin.IsHost() || __instance.playerGrabbing == null) return;
            int grabbers = __instance.playerGrabbing.Count;
            if (grabbers < 2) return;
            // Example: 3 grabbers at 0.3 give 1 + 0.3 × 2 = 1.6.
            float strength = 1f + TeamConfig.ManyHandsStrengthPerHelper.Value * (grabbers - 1);
            // These overrides are applied again on each FixedUpdate for as long as the grabber
            // count stays at 2 or more.
            __instance.OverrideGrabStrength(strength, 0.1f);
            __instance.OverrideFragility(TeamConfig.ManyHandsFragility.Value);
        }
        catch { }
    }
}

/// <summary>
/// Safety In Numbers (client-side): stamina regen and incoming-damage reduction
/// while a living teammate is within SafetyRadius.
/// </summary>
[HarmonyPatch]
internal static class SafetyPatches
{
    /// <summary>
    /// This is shared between the controller postfix, which sets it, and the Hurt prefix, which
    /// reads it. Both describe the local player.
    /// </summary>
    internal static bool nearTeammate;
    private static float checkTimer;

    [HarmonyPatch(typeof(PlayerController), "Update")]
    [HarmonyPostfix]
    private static void ControllerUpdate(PlayerController __instance)
    {
        try
        {
            // Outside a level the buff is cleared, so it cannot carry into menus or the next
            // level.
            if (!Team.InLevel()) { nearTeammate = false; return; }
            checkTimer -= Time.deltaTime;
            if (checkTimer <= 0f)
            {
                // The distance check runs at most every 0.5 s, so nearTeammate can lag behind by
                // up to that long.
                checkTimer = 0.5f;
                nearTeammate = Team.TeammateNear(Team.Local(), TeamConfig.SafetyRadius.Value);
            }
            if (!nearTeammate) return;
            // Example: at 6 per second and 60 fps, each frame adds about 0.1, capped at
            // EnergyStart.
            if (__instance.EnergyCurrent < __instance.EnergyStart)
                __instance.EnergyCurrent = Mathf.Min(__instance.EnergyStart,
                    __instance.EnergyCurrent + TeamConfig.SafetyStaminaRegen.Value * Time.deltaTime);
        }
        catch { }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(bool) })]
    [HarmonyPrefix]
    private static void HurtPrefix(PlayerHealth __instance, ref int damage)
    {
        try
        {
            // As a prefix with ref damage, this changes the amount the original Hurt applies.
            if (!nearTeammate || damage <= 0) return;
            var local = Team.Local();
            // Only the local player's damage is reduced, because nearTeammate was measured for
            // that player.
            if (local == null || local.playerHealth != __instance) return;
            // Example: 10 damage with 0.2 reduction becomes 8. 1 damage gives 0.8, which rounds to
            // 1, so a hit never drops to 0.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f - TeamConfig.SafetyDamageReduction.Value)));
        }
        catch { }
    }
}

/// <summary>Rescue Rewards: head-carry speed boost (client) and revive heal (host).</summary>
[HarmonyPatch]
internal static class RescuePatches
{
    /// <summary>
    /// The sprint speed is stored when the boost starts and written back once when carrying ends,
    /// so the boost is not applied on top of itself.
    /// </summary>
    private static bool boosting;
    private static float savedSprint;

    [HarmonyPatch(typeof(PlayerController), "Update")]
    [HarmonyPostfix]
    private static void CarryBoost(PlayerController __instance)
    {
        try
        {
            bool carrying = false;
            var local = Team.Local();
            if (local != null && local.physGrabber != null && local.physGrabber.grabbed)
            {
                // The held object is read through reflection by field name; it counts as a head
                // only if it has a PlayerDeathHead component.
                var grabbed = Traverse.Create(local.physGrabber).Field<PhysGrabObject>("grabbedPhysGrabObject").Value;
                carrying = grabbed != null && grabbed.GetComponent<PlayerDeathHead>() != null;
            }
            if (carrying && !boosting)
            {
                boosting = true;
                // Example: sprint speed 5 with multiplier 1.35 becomes 6.75, then returns to 5
                // when the head is dropped.
                savedSprint = __instance.SprintSpeed;
                __instance.SprintSpeed = savedSprint * TeamConfig.HeadCarrySpeed.Value;
                Team.FocusText("Carrying a friend: speed boost!", Team.Mint, 2f);
            }
            else if (!carrying && boosting)
            {
                boosting = false;
                __instance.SprintSpeed = savedSprint;
            }
        }
        catch { }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
    [HarmonyPostfix]
    private static void ReviveHeal(PlayerAvatar __instance, bool _revivedByTruck)
    {
        try
        {
            // Truck revives get no reward. _revivedByTruck is bound by name to the original
            // parameter.
            if (!Plugin.IsHost() || _revivedByTruck || TeamConfig.ReviveHeal.Value <= 0) return;
            if (__instance.playerHealth != null)
                __instance.playerHealth.HealOther(TeamConfig.ReviveHeal.Value, true);
            // The rescuer is the nearest living player strictly within 8 m of the revived player,
            // not counting that player. If there is none, only the revived player is healed.
            var rescuer = Team.NearestAlive(__instance.transform.position, __instance, 8f);
            if (rescuer != null && rescuer.playerHealth != null)
                rescuer.playerHealth.HealOther(TeamConfig.ReviveHeal.Value, true);
            Plugin.Log.LogInfo($"Rescue reward: healed revived player{(rescuer != null ? " and rescuer" : "")}.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Revive heal failed: {ex.Message}");
        }
    }
}
