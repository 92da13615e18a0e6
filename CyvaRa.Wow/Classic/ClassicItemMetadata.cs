/*
 * Pairs an item ID with an array of its random variants.
 */
namespace CyvaRa.Wow.Classic
{
    public class ClassicItemMetadata
    {
        /// <summary>
        /// Item ID
        /// </summary>
        public int Id { get; set; }
        public int[] RandomVariants { get; set; }
    }
}
