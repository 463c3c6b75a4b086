/*
 * Maps anchor owners to negated actor ids and back; IsAnchor accepts only -1 through -MaxOwner, so
 * zero and positive ids are never anchors.
 */
namespace Velvinex.Core.Data
{
    public static class AnchorActors
    {
        public const int MaxOwner = 9999;

        public static int Of(int owner)
            => -owner;

        public static bool IsAnchor(int actor)
            => actor < 0 && actor >= -MaxOwner;

        public static int OwnerOf(int anchor)
            => -anchor;
    }
}
