/*
 * Describes a rotation for listing: name, title, description, the sub-specs it applies to, whether
 * it is a user's, its share id and owner.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimRotationDescriptor
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public bool IsUser { get; set; }

        public string Description { get; set; }

        public HashSet<SubSpecs> SubSpecs { get; set; }

        public string ShareId { get; set; }

        public string Username { get; set; }
    }
}
