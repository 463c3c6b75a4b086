using HarmonyLib;
using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    // Animation hooks that make a character with a rope hold pose and no item hold the
    // spool like a regular item: idle index, arm IK and hand targets.
    [HarmonyPatch]
    public static class HoldPosePatches
    {
        const string IdleParameter = "Idle";
        /// <summary>
        /// Hashed once, so the parameter is not looked up by name every frame.
        /// </summary>
        static readonly int IdleHash = Animator.StringToHash(IdleParameter);

        /// CharacterAnimations.Update: sets the Idle parameter to the item-holding idle index.
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimations), "Update")]
        public static void HoldSpoolIdle(CharacterAnimations __instance, Character ___character)
        {
            // A postfix, so it overrides the idle value vanilla wrote this frame.
            if (TryGetSpool(___character, out _))
                ___character.refs.animator.SetFloat(IdleHash, (float)__instance.holdingItemIdleIndex);
        }

        /// CharacterAnimations.HandleIK: switches the rig and both arm constraints on.
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimations), "HandleIK")]
        public static void EnableSpoolIK(Character ___character)
        {
            if (___character.refs.ikRight == null || !TryGetSpool(___character, out _)) return;
            // Full weights make the rig and both arms follow the hand targets.
            ___character.refs.ikRig.weight = 1f;
            ___character.refs.ikRight.weight = 1f;
            ___character.refs.ikLeft.weight = 1f;
        }

        /// CharacterRagdoll.SaveAdditionalTransformPositions: places the item transform at
        /// the spool's default hold point along the look direction.
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterRagdoll), "SaveAdditionalTransformPositions")]
        public static void FollowSpoolHoldPoint(Character ___character)
        {
            if (!TryGetSpool(___character, out var spool)) return;
            var data = ___character.data;
            // defaultForward is given in look space: z along the look direction, x to the right, y
            // up. (0, 0, 1) gives the look direction itself.
            var forward = data.lookDirection * spool.defaultForward.z
                + data.lookDirection_Right * spool.defaultForward.x
                + data.lookDirection_Up * spool.defaultForward.y;
            // Position is the spool's default hold point in the look transform's space, and
            // rotation faces the forward built above.
            ___character.refs.animationItemTransform.SetPositionAndRotation(
                ___character.refs.animationLookTransform.TransformPoint(spool.defaultPos),
                Quaternion.LookRotation(forward));
        }

        /// CharacterAnimations.ConfigureIK: moves both hand targets to the spool's grip points.
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
        public static void PlaceSpoolHands(Character ___character)
        {
            // Both hands go to the vanilla spool item's grip points, as if the item were held.
            if (___character.refs.IKHandTargetLeft == null || !TryGetSpool(___character, out var spool)) return;
            var refs = ___character.refs;
            refs.IKHandTargetRight.SetPositionAndRotation(
                refs.items.GetItemPosRight(spool), refs.items.GetItemRotRight(spool));
            refs.IKHandTargetLeft.SetPositionAndRotation(
                refs.items.GetItemPosLeft(spool), refs.items.GetItemRotLeft(spool));
        }

        /// <summary>
        /// The vanilla spool item comes out even when false. True only when the pose map exists,
        /// the character holds no item and it has a pose.
        /// </summary>
        static bool TryGetSpool(Character character, out Item spool)
        {
            spool = PelrirexHooks.Spool != null ? PelrirexHooks.Spool.Item : null;
            return spool != null && PelrirexHooks.HoldPoses != null
                && character.data.currentItem == null && PelrirexHooks.HoldPoses.ContainsKey(character);
        }
    }
}
