using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    public class EntityReferenceCollection : InputCollectionBase
    {
        /// <summary>
        /// "references" refers to spells invoked by the target spell.
        /// </summary>
        public Dictionary<string, List<EntityReference>> References { get; set; } = new Dictionary<string, List<EntityReference>>();
        /// <summary>
        /// "affected" or "affectedby" refers to spells that change the target
        /// </summary>
        public Dictionary<string, List<EntityReference>> AffectedBys { get; set; } = new Dictionary<string, List<EntityReference>>();
        /// <summary>
        /// "trigger" refers to spells that are triggered by the target spell
        /// </summary>
        public Dictionary<string, List<EntityReference>> Triggers { get; set; } = new Dictionary<string, List<EntityReference>>();

        public DateTime LastUpdated { get; set; }

        public long BuildMs { get; set; }

        public long TotalMs { get; set; }
    }

    public class EntityReference
    {
        public EntityReference()
        {

        }
        /// <summary>
        /// Builds a reference from a spell, choosing its type and name format from the item and
        /// enchant flags.
        /// </summary>
        public EntityReference(SpellJson spell)
        {
            EntityId = spell.Id;
            // IsItem is checked before IsEnchant, so a spell flagged as both is typed as an item.
            if (spell.IsItem)
            {
                EntityType = "item";
                EntityName = $"{spell.Id}/{spell.Name}";
            } else if (spell.IsEnchant)
            {
                EntityType = "enchant";
                EntityName = $"{spell.Id}/{spell.Name}";
            } else
            {
                EntityType = "spell";
                EntityName = spell.Name;
            }
            EntityTitle = spell.Title;
        }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        /// <summary>
        /// The name of the entity, for items and enchants it will be formatted as [id]/[name]
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// A readable or generic title, e.g. for enchants it will be the name of the enchant I.E. "+10 Agility" and
        /// for items it will be defualt to the item name.
        /// </summary>
        public string EntityTitle { get; set; }
        /// <summary>
        /// Any contexts that invoke this entitiy (spellcategory, description detail, etc.)
        /// </summary>
        public List<string> Descriptions { get; set; } = new List<string>();

        public EntityReference Clone()
        {
            // MemberwiseClone gives the copy the same Descriptions list, so it is replaced with a
            // new list to keep edits to the clone off the original.
            var c = MemberwiseClone() as EntityReference;
            c.Descriptions = Descriptions?.ToList();
            return c;
        }

        public string ToKey()
        {
            // Items and enchants are keyed by id because their names carry the id prefix; spells
            // are keyed by name, so two spells with the same name share one key.
            if (EntityType == "item" || EntityType == "enchant")
            {
                // For example, an enchant with id 123 gives "enchant,123".
                return $"{EntityType},{EntityId}";
            }

            return $"{EntityType},{EntityName}";
        }
    }

}
