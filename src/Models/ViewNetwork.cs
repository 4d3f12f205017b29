/*
 * Describes a network entry by id, name, location and subscription for display.
 */
using HydraShared;

namespace Portal.Models
{
    public class ViewNetwork
    {
        public string SubscriptionId { get; set; }

        public string SubscriptionName { get; set; }
        public string Location { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// A Name of "vnet1" with a Location of "westeurope" gives "vnet1 (westeurope)".
        /// </summary>
        public string NameAndLocation => Name + " (" + Location + ")";
    }
}
