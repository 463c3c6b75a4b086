namespace Velvinex.Core.Data
{
    public interface IActorLifeSource
    {
        /// <summary>
        /// An actor that cannot be found is not dead.
        /// </summary>
        bool IsDead(int actor);
    }
}
