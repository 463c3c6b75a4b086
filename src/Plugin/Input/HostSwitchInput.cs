/*
 * Flips a boolean config entry when its key is pressed, but only on the Photon master client; on
 * other clients the press does nothing. Tick must run every frame, because the press is a
 * this-frame check, and Dispose releases the key's input action.
 */
using BepInEx.Configuration;
using Photon.Pun;

namespace Velvinex.Plugin.Input
{
    // Flips the host's rule switch on its key. Master client only.
    public sealed class HostSwitchInput
    {
        private readonly KeyBinding _key;
        private readonly ConfigEntry<bool> _switch;

        public HostSwitchInput(KeyBinding key, ConfigEntry<bool> hostSwitch)
        {
            _key = key;
            _switch = hostSwitch;
        }

        public void Tick()
        {
            if (_key.WasPressed && PhotonNetwork.IsMasterClient)
                _switch.Value = !_switch.Value;
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
