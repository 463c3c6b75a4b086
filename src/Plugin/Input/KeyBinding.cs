using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace Velvinex.Plugin.Input
{
    // A remappable key held as a New Input System path. Parsed here, at the edge, so the settings read
    // stays a plain string with no Unity type in it.
    public sealed class KeyBinding
    {
        private readonly ConfigEntry<string> _path;
        private InputAction _action;

        public KeyBinding(ConfigEntry<string> path)
        {
            _path = path;
            Rebuild();
            // Parsed again whenever the configured path changes. The old action is disabled and
            // disposed first.
            _path.SettingChanged += (_, __) => Rebuild();
        }

        public bool IsPressed => _action.IsPressed();
        public bool WasPressed => _action.WasPressedThisFrame();
        public bool WasReleased => _action.WasReleasedThisFrame();

        public void Dispose()
        {
            _action.Disable();
            _action.Dispose();
        }

        private void Rebuild()
        {
            _action?.Disable();
            _action?.Dispose();
            // A blank path gives an action with no binding, which never reports a press.
            _action = string.IsNullOrWhiteSpace(_path.Value) ? new InputAction() : new InputAction(binding: _path.Value);
            // Input System actions report presses only while enabled.
            _action.Enable();
        }
    }
}
