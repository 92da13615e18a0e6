/*
 * Settable property bag describing a spell: its names, description, category, editor visibility
 * flags, an optional Spell object, and whether it represents an effect along with its spell name.
 */
namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    public class SpellMetadata
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool EditorOnly { get; set; }
        public bool HideInEditor { get; set; }
        public string Description { get; set; }
        public SpellCategories Category { get; set; }
        public bool IsSpecSpecific { get; set; }
        public Spell Spell { get; set; }
        public bool IsEffect { get; set; }
        public string SpellName { get; set; }

        public SpellMetadata()
        {
        }
    }
}
