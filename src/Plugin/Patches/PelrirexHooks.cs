using System.Collections.Generic;
using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    // One static bridge between the plugin's per-frame state and the Harmony patches.
    // Written once per local tick and cleared on every gap; defaults mean vanilla behaviour.
    public static class PelrirexHooks
    {
        /// The rope the crosshair is aimed at right now (null = none).
        public static RopeInteractible AimedRope { get; set; }

        /// The rope the local player holds (null = none).
        public static RopeInteractible HeldRope { get; set; }

        /// Show the carabiner crosshair this tick.
        public static bool ShowCarabinerReticle { get; set; }

        /// Progress of the carabiner hold; zero hides it.
        public static float LinkHoldProgress { get; set; }

        /// The primary link prompt: Release, Tie or Untie (null = none).
        public static string LinkPrompt { get; set; }

        /// True while the prompt is Release.
        public static bool ReleasePrompt { get; set; }

        /// Secondary Release-mode prompts and their keys (null prompt = not shown).
        public static string PullPrompt { get; set; }
        /// <summary>
        /// Key paths stay set on a gap. Only their prompts are cleared.
        /// </summary>
        public static string PullKeyPath { get; set; }
        public static string UnwindPrompt { get; set; }
        public static string UnwindKeyPath { get; set; }

        /// Input-System control path of the key shown beside the link prompt.
        public static string LinkKeyPath { get; set; }

        /// Effective length of the held rope (zero = none).
        public static float HeldRopeLength { get; set; }

        /// <summary>
        /// Set outside the tick. Each patch checks them for null before use.
        /// </summary>
        public static VanillaRopeSpool Spool { get; set; }
        public static CarabinerHud Hud { get; set; }
        public static PlayerListBadges Badges { get; set; }

        /// The held rope's link colour (null = vanilla colour) and the configured tint.
        public static UnityEngine.Color? HeldRopeColor { get; set; }
        /// <summary>
        /// The RopeColor setting. Zero or less means ropes are not recoloured.
        /// </summary>
        public static float HeldRopeTint { get; set; }
        public static RopeGaugeTint GaugeTint { get; set; }

        /// <summary>
        /// Set by ConnectionLogPatches when the log wakes, and never cleared here.
        /// </summary>
        public static PlayerConnectionLog ConnectionLog { get; set; }

        /// Hook indicator for the HUD; the default shows no hook.
        public static HookIndicatorState Hook { get; set; }

        /// <summary>
        /// Actor the local player is helping up this tick (0 = none).
        /// </summary>
        public static int HandUpTarget { get; set; }

        /// The local player is helpless or climbing, so tied teammates may help it up.
        public static bool LocalNeedsHand { get; set; }

        /// Camera state: steady while tied, and whether the local player hangs.
        public static bool StableCamera { get; set; }
        /// <summary>
        /// True only with the stable camera setting on, not only when StableCamera is true.
        /// </summary>
        public static bool CameraHanging { get; set; }
        /// <summary>
        /// While null the camera patch does nothing.
        /// </summary>
        public static HangingCamera HangingCamera { get; set; }

        /// The config window is open; the GUI then shows the cursor and blocks input.
        public static bool ConfigWindowOpen { get; set; }

        /// <summary>Rope hold pose of every character holding a rope.</summary>
        public static IReadOnlyDictionary<Character, RopeHoldPose> HoldPoses { get; set; }

        /// Actors tied to the local player, links whose first actor is an anchor excluded.
        public static HashSet<int> TiedPartners { get; } = new HashSet<int>();
    }
}
