using HarmonyLib;
using UnityEngine;
using Velvinex.Plugin.Input;

namespace Velvinex.Plugin.Patches
{
    // `Interaction.DoInteractableRaycasts`: the held rope always wins; the aimed rope is
    // used when the stock raycast found nothing.
    [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
    public static class InteractionPatches
    {
        /// <summary>
        /// Only calls made with this default distance are changed. Calls with an override distance
        /// keep the stock result.
        /// </summary>
        const float DefaultDistance = -1f;

        [HarmonyPostfix]
        public static void ApplyRopePriority(ref IInteractible interactableResult, float overrideDistance)
        {
            if (overrideDistance != DefaultDistance) return;
            // A held rope replaces whatever the stock raycast found.
            if (PelrirexHooks.HeldRope != null) { interactableResult = PelrirexHooks.HeldRope; return; }
            // The cast uses Unity's null check, so a destroyed interactable counts as nothing
            // found.
            if (PelrirexHooks.AimedRope != null && interactableResult as UnityEngine.Object == null)
                interactableResult = PelrirexHooks.AimedRope;
        }
    }
}
