/*
 * Plain holder for a sub-spec, a version string and a timestamp string, with no logic.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public class InputCollectionBase
    {
        public SubSpecs SubSpec
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public string Timestamp
        {
            get;
            set;
        }
    }
}
