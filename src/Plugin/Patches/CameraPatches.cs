using HarmonyLib;
using UnityEngine;

namespace Velvinex.Plugin.Patches
{
    // `CharacterCam`: once vanilla has written the camera this frame, the hanging camera
    // steadies the local view while tied or hanging.
    [HarmonyPatch]
    public static class CameraPatches
    {
        /// <summary>
        /// A postfix, so Apply works on the transform vanilla has just written. Nothing happens
        /// without a local character or a HangingCamera.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
        public static void SteadyWhileTied(MainCameraMovement __instance)
        {
            var character = Character.localCharacter;
            if (character == null || PelrirexHooks.HangingCamera == null) return;
            PelrirexHooks.HangingCamera.Apply(__instance.transform, character.data.lookDirection,
                PelrirexHooks.StableCamera, PelrirexHooks.CameraHanging, Time.deltaTime);
        }
    }
}
