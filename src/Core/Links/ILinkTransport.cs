using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Carries the registry's own writes to the other clients.
    /// </summary>
    public interface ILinkTransport
    {
        /// <summary>
        /// True when a published update comes back to this client as well, so the registry can
        /// wait for the echo of its own writes.
        /// </summary>
        bool EchoesOwnUpdates { get; }

        void Publish(LinkUpdate update);

        void PublishEnd(EndUpdate update);
    }
}
