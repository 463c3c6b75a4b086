/*
 * Mutable state of one actor's end of a rope. HeldReel reports the reel only while the end is held
 * and otherwise gives zero.
 */
namespace Velvinex.Core.Data
{
    public sealed class RopeEnd
    {
        public RopeEnd(int actor)
        {
            Actor = actor;
        }

        public int Actor { get; }
        public bool IsHeld { get; set; }
        public float Reel { get; set; }
        public float HeldReel => IsHeld ? Reel : 0f;

        public void Reset()
        {
            IsHeld = false;
            Reel = 0f;
        }
    }
}
