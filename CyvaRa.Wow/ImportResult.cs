/*
 * Bundles the spec profile collection and character inventory produced by an import.
 */
namespace CyvaRa.Wow
{
    public class ImportResult
    {
        public SpecProfileCollection Profile { get; set; }
        public CharacterInventory Inventory { get; set; }
    }
}
