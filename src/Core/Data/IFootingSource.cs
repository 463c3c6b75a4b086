namespace Velvinex.Core.Data
{
    public interface IFootingSource
    {
        /// <summary>
        /// Anchors and negative actors are answered too, not only players.
        /// </summary>
        Footing FootingOf(int actor);
    }
}
