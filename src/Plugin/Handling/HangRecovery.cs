/*
 * Each tick records whether the local character hangs, meaning it is airborne or unconscious on a
 * taut rope. When the option is on and a teammate holds an airborne local character whose
 * fallSeconds is positive, it sends the UnFall RPC to all clients and restores the target ragdoll
 * control.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class HangRecovery {
        private const string UnFallRpc = "RPCA_UnFall";
        private readonly ConfigEntry<bool> _whenHeld;

        public HangRecovery(ConfigEntry<bool> whenHeld) {
            _whenHeld = whenHeld;
        }

        public bool IsHanging { get; private set; }

        public void Tick(Character local, Footing footing, bool onTautRope, bool heldByTeammate) {
            IsHanging = AutoHandUp.IsHelpless(footing) & onTautRope;
            if (!_whenHeld.Value || footing != Footing.Airborne || !heldByTeammate || local.data.fallSeconds <= 0f) {
                return;
            }
            local.refs.view.RPC(UnFallRpc, Photon.Pun.RpcTarget.All);
            local.data.currentRagdollControll = local.data.GetTargetRagdollControll();
        }
    }
}
