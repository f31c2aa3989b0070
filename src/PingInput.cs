/*
 * Lets a player send a ping and displays ping beacons. PingInput checks each frame for the
 * configured key or mouse button, waiting out a one-second cooldown. It aims a ray from the main
 * camera and broadcasts the hit point, with the local player's name, through TeamEvents.
 * PingMarker.Show builds a glowing gold sphere at a position and shows a message. The PingLife
 * component it attaches makes the sphere pulse and bob, then destroys it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SharingIsCaring
{
    // Any player can tap the configured key to ping the spot under their crosshair.
    internal class PingInput : MonoBehaviour
    {
        /// <summary>
        /// Counts down every frame and is set to one second only after a ping is actually
        /// broadcast, so rejected presses start no cooldown.
        /// </summary>
        private float cooldown;
        /// <summary>
        /// Static and shared by both warning paths, so only the first problem per session is
        /// logged, whichever path it comes from.
        /// </summary>
        private static bool warned;

        // Accepts mouse button names (LeftButton, MiddleButton, ... or Mouse0..Mouse4),
        // or any InputSystem Key name (T, F, P, Delete...).
        private static bool PingPressed()
        {
            // A null config value becomes an empty string so the ToLowerInvariant call below
            // cannot throw.
            string name = TeamConfig.PingKey.Value ?? string.Empty;
            try
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    // Names match without regard to case. Any name that is not a mouse button
                    // falls through to the keyboard lookup. With no mouse connected, mouse names
                    // also reach that lookup.
                    switch (name.ToLowerInvariant())
                    {
                        case "middlebutton": case "mouse2": return mouse.middleButton.wasPressedThisFrame;
                        case "leftbutton":   case "mouse0": return mouse.leftButton.wasPressedThisFrame;
                        case "rightbutton":  case "mouse1": return mouse.rightButton.wasPressedThisFrame;
                        case "forwardbutton": case "mouse4": return mouse.forwardButton.wasPressedThisFrame;
                        case "backbutton":   case "mouse3": return mouse.backButton.wasPressedThisFrame;
                    }
                }
                Keyboard kb = Keyboard.current;
                if (kb == null) return false;
                // The true argument makes the parse ignore case. An unparseable name falls back to
                // T for every call, but the warning is logged only once.
                if (!Enum.TryParse(name, true, out Key key))
                {
                    if (!warned) { warned = true; Plugin.Log.LogWarning("Unknown ping key '" + name + "', using T."); }
                    key = Key.T;
                }
                return kb[key].wasPressedThisFrame;
            }
            catch (Exception e)
            {
                // Any input-system exception counts as "not pressed" for this frame.
                if (!warned) { warned = true; Plugin.Log.LogWarning("Ping input unavailable: " + e.Message); }
                return false;
            }
        }

        private void Update()
        {
            cooldown -= Time.deltaTime;
            // Because of short-circuiting, input is read only once the cooldown has run out.
            if (cooldown > 0f || !PingPressed()) return;
            try
            {
                // This check comes after the press test, so a key press made while typing is
                // simply dropped and sets no cooldown.
                if (!SemiFunc.NoTextInputsActive()) return; // typing into chat / a menu
                var me = Team.Local();
                Camera cam = Camera.main;
                if (me == null || cam == null || !Team.IsAlive(me)) return;

                Ray ray = new Ray(cam.transform.position, cam.transform.forward);
                // If nothing lies within 60 units, the ping falls 25 units along the view
                // direction. The ~0 mask tests all layers, and trigger colliders are skipped.
                Vector3 target = ray.origin + ray.direction * 25f;
                if (Physics.Raycast(ray, out RaycastHit hit, 60f, ~0, QueryTriggerInteraction.Ignore))
                    target = hit.point;

                string who = "Someone";
                try { who = SemiFunc.PlayerGetName(me); } catch { }

                // The cooldown is set before broadcasting, so it still applies if Broadcast
                // throws.
                cooldown = 1f;
                TeamEvents.Broadcast(TeamEvents.KindPing, who, target);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ping failed: " + e.Message);
            }
        }
    }

    // The floating gold beacon shown when a ping lands.
    internal static class PingMarker
    {
        internal static void Show(Vector3 pos, string who)
        {
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "TeamPing";
                // Removing the collider stops the marker from blocking physics or catching later
                // ping raycasts.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.position = pos + Vector3.up * 0.3f;
                go.transform.localScale = Vector3.one * 0.35f;

                var rend = go.GetComponent<Renderer>();
                // The ?? chain tries each shader in turn. If none is found, the sphere keeps its
                // default material but still gets the gold light.
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (shader != null)
                {
                    rend.material = new Material(shader);
                    rend.material.color = Team.Gold;
                }

                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Team.Gold;
                light.range = 4f;
                light.intensity = 3f;

                var life = go.AddComponent<PingLife>();
                // Overrides PingLife's 6-second default with the configured duration.
                life.life = TeamConfig.PingDuration.Value;
                Team.FocusText(who + " pinged something!", Team.Gold, 2.5f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ping marker failed: " + e.Message);
            }
        }
    }

    // Pulses and bobs, then removes itself.
    internal class PingLife : MonoBehaviour
    {
        internal float life = 6f;
        private float elapsed;
        private Vector3 baseScale;
        /// <summary>
        /// Start runs after Show has set the 0.35 scale, so the pulse swings between about 0.23 and
        /// 0.47 (0.35 × (1 ± 0.35)).
        /// </summary>
        private void Start() { baseScale = transform.localScale; }
        private void Update()
        {
            elapsed += Time.deltaTime;
            transform.localScale = baseScale * (1f + 0.35f * Mathf.Sin(elapsed * 6f));
            // Each frame adds a small vertical step following a sine with a period of about 2.1
            // seconds (2π/3).
            transform.position += Vector3.up * Mathf.Sin(elapsed * 3f) * 0.002f;
            // A life of zero or less destroys the marker on its first Update.
            if (elapsed >= life) Destroy(gameObject);
        }
    }
}
