/*
 * A BepInEx plugin entry point that binds its settings at load and applies each Harmony patch
 * group only when its setting asks for it. Patches are chosen once in Awake, so changing a toggle
 * later adds or removes nothing. Amounts such as the heal fraction are read from config on each
 * call. Shared upgrades and shared healing run only on the host and repeat the original game call
 * for every other player, with a guard flag that stops the repeated calls from triggering
 * themselves. The shop and lobby patches rewrite one value right after the game's own Awake sets
 * it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SharingIsCaring;

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "solrivan.SharingIsCaring";
    public const string NAME = "Sharing Is Caring";
    public const string VERSION = "0.3.1";

    /// <summary>
    /// Shared logger for every patch class in the plugin. It is assigned first in Awake so that
    /// later patching and postfixes can log.
    /// </summary>
    internal static ManualLogSource Log;

    // --- Config ---
    internal static ConfigEntry<bool> SharedUpgrades;
    internal static ConfigEntry<bool> SharedHealing;
    internal static ConfigEntry<float> SharedHealingFraction;
    internal static ConfigEntry<float> ShopPriceMultiplier;
    internal static ConfigEntry<int> MaxPlayers;

    private void Awake()
    {
        Log = Logger;

        SharedUpgrades = Config.Bind("Sharing", "SharedUpgrades", true,
            "When any player uses an upgrade item, every player in the lobby receives the same upgrade.");
        SharedHealing = Config.Bind("Sharing", "SharedHealing", true,
            "When any player uses a health pack, every other player is healed too.");
        // The value is kept between 0 and 1, so other players never get more than the holder's
        // heal.
        SharedHealingFraction = Config.Bind("Sharing", "SharedHealingFraction", 1.0f,
            new ConfigDescription("How much of the health pack's healing the other players receive (1 = full amount, 0.5 = half).",
                new AcceptableValueRange<float>(0f, 1f)));
        ShopPriceMultiplier = Config.Bind("Shop", "PriceMultiplier", 0.5f,
            new ConfigDescription("Multiplier on every shop price. 0.5 = half price, 1 = vanilla.",
                new AcceptableValueRange<float>(0.05f, 2f)));
        // The range 1 to 20 is enforced here; LobbyPatches clamps it again to the game's Photon
        // slot count.
        MaxPlayers = Config.Bind("Lobby", "MaxPlayers", 10,
            new ConfigDescription("Maximum players in a lobby you host. Vanilla is 6; the game's networking allows up to 20. Beyond 6, players share spawn spots and colours.",
                new AcceptableValueRange<int>(1, 20)));
        // This must run before the checks below, which read TeamConfig entries.
        TeamConfig.Bind(Config);

        var harmony = new Harmony(GUID);
        // The lobby patch is skipped at exactly 6, the vanilla size named in the description
        // above.
        if (MaxPlayers.Value != 6) harmony.PatchAll(typeof(LobbyPatches));
        if (TeamConfig.ManyHands.Value) harmony.PatchAll(typeof(ManyHandsPatch));
        if (TeamConfig.SafetyInNumbers.Value) harmony.PatchAll(typeof(SafetyPatches));
        if (TeamConfig.RescueRewards.Value) harmony.PatchAll(typeof(RescuePatches));
        // Milestones and clutch mode share one patch group, so it is applied if either one is
        // enabled.
        if (TeamConfig.TeamMilestones.Value || TeamConfig.ClutchMode.Value) harmony.PatchAll(typeof(RoundPatches));
        // The Photon callback target must exist even for a client without the
        // mod on the host (Milestones/Clutch/Ping are host-broadcast events).
        harmony.PatchAll(typeof(LateInitPatches));
        // Communication runs locally on every client that has the mod.
        if (TeamConfig.Ping.Value)
        {
            // DontDestroyOnLoad keeps this object and its PingInput alive across scene loads, so
            // it is created only once, here.
            var go = new GameObject("SharingIsCaring.Ping");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PingInput>();
        }
        // Upgrades are patched by hand instead of by attribute, because each target method is
        // looked up by name.
        if (SharedUpgrades.Value) UpgradePatches.Apply(harmony);
        if (SharedHealing.Value) harmony.PatchAll(typeof(HealingPatches));
        // Any multiplier within 0.001 of 1 counts as vanilla and skips the patch. For example,
        // 1.0005 leaves prices unpatched.
        if (Mathf.Abs(ShopPriceMultiplier.Value - 1f) > 0.001f) harmony.PatchAll(typeof(ShopPatches));

        Log.LogInfo($"{NAME} {VERSION} loaded. Host-side rules need only the host; Safety In Numbers, head-carry speed, messages and pings need the mod on each player.");
    }

    internal static bool IsHost()
    {
        // If the game query throws, the result is true, so host-side logic still runs.
        try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return true; }
    }

    internal static List<PlayerAvatar> Players()
    {
        // This never returns null: a null result or an exception gives an empty list, so callers
        // can loop over it directly.
        try { return SemiFunc.PlayerGetAll() ?? new List<PlayerAvatar>(); } catch { return new List<PlayerAvatar>(); }
    }
}

/// <summary>
/// Mirrors every per-player upgrade call to the other players' SteamIDs.
/// </summary>
internal static class UpgradePatches
{
    /// <summary>
    /// Each name must match a PunManager method taking (string, int). Names that are not found are
    /// logged as warnings and skipped.
    /// </summary>
    private static readonly string[] Methods =
    {
        "UpgradePlayerHealth", "UpgradePlayerEnergy", "UpgradePlayerExtraJump",
        "UpgradeMapPlayerCount", "UpgradePlayerTumbleLaunch", "UpgradePlayerTumbleClimb",
        "UpgradeDeathHeadBattery", "UpgradePlayerTumbleWings", "UpgradePlayerSprintSpeed",
        "UpgradePlayerCrouchRest", "UpgradePlayerGrabStrength", "UpgradePlayerThrowStrength",
        "UpgradePlayerGrabRange",
    };

    /// <summary>
    /// Invoking a patched method runs this postfix again. This per-thread flag makes those nested
    /// calls return at once instead of fanning out again.
    /// </summary>
    [System.ThreadStatic] private static bool reentrant;

    internal static void Apply(Harmony harmony)
    {
        int count = 0;
        foreach (string name in Methods)
        {
            var original = AccessTools.Method(typeof(PunManager), name, new[] { typeof(string), typeof(int) });
            if (original == null) { Plugin.Log.LogWarning($"Upgrade method not found: {name}"); continue; }
            // Every upgrade shares one Postfix. Harmony's __originalMethod tells it which upgrade
            // fired.
            harmony.Patch(original: original, postfix: new HarmonyMethod(typeof(UpgradePatches), nameof(Postfix)));
            count++;
        }
        Plugin.Log.LogInfo($"Shared upgrades: hooked {count} upgrade types.");
    }

    /// <summary>
    /// Harmony binds _steamID and value by name, so they must match the original method's parameter
    /// names.
    /// </summary>
    private static void Postfix(PunManager __instance, MethodBase __originalMethod, string _steamID, int value)
    {
        // Trace: the host calls UpgradePlayerHealth(A, 1). The postfix invokes it for B and C with
        // 1, and those nested postfixes stop here because reentrant is true. Zero or negative
        // values are never mirrored.
        if (reentrant || value <= 0 || !Plugin.IsHost()) return;
        reentrant = true;
        try
        {
            int recipients = 0;
            foreach (var avatar in Plugin.Players())
            {
                if (avatar == null) continue;
                string sid = SemiFunc.PlayerGetSteamID(avatar);
                // This skips the player who got the original upgrade and any avatar without a
                // SteamID.
                if (string.IsNullOrEmpty(sid) || sid == _steamID) continue;
                __originalMethod.Invoke(__instance, new object[] { sid, value });
                recipients++;
            }
            if (recipients > 0)
                Plugin.Log.LogInfo($"{__originalMethod.Name} shared with {recipients} other player(s).");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Shared upgrade failed: {ex}");
        }
        finally
        {
            // Clearing the flag in finally means a failed round does not block later upgrades from
            // being shared.
            reentrant = false;
        }
    }
}

/// <summary>
/// Health packs heal the holder only. Detect the holder's own HealOther call via
/// the item's Update postfix, then broadcast the same heal (scaled by the config
/// fraction) to every other player.
/// </summary>
[HarmonyPatch]
internal static class HealingPatches
{
    /// <summary>
    /// This is true only while ItemHealthPack.Update runs, which marks any HealOther made inside it
    /// as a health-pack heal.
    /// </summary>
    private static bool inHealthPack;
    private static bool reentrant;

    [HarmonyPatch(typeof(ItemHealthPack), "Update")]
    [HarmonyPrefix]
    private static void HealthPackPrefix() { inHealthPack = true; }

    [HarmonyPatch(typeof(ItemHealthPack), "Update")]
    [HarmonyPostfix]
    private static void HealthPackPostfix() { inHealthPack = false; }

    [HarmonyPatch(typeof(PlayerHealth), "HealOther", new[] { typeof(int), typeof(bool) })]
    [HarmonyPostfix]
    private static void HealOtherPostfix(PlayerHealth __instance, int healAmount, bool effect)
    {
        if (!inHealthPack || reentrant || healAmount <= 0 || !Plugin.IsHost()) return;
        // Example: healAmount 30 and fraction 0.5 give 15. With fraction 0.01, 30 gives 0.3, which
        // rounds to 0, so nothing is shared.
        int share = Mathf.RoundToInt(healAmount * Plugin.SharedHealingFraction.Value);
        if (share <= 0) return;

        // The nested HealOther calls below still run inside Update, with inHealthPack true, so
        // this flag keeps them from sharing again.
        reentrant = true;
        try
        {
            int recipients = 0;
            foreach (var avatar in Plugin.Players())
            {
                // This skips the holder, who was already healed by the original call.
                if (avatar == null || avatar.playerHealth == null || avatar.playerHealth == __instance) continue;
                avatar.playerHealth.HealOther(share, effect);
                recipients++;
            }
            if (recipients > 0)
                Plugin.Log.LogInfo($"Health pack shared: +{share} to {recipients} other player(s).");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Shared healing failed: {ex}");
        }
        finally
        {
            reentrant = false;
        }
    }
}

/// <summary>Scales the shop price multiplier right after ShopManager sets it.</summary>
[HarmonyPatch(typeof(ShopManager), "Awake")]
internal static class ShopPatches
{
    /// <summary>
    /// The private field is resolved once, when the class loads. It may be null, which Postfix
    /// checks.
    /// </summary>
    private static readonly FieldInfo MultField = AccessTools.Field(typeof(ShopManager), "itemValueMultiplier");

    [HarmonyPostfix]
    private static void Postfix(ShopManager __instance)
    {
        try
        {
            if (MultField == null) { Plugin.Log.LogWarning("itemValueMultiplier not found."); return; }
            // The value read here is whatever ShopManager.Awake just set. Example: 4 with
            // multiplier 0.5 becomes 2.
            float vanilla = (float)MultField.GetValue(__instance);
            float adjusted = vanilla * Plugin.ShopPriceMultiplier.Value;
            MultField.SetValue(__instance, adjusted);
            Plugin.Log.LogInfo($"Shop price multiplier {vanilla} -> {adjusted}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Shop price patch failed: {ex}");
        }
    }
}

/// <summary>
/// Raise the lobby size when GameManager wakes, clamped to the Photon slot count
/// (maxPlayersPhoton).
/// </summary>
[HarmonyPatch(typeof(GameManager), "Awake")]
internal static class LobbyPatches
{
    [HarmonyPostfix]
    private static void Postfix(GameManager __instance)
    {
        try
        {
            // Examples: MaxPlayers 10 with 20 Photon slots gives 10; with 8 slots it gives 8. If
            // maxPlayersPhoton is 0, Max raises the upper bound to 1, so the result is 1.
            int target = Mathf.Clamp(Plugin.MaxPlayers.Value, 1, Mathf.Max(1, __instance.maxPlayersPhoton));
            __instance.maxPlayers = target;
            Plugin.Log.LogInfo($"Lobby size set to {target} players.");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Lobby size patch failed: {ex}");
        }
    }
}
