/*
 * Per-spec profile options: flask, food and potion types start as PrimaryStat, the augment rune
 * starts enabled, and GameMode keeps its enum default.
 */
namespace CyvaRa.Wow
{
    public class SpecProfileSettings
    {
        public void Validate()
        {

        }

        public FlaskTypes Flask { get; set; } = FlaskTypes.PrimaryStat;

        public FoodTypes Food { get; set; } = FoodTypes.PrimaryStat;

        public PotionTypes Potion { get; set; } = PotionTypes.PrimaryStat;

        public bool AugmentRune { get; set; } = true;

        public GameModes GameMode { get; set; }
    }
}
