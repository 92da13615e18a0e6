/*
 * Data class pairing a user's profile collection and inventory under one Id and optimizer Action,
 * which defaults to Raid.
 */
namespace CyvaRa.Wow
{
    public class SpecProfileSnapshot
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public OptimizerActions Action { get; set; } = OptimizerActions.Raid;
        public SpecProfileCollection ProfileCollection { get; set; }
        public CharacterInventory Inventory { get; set; }
    }
}
