/*
 * Host-side round challenges added as Harmony postfixes. A postfix on LevelGenerator.GenerateDone
 * resets per-level state. A postfix on RoundDirector.Update polls twice a second. While polling it
 * announces haul milestones, optionally healing living players. It also fires a one-time clutch
 * event, with an optional heal, when exactly one of two or more players is still alive.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SharingIsCaring
{
    // Per-round challenge: milestones on extraction haul, and clutch mode for a lone survivor.
    [HarmonyPatch]
    internal static class RoundPatches
    {
        /// <summary>
        /// Thresholds and Messages are parallel arrays: the entry at index i gives the percentage
        /// and the text for milestone i.
        /// </summary>
        private static readonly int[] Thresholds = { 25, 50, 75, 100 };
        private static readonly string[] Messages =
        {
            "Quarter of the way there, team!",
            "Halfway! Keep it up!",
            "Almost there!! 75%!",
            "GOAL REACHED! Everybody back to the truck!",
        };

        /// <summary>
        /// Index of the next unannounced milestone, from 0 to 4. Reaching 4 means every milestone
        /// has fired for this level.
        /// </summary>
        private static int nextMilestone;
        private static bool clutchFired;
        private static float pollTimer;

        /// <summary>
        /// Resets the per-level flags. pollTimer is not reset, so the first poll of a new level may
        /// be delayed by up to half a second.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone"), HarmonyPostfix]
        private static void ResetForLevel()
        {
            nextMilestone = 0;
            clutchFired = false;
        }

        [HarmonyPatch(typeof(RoundDirector), "Update"), HarmonyPostfix]
        private static void Poll(RoundDirector __instance)
        {
            try
            {
                // Only the host runs this logic, so each event is broadcast once and not by every
                // client.
                if (!Plugin.IsHost() || !Team.InLevel()) return;
                pollTimer -= Time.deltaTime;
                if (pollTimer > 0f) return;
                pollTimer = 0.5f;

                if (TeamConfig.TeamMilestones.Value && nextMilestone < Thresholds.Length)
                {
                    var traverse = Traverse.Create(__instance);
                    // currentHaul and haulGoal are read by name through Traverse reflection.
                    int haul = traverse.Field<int>("currentHaul").Value;
                    int goal = traverse.Field<int>("haulGoal").Value;
                    if (goal > 0)
                    {
                        // Example: a haul of 1300 against a goal of 2000 gives floor(65.0) = 65%,
                        // which clears 25 and 50 but not 75.
                        int pct = Mathf.FloorToInt(100f * haul / goal);
                        // A while loop, not an if, so a big jump (say 0% to 80%) announces 25, 50
                        // and 75 in order within a single poll.
                        while (nextMilestone < Thresholds.Length && pct >= Thresholds[nextMilestone])
                        {
                            string msg = Messages[nextMilestone];
                            // The index advances before the broadcast and heal, so if either
                            // throws, that milestone is not repeated on the next poll.
                            nextMilestone++;
                            TeamEvents.Broadcast(TeamEvents.KindMilestone, msg, Vector3.zero);
                            if (TeamConfig.MilestoneHeal.Value > 0)
                                foreach (var p in Plugin.Players())
                                    if (p != null && p.playerHealth != null && Team.IsAlive(p))
                                        p.playerHealth.HealOther(TeamConfig.MilestoneHeal.Value, true);
                            Plugin.Log.LogInfo("Team milestone: " + msg);
                        }
                    }
                }

                if (TeamConfig.ClutchMode.Value && !clutchFired)
                {
                    var players = Plugin.Players();
                    // Requiring two or more players keeps a solo game from starting in clutch
                    // mode.
                    if (players.Count >= 2)
                    {
                        PlayerAvatar alive = null;
                        int aliveCount = 0;
                        foreach (var p in players)
                            if (Team.IsAlive(p)) { aliveCount++; alive = p; }
                        if (aliveCount == 1 && alive != null)
                        {
                            // The flag is set before the heal and broadcast, so clutch fires at
                            // most once per level even if those calls fail.
                            clutchFired = true;
                            if (TeamConfig.ClutchHeal.Value > 0 && alive.playerHealth != null)
                                alive.playerHealth.HealOther(TeamConfig.ClutchHeal.Value, true);
                            string who = "Someone";
                            try { who = SemiFunc.PlayerGetName(alive); } catch { }
                            TeamEvents.Broadcast(TeamEvents.KindClutch,
                                who + " is the last one standing! Everyone's counting on you!", Vector3.zero);
                            Plugin.Log.LogInfo("Clutch mode for " + who);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Round poll failed: " + e.Message);
            }
        }
    }
}
