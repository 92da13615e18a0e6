/*
 * Two data classes for saved optimizer setups: the full setup with its Settings, and a lighter
 * index entry repeating Id, Title, SubSpec, Action and IsClassic without Settings. Unset SubSpec
 * and Action default to None and Raid.
 */
namespace CyvaRa.Wow
{
    public class OptCustomSetup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public SubSpecs SubSpec { get; set; } = SubSpecs.None;
        
        public OptimizerActions Action { get; set; } = OptimizerActions.Raid;
        public bool IsClassic { get; set; } 
        
        public OptSettings Settings { get; set; }
    }
    
    public class OptCustomSetupIndexEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public SubSpecs SubSpec { get; set; } = SubSpecs.None;
        
        public OptimizerActions Action { get; set; } = OptimizerActions.Raid;

        public bool IsClassic { get; set; }
    }
}
