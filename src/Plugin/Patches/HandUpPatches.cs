using System;
using HarmonyLib;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Patches
{
    // `CharacterGrabbing.TargetCanBeHelped`: widens the stock check so tied teammates can
    // help each other up. It only ever turns a false result into true.
    [HarmonyPatch]
    public static class HandUpPatches
    {
        /// <summary>
        /// The parameter types pick the overload taking two characters.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterGrabbing), "TargetCanBeHelped", new System.Type[] { typeof(Character), typeof(Character) })]
        public static void HelpTiedTeammate(Character target, Character helper, ref bool __result)
        {
            // A true result and self-help are left as vanilla decided.
            if (__result || target == helper) return;

            // Helper side: the local player is helping the remembered hand-up target.
            if (helper.IsLocal && PelrirexHooks.HandUpTarget != 0
                && PelrirexHooks.HandUpTarget == CharacterDirectory.ActorOf(target))
            { __result = true; return; }

            // Helpless side: any tied partner may help the local player up.
            if (target.IsLocal && PelrirexHooks.LocalNeedsHand
                && PelrirexHooks.TiedPartners.Contains(CharacterDirectory.ActorOf(helper)))
            { __result = true; }
        }
    }
}
