using Velvinex.Core.Data;
using Velvinex.Core.Physics;

namespace Velvinex.Plugin.Links
{
    // The simulated length of a link: a hook drag's length if one is set, the reel's otherwise.
    public sealed class LinkLengths
    {
        private readonly RopeReel _reel;
        private readonly HookLengths _hooks;

        public LinkLengths(RopeReel reel, HookLengths hooks)
        {
            _reel = reel;
            _hooks = hooks;
        }

        public float EffectiveLength(RopeLink link)
        {
            // A hook length, once set, wins over the reel until HookLengths is cleared.
            return _hooks.TryGet(link, out float length) ? length : _reel.EffectiveLength(link);
        }
    }
}
