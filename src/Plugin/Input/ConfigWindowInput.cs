using Velvinex.Plugin.Patches;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Input
{
    // Toggles the config window on its key and publishes whether it is open.
    public sealed class ConfigWindowInput
    {
        private readonly ConfigEditorWindow _window;
        private readonly KeyBinding _key;

        public ConfigWindowInput(ConfigEditorWindow window, KeyBinding key)
        {
            _window = window;
            _key = key;
        }

        public bool IsOpen => _window.IsOpen;

        public void Tick()
        {
            if (_key.WasPressed)
                _window.Toggle();
            // Written every tick, not only on toggle, so PelrirexHooks follows IsOpen however it
            // changed.
            PelrirexHooks.ConfigWindowOpen = _window.IsOpen;
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
