/*
 * Plain data holder for a spell's id, name, icon, school and tooltip, with no behaviour.
 */
namespace CyvaRa.Wow
{
    public class Spell
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Icon { get; set; }

        public SpellSchools School { get; set; }

        public string Tooltip { get; set; }
    }
}
