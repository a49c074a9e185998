using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// Custom EventArgs for the interface.
    /// </summary>
    public class DistributorEventArgs
    : EventArgs
    {
        /// <summary>
        /// Build a DistributorEventArgs using the supplied IDistributor.
        /// </summary>
        /// <param name="distributor">The IDistributor for the arguments.</param>
        public DistributorEventArgs(IDistributor distributor)
        {
            // The distributor is stored as given; null is accepted.
            this.Distributor = distributor;
        }

        /// <summary>
        /// Gets the IDistributor associated with the event.
        /// </summary>
        public IDistributor Distributor { get; private set; }
    }
}
