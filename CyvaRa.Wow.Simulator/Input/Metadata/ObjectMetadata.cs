/*
 * Describes an input object type and the properties it exposes for editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    public class ObjectMetadata
    {
        public Type Type;
        public string Title;
        public string Description;
        public List<PropertyMetadata> Properties;

        public ObjectMetadata()
        {
            Properties = new List<PropertyMetadata>();
        }

        /// <summary>
        /// Returns the DisplayName of the first property whose Name matches exactly, or null when
        /// none matches.
        /// </summary>
        public string GetPropertyTitle(string prop)
        {
            return Properties.FirstOrDefault(x => x.Name == prop)?.DisplayName;
        }
    }
}
